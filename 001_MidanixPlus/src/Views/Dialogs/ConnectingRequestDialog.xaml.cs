namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// Asks for the PIN another PC shows; the PIN goes to the connection's Password, which starts
    /// the check. Closes with true once connected, false on Cancel or when the peer gives up.
    /// </summary>
    public partial class ConnectingRequestDialog : ConnectionStateDialog
    {
        public ConnectingRequestDialog(string userName) : base(Tokens.CancelConnectRequest)
        {
            InitializeComponent();
            title.Text = string.Format("{0} wants to connect to this PC.", userName);
        }
    }
}
