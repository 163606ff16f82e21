using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Midanix.Plus.Models.Core;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// Shows the PIN of the connection this PC started. Closes with true once connected, false on
    /// Cancel or after the third wrong PIN.
    /// </summary>
    public partial class ConnectingDialog : Window
    {
        public ConnectingDialog()
        {
            InitializeComponent();

            // Connected closes with true; a reset of the connection (any other state) with false.
            Messenger.Default.Register<ContextState>(this, state => Finish(state == ContextState.Connected));
            Messenger.Default.Register<string>(this, Tokens.CancelConnect, str => Finish(false));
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
