using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Midanix.Plus.Models.Core;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// Asks for the PIN another PC shows; the PIN goes to the connection's Password, which starts
    /// the check. Closes with true once connected, false on Cancel or when the peer gives up.
    /// </summary>
    public partial class ConnectingRequestDialog : Window
    {
        public ConnectingRequestDialog(string userName)
        {
            InitializeComponent();
            title.Text = string.Format("{0} wants to connect to this PC.", userName);

            // Connected closes with true; a reset of the connection (any other state) with false.
            Messenger.Default.Register<ContextState>(this, state => Finish(state == ContextState.Connected));
            Messenger.Default.Register<string>(this, Tokens.CancelConnectRequest, str => Finish(false));
            Closed += (s, e) => Messenger.Default.Unregister(this);
        }

        /// <summary>
        /// Notices arrive off the UI thread and may come after the dialog has closed.
        /// </summary>
        private void Finish(bool result)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                if (IsVisible)
                {
                    DialogResult = result;
                }
            });
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
