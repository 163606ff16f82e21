/*
 * P/Invoke declarations and the enums and structs they need. They cover the WLAN hosted network
 * states, the parts of a service trigger set through ChangeServiceConfig2, and releasing a GDI
 * object.
 */
using System;
using System.Runtime.InteropServices;

namespace Midanix.Plus.Foundation.Native
{
    public static class NativeMethods
    {
        public enum WlanHostedNetworkState
        {
            Unavailable = 0,
            Idle = 1,
            Active = 2,
            Undefined = 4
        }

        public enum ServiceTriggerType : uint
        {
            NetworkEvent = 20
        }

        public enum ServiceTriggerAction : uint
        {
            ServiceStart = 1,
            ServiceStop = 2
        }

        public enum ServiceConfig2InfoLevel : uint
        {
            ServiceTriggerInfo = 8
        }

        /// <summary>
        /// Laid out sequentially to match SERVICE_TRIGGER. pTriggerSubtype points to a GUID and
        /// pDataItems to cDataItems data items, all in unmanaged memory that the caller allocates
        /// and frees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceTrigger
        {
            public ServiceTriggerType dwTriggerType;
            public ServiceTriggerAction dwAction;
            public IntPtr pTriggerSubtype;
            public uint cDataItems;
            public IntPtr pDataItems;
        }

        /// <summary>
        /// cTriggers counts the ServiceTrigger structs stored at pTriggers, and pReserved stays
        /// zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceTriggerInfo
        {
            public uint cTriggers;
            public IntPtr pTriggers;
            public IntPtr pReserved;
        }

        /// <summary>
        /// At the ServiceTriggerInfo level, lpInfo points to a ServiceTriggerInfo. When the call
        /// returns false, SetLastError lets Marshal.GetLastWin32Error give the reason.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpInfo);

        /// <summary>
        /// Frees a GDI handle, such as one from Bitmap.GetHbitmap. Each such handle needs exactly
        /// one call.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
