using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Sends files to the connected phone.
    /// </summary>
    public partial class PhoneTransferPage : Page
    {
        public PhoneTransferPage()
        {
            InitializeComponent();
        }
    }
}
