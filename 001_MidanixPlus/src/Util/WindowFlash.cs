/*
 * Asks Windows through FlashWindowEx to flash a WPF window's caption and taskbar button until the
 * user brings the window forward.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Midanix.Plus.Util
{
    /// <summary>
    /// Flashes a window's taskbar button until the window comes to the foreground.
    /// </summary>
    public class WindowFlash
    {
        /// <summary>
        /// Flashes both the window caption and the taskbar button.
        /// </summary>
        private const uint FLASHW_ALL = 3;
        /// <summary>
        /// Keeps flashing until the window comes to the foreground, so the huge uCount never ends
        /// it first.
        /// </summary>
        private const uint FLASHW_TIMERNOFG = 12;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        private readonly Window window;

        public WindowFlash(Window window)
        {
            this.window = window;
        }

        /// <summary>
        /// Returns what FlashWindowEx returns: whether the window was active before the call, not
        /// whether flashing started.
        /// </summary>
        public bool Flash()
        {
            // dwTimeout stays 0, so Windows uses the cursor blink rate. The handle is zero if the
            // window has no HWND yet, and then nothing flashes.
            FLASHWINFO info = new FLASHWINFO
            {
                hwnd = new WindowInteropHelper(window).Handle,
                dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
                uCount = uint.MaxValue
            };
            // cbSize must hold the struct's byte size: 20 in a 32-bit process, 32 in a 64-bit one
            // because of IntPtr padding.
            info.cbSize = (uint)Marshal.SizeOf(info);
            return FlashWindowEx(ref info);
        }
    }
}
