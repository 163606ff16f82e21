using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Sends files to the connected PC.
    /// </summary>
    public partial class PCTransferPage : Page
    {
        public PCTransferPage()
        {
            InitializeComponent();
        }
    }
}
