using System.Windows;
using System.Windows.Controls;
using Strings = Midanix.Plus.Resources.Strings;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// When Connect to other device is refused, show this dialog
    /// </summary>
    public partial class RejectedDialog : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RejectedDialog"/> class.
        /// </summary>
        /// <param name="deviceName">Name of the device which is refused.</param>
        public RejectedDialog(string deviceName)
        {
            InitializeComponent();
            // deviceName is passed as the first format argument; a null name becomes empty text.
            title.Text = string.Format(Strings.Dialog.ConnectionRefused, deviceName);
        }

        /// <summary>
        /// Handles the Click event of the OK control. Close dialog.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with a true result; this is only valid when it was shown with
            // ShowDialog.
            DialogResult = true;
        }
    }
}
