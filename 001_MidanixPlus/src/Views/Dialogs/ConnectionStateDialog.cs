using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Midanix.Plus.Models.Core;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// A dialog that waits on a connection: Connected closes it with true; a reset of the
    /// connection (any other state) or its cancel notice with false; its Cancel button (IsCancel)
    /// with false.
    /// </summary>
    public class ConnectionStateDialog : Window
    {
        protected ConnectionStateDialog(string cancelToken)
        {
            Messenger.Default.Register<ContextState>(this, state => Finish(state == ContextState.Connected));
            Messenger.Default.Register<string>(this, cancelToken, str => Finish(false));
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
    }
}
