using System.Windows;
using System.Windows.Controls;
using Midanix.Plus.Resources;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// System common message dialog.
    /// </summary>
    public partial class CommonMessageDialog : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommonMessageDialog"/> class.
        /// </summary>
        /// <param name="message">Messages to be displayed.</param>
        /// <param name="titleText">Dialog title.</param>
        public CommonMessageDialog(string message, string titleText = null)
        {
            // If titleText is null or empty, the window keeps the Title it already has.
            InitializeComponent();

            if (!string.IsNullOrEmpty(titleText))
            {
                Title = titleText;
            }

            title.Text = message;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true. It throws
            // unless the dialog was opened with ShowDialog.
            DialogResult = true;
        }
    }
}
