using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Asks once more before usage data collection is declined.
    /// </summary>
    public partial class RecomfirmRecordMetricsPage : Page
    {
        public RecomfirmRecordMetricsPage()
        {
            InitializeComponent();
        }
    }
}
