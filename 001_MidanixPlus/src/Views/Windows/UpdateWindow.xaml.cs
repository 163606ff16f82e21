/*
 * Update notice dialog: the constructor fills the tip text by formatting the Dialog.UpdateTitle
 * resource with the application name, and the OK button only closes the window.
 */
using System.Windows;
using System.Windows.Controls;

using GalaSoft.MvvmLight.Threading;

using Midanix.Plus.Resources.Strings;
using Midanix.Plus.ViewModels;
using Microsoft.Win32;
using System.Windows.Threading;
using Midanix.Plus.Util;

namespace Midanix.Plus.Views.Windows
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();

            // update tips
            Tips.Text = string.Format(Dialog.UpdateTitle, Common.AppName);
        }

        /// <summary>
        /// Closing returns control to whoever opened the window; no update action is taken here.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
