using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Picks the transfer direction through ChangedNavigateTransferPage.
    /// </summary>
    public partial class TransferEntrancePage : Page
    {
        public TransferEntrancePage()
        {
            InitializeComponent();
        }
    }
}
