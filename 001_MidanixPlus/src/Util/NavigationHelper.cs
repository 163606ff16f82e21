using System;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Threading;

namespace Midanix.Plus.Util
{
    /// <summary>
    /// Shows pages in the main window's frame, from any thread.
    /// </summary>
    public static class NavigationHelper
    {
        private static Frame frame;

        /// <summary>
        /// Takes the frame named MainFrame of the application's main window; called by that window
        /// once its content is built.
        /// </summary>
        public static void Initialize()
        {
            frame = Application.Current.MainWindow?.FindName("MainFrame") as Frame;
        }

        /// <summary>
        /// Navigation runs on the UI thread, so view models may call this from worker threads.
        /// </summary>
        public static void Navigate(Uri uri)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() => frame?.Navigate(uri));
        }
    }
}
