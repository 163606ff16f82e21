namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// Shows the PIN of the connection this PC started. Closes with true once connected, false on
    /// Cancel or after the third wrong PIN.
    /// </summary>
    public partial class ConnectingDialog : ConnectionStateDialog
    {
        public ConnectingDialog() : base(Tokens.CancelConnect)
        {
            InitializeComponent();
        }
    }
}
