/*
 * Code-behind for a user control that only loads its layout through InitializeComponent and holds
 * no state or logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Midanix.Plus.ViewModels;
using Midanix.Plus.Views.CustomControls.EmojiTextBox;

namespace Midanix.Plus.Views.UserControls
{
    /// <summary>
    /// SMSSender.xaml 的交互逻辑
    /// </summary>
    public partial class SMSSender : UserControl
    {

        public SMSSender()
        {
            this.InitializeComponent();
        }
    }
}
