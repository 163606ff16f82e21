using System.Windows;
using Midanix.Plus.Models.Core;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// Asks to confirm unpairing a phone (Mobile) or disconnecting a PC (Desktop); Yes gives true.
    /// </summary>
    public partial class DisconnectedDialog : Window
    {
        public DisconnectedDialog(DeviceType type)
        {
            InitializeComponent();
            title.Text = type == DeviceType.Mobile
                ? "Unpair this phone? It will no longer reconnect by itself."
                : "Disconnect from this PC?";
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
