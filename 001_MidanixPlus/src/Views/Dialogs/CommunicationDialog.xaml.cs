using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Midanix.Plus.Resources;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// CommunicationDialog.xaml 的交互逻辑
    /// </summary>
    public partial class CommunicationDialog : Window
    {
        /// <summary>
        /// Kept so the Loaded handler can decide whether to show the illustration after
        /// construction.
        /// </summary>
        private bool _bShowHintLink;
        /// <summary>
        /// Initializes a new instance of the <see cref="CommunicationDialog"/> class.
        /// </summary>
        /// <param name="msg1">Message to be displayed line 1.</param>
        /// <param name="msg2">Message to be displayed line 2.</param>
        /// <param name="bShowHintLink">if set to <c>true</c> [b show hint link].</param>
        public CommunicationDialog(string msg1, string msg2 = "", bool bShowHintLink = false)
        {
            this.InitializeComponent();
            // The illustration is assigned only once the window has loaded, not here in the
            // constructor.
            this.Loaded += CommunicationDialog_Loaded;

            Tips.Text = msg1;

            // A null or empty msg2 leaves the second line without text.
            if (msg2 != null && msg2.Length > 0)
            {
                Tips2.Text = msg2;                
            }

            _bShowHintLink = bShowHintLink;

            // Collapsed rather than Hidden, so the link row takes no layout space.
            if (!bShowHintLink)
            {
                hintAndTips.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Handles the Loaded event of the CommunicationDialog control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void CommunicationDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Without the hint link the image has no Source, so it measures to zero size.
            if (_bShowHintLink)
            {
                // A relative pack URI into the Midanix+ assembly, so the PNG must be compiled
                // into it as a Resource.
                this.illustration.Source = new BitmapImage(new Uri("/Midanix+;component/Resources/Images/Dialog/SomethingWentWrong.png", UriKind.Relative));
            }
        }
        /// <summary>
        /// Go to the help website to search for a solution.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnRequestNavigate(object sender, RoutedEventArgs e)
        {
            // Starting a URL goes through the shell, which opens it in the default handler for
            // that address.
            Process.Start(new ProcessStartInfo(string.Format(Midanix.Plus.Properties.Settings.Default.HelpURL)));
        }
        /// <summary>
        /// Handles the Click event of the Button control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
