/*
 * Code-behind for an about page: the header's back action goes to the settings page, and the
 * license button opens the license address stored in the application settings.
 */
using Midanix.Plus.Properties;
using Midanix.Plus.Util;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// AboutPage.xaml 的交互逻辑
    /// </summary>
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
        }
        private void Header_Back(object sender, EventArgs e)
        {
            NavigationHelper.Navigate(UriBase.Settings);
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(Settings.Default.LicenseURL));
            // Marks the click as handled so it stops bubbling to parent elements.
            e.Handled = true;
        }
    }
}
