/*
 * Code-behind for a page with no logic of its own; the constructor only loads its XAML-defined
 * content.
 */
using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// AutoSyncPage.xaml 的交互逻辑
    /// </summary>
    public partial class AutoSyncPage : Page
    {
        public AutoSyncPage()
        {
            InitializeComponent();
        }
    }
}
