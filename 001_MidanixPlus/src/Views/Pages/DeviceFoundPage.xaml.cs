/*
 * Code-behind for the page shown once a device is found; while loaded, it answers two messenger
 * requests with modal dialogs. A connecting request shows ConnectingDialog and passes its result
 * back through the message callback, with null reported as false. A rejection closes the dialogs
 * owned by the page's window and then shows RejectedDialog with the message text.
 */
using Midanix.Plus.Util;
using Midanix.Plus.Views.Dialogs;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// DeviceFoundPage.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceFoundPage : Page
    {
        public DeviceFoundPage()
        {
            InitializeComponent();
            this.Loaded += DeviceFoundPage_Loaded;
            this.Unloaded += DeviceFoundPage_Unloaded;
        }

        private void DeviceFoundPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Undoes the registrations from Loaded, so the handlers run only while the page is
            // loaded.
            Messenger.Default.Unregister<NotificationMessageAction<bool>>(this, Tokens.Connecting, HandlerConnecting);
            Messenger.Default.Unregister<NotificationMessageAction<bool>>(this, Tokens.Rejected, HandlerRejected);
        }

        private void DeviceFoundPage_Loaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Register<NotificationMessageAction<bool>>(this, Tokens.Connecting, HandlerConnecting);
            Messenger.Default.Register<NotificationMessageAction<bool>>(this, Tokens.Rejected, HandlerRejected);
        }

        private void HandlerRejected(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var parentWindow = Window.GetWindow(this);
                if (parentWindow?.OwnedWindows != null)
                    foreach (Window window in parentWindow?.OwnedWindows)
                    {
                        // Setting DialogResult closes each owned window. If that window is the
                        // ConnectingDialog, its handler's ShowDialog returns true and reports
                        // true.
                        window.DialogResult = true;
                    }

                var notification = new RejectedDialog(message.Notification)
                {
                    Owner = Window.GetWindow(this)
                };
                notification.ShowDialog();
                // The sender is answered only after the user dismisses the rejection dialog, and
                // always with true.
                message.Execute(true);
            });
        }

        private void HandlerConnecting(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var result = new ConnectingDialog()
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
                message.Execute(result.HasValue ? result.Value : false);
            });
        }
    }
}
