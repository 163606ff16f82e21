using System.Windows;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// Tells that closing the window leaves the app in the tray; the check box stores
    /// IsNotPromptExitDialog.
    /// </summary>
    public partial class ExitDialog : Window
    {
        public ExitDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
