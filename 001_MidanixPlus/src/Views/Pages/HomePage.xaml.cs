using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Start page; the menu of the main window leads on from here.
    /// </summary>
    public partial class HomePage : Page
    {
        public HomePage()
        {
            InitializeComponent();
        }
    }
}
