/*
 * Code-behind for a phone-browsing page. Each time it is shown, it clears its item selection.
 * While it is loaded, it listens for a messenger notice that a disk lacks free space and shows a
 * modal dialog that names that disk.
 */
using Strings = Midanix.Plus.Resources.Strings;
using Midanix.Plus.Views.Dialogs;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// BrowsePhonePage.xaml 的交互逻辑
    /// </summary>
    public partial class BrowsePhonePage : Page
    {
        public BrowsePhonePage()
        {
            InitializeComponent();
            this.Loaded += BrowsePhonePage_Loaded;
            this.Unloaded += BrowsePhonePage_Unloaded;
        }

        private void BrowsePhonePage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the registration made in Loaded, so the notice is handled only while the
            // page is loaded.
            Messenger.Default.Unregister<string>(this, Tokens.NoEnoughFreeSpace);
        }

        private void BrowsePhonePage_Loaded(object sender, RoutedEventArgs e)
        {
            PhoneItems.SelectedItems.Clear();
            Messenger.Default.Register<string>(this, Tokens.NoEnoughFreeSpace, (diskName) =>
            {
                // The message may be sent from any thread; CheckBeginInvokeOnUI runs the dialog
                // code on the UI thread, or directly if it is already there.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    var notification = new CommonMessageDialog(string.Format(Strings.Dialog.NoEnoughSpace, diskName), null)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    notification.ShowDialog();
                });
            });
        }
    }
}
