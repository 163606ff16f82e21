/*
 * Code-behind for the network-check page. On load it subscribes to three messenger results for the
 * check, then asks the DiscoverViewModel to start the check. On success it closes any open retry
 * dialog and navigates home; a missing adapter or a failed check shows a modal CommunicationDialog
 * instead. Each handler answers the sender through the message callback. The tryagaindialog field
 * lets a later result close a dialog that an earlier result left open.
 */
using Midanix.Plus.Models.Metrics;
using Strings = Midanix.Plus.Resources.Strings;
using Midanix.Plus.Util;
using Midanix.Plus.ViewModels;
using Midanix.Plus.Views.Dialogs;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;
using System.Windows;
using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// ConfigureChannelPage.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigureChannelPage : Page
    {
        /// <summary>
        /// Holds the dialog currently shown by a failure handler, or null when none is open.
        /// </summary>
        private CommunicationDialog tryagaindialog;
        MetricManager metricManager = ServiceLocator.Current.GetInstance<MetricManager>();
        public ConfigureChannelPage()
        {
            InitializeComponent();
            // Reported once per construction of the page, not on each Loaded.
            metricManager.ReportLaunch();
            this.Loaded += ConfigureChannelPage_Loaded;
            this.Unloaded += ConfigureChannelPage_Unloaded;
        }

        private void ConfigureChannelPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Unregister<NotificationMessageAction<bool>>(this, Tokens.NetCheckSuccessed, HandlerNetCheckSuccessed);
            Messenger.Default.Unregister<NotificationMessageAction<bool>>(this, Tokens.NetCheckFailed, HandlerNetCheckFailed);
            Messenger.Default.Unregister<NotificationMessageAction<bool>>(this, Tokens.NetCheckNoAdapter, HandlerNetCheckNoAdapter);
        }

        private void ConfigureChannelPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are registered before the check starts, so a result sent right away still
            // finds them. The check is skipped if the DataContext is not a DiscoverViewModel.
            Register();
            (this.DataContext as DiscoverViewModel)?.CheckNetStart();
        }

        private void Register()
        {
            Messenger.Default.Register<NotificationMessageAction<bool>>(this, Tokens.NetCheckSuccessed, HandlerNetCheckSuccessed);
            Messenger.Default.Register<NotificationMessageAction<bool>>(this, Tokens.NetCheckFailed, HandlerNetCheckFailed);
            Messenger.Default.Register<NotificationMessageAction<bool>>(this, Tokens.NetCheckNoAdapter, HandlerNetCheckNoAdapter);
        }

        private void HandlerNetCheckSuccessed(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Setting DialogResult to true makes the earlier handler's ShowDialog return true,
                // so that handler also reports true, alongside this one's navigation.
                if (tryagaindialog != null)
                {
                    tryagaindialog.DialogResult = true;
                    tryagaindialog.Close();
                    tryagaindialog = null;
                }

                NavigationHelper.Navigate(UriBase.Home);
                message.Execute(true);
            });
        }

        private void HandlerNetCheckNoAdapter(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (tryagaindialog != null)
                {
                    tryagaindialog.DialogResult = true;
                    tryagaindialog.Close();
                }

                tryagaindialog = new CommunicationDialog(Strings.Dialog.CheckChannel, Strings.Dialog.CheckChannelDescription, false)
                {
                    Owner = Window.GetWindow(this)
                };
                // ShowDialog blocks until the dialog closes, and tryagaindialog still points at it
                // meanwhile, so another result can close it. A null result is reported as false.
                var result = tryagaindialog.ShowDialog();
                message.Execute(result.HasValue ? result.Value : false);
                // Cleared after the dialog closes so the next handler does not try to close it
                // again.
                tryagaindialog = null;
            });
        }

        private void HandlerNetCheckFailed(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (tryagaindialog != null)
                {
                    tryagaindialog.DialogResult = true;
                    tryagaindialog.Close();
                }
                
                tryagaindialog = new CommunicationDialog(Strings.Dialog.SomethingWrong, "", true)
                {
                    Owner = Window.GetWindow(this)
                };
                var result = tryagaindialog.ShowDialog();
                message.Execute(result.HasValue ? result.Value : false);
                tryagaindialog = null;
            });
        }
    }
}
