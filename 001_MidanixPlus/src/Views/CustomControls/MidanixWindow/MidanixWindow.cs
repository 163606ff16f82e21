using System.Windows;
using Midanix.Plus.Views.Styles.CustomControls;

namespace Midanix.Plus.Views.CustomControls.MidanixWindow
{
    /// <summary>
    /// The app's main window frame: fixed size, centred, minimize only.
    /// </summary>
    public class MidanixWindow : Window
    {
        public MidanixWindow()
        {
            Width = MidanixWindowSize.WindowWidth;
            Height = MidanixWindowSize.WindowHeight;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
