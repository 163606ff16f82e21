using System.Windows.Controls;

namespace Midanix.Plus.Views.Pages
{
    /// <summary>
    /// Shown once on first run, then leads to the main page.
    /// </summary>
    public partial class WhatNewPage : Page
    {
        public WhatNewPage()
        {
            InitializeComponent();
        }
    }
}
