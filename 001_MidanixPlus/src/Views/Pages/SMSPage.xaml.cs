using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Conversations of the connected phone, bound to ConnectionViewModel. While shown, it answers
    /// the request to confirm deleting a conversation.
    /// </summary>
    public partial class SMSPage : Page
    {
        public SMSPage()
        {
            InitializeComponent();
            this.Loaded += (s, e) => Messenger.Default.Register<NotificationMessageAction<bool>>(this, Tokens.DeleteSMSMessage, HandlerDeleteSMSMessage);
            this.Unloaded += (s, e) => Messenger.Default.Unregister<NotificationMessageAction<bool>>(this, Tokens.DeleteSMSMessage);
        }

        private void HandlerDeleteSMSMessage(NotificationMessageAction<bool> message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var result = MessageBox.Show(Window.GetWindow(this), "Delete this conversation?", "", MessageBoxButton.YesNo);
                message.Execute(result == MessageBoxResult.Yes);
            });
        }
    }
}
