/*
 * While the page is on screen, it listens for the not-enough-free-space notice, whose payload is
 * the phone's name. It then shows a modal message owned by the page's window, switching to the UI
 * thread first.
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
    /// Sends files to the connected phone, and tells when they do not fit on it.
    /// </summary>
    public partial class PhoneTransferPage : Page
    {
        public PhoneTransferPage()
        {
            InitializeComponent();
            // Registering on Loaded and unregistering on Unloaded means only a displayed page
            // answers. Coming back to the page registers it again without leaving duplicates.
            this.Loaded += (s, e) => Messenger.Default.Register<string>(this, Tokens.NoEnoughFreeSpace, phoneName =>
                DispatcherHelper.CheckBeginInvokeOnUI(() => new CommonMessageDialog(string.Format(Strings.Dialog.NoEnoughSpace, phoneName), null)
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog()));
            // Removes only this type-and-token registration, leaving any others the page holds.
            this.Unloaded += (s, e) => Messenger.Default.Unregister<string>(this, Tokens.NoEnoughFreeSpace);
        }
    }
}
