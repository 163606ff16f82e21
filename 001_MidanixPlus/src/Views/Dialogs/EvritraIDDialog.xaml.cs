using System.Windows;
using System.Windows.Navigation;
using GalaSoft.MvvmLight.Messaging;
using Midanix.Plus.Properties;
using Midanix.Plus.ViewModels;

namespace Midanix.Plus.Views.Dialogs
{
    /// <summary>
    /// Shows the Evritra ID sign-in page. Every page the browser reaches goes to
    /// SaveEvritraIDTokenUsername, which picks up the token and sends the close notice.
    /// </summary>
    public partial class EvritraIDDialog : Window
    {
        public EvritraIDDialog()
        {
            InitializeComponent();
            Messenger.Default.Register<bool>(this, Tokens.CloseEvritraID, ok => Dispatcher.BeginInvoke(new System.Action(Close)));
            Closed += (s, e) => Messenger.Default.Unregister(this);
            browser.Navigate(Settings.Default.EvritraIDSignInUrl);
        }

        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            (DataContext as NavigationViewModel)?.SaveEvritraIDTokenUsername.Execute(e.Uri);
        }
    }
}
