using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Shows the pairing QR of DiscoverViewModel for the phone to scan.
    /// </summary>
    public partial class ScanQRPage : Page
    {
        public ScanQRPage()
        {
            InitializeComponent();
        }
    }
}
