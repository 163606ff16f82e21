using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Lists all transfers, grouped by session.
    /// </summary>
    public partial class AllTransferPage : Page
    {
        public AllTransferPage()
        {
            InitializeComponent();
        }
    }
}
