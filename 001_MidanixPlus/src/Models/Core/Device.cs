/*
 * Models a peer device as an observable object: user name, state and the two storage sizes raise
 * property-change notifications through MvvmLight's Set, while the other identity fields are plain
 * properties. Instances are built from a received broadcast or connect message plus the sender's
 * endpoint, refreshed from another instance with AssignBy, and compared or screened by ID and user
 * name. LocalDevice derives from it and overrides the virtual getters with configuration-backed
 * values.
 */
using System;
using Midanix.Plus.Models.Protocol;
using GalaSoft.MvvmLight;
using System.Net;
using GalaSoft.MvvmLight.Command;

namespace Midanix.Plus.Models.Core
{
    public class Device : ObservableObject
    {
        public Device()
        {
            // Stamped with local time at construction, so a device built from a message counts as
            // seen at the moment it was parsed.
            LastSeen = DateTime.Now;
        }

        private string _UserName;
        public virtual string UserName
        {
            get { return _UserName; }
            // Set stores the value and raises PropertyChanged only when it differs from the
            // current one, so bindings refresh on real changes.
            set { Set(() => UserName, ref _UserName, value); }
        }

        DeviceState _State;
        public virtual DeviceState State
        {
            get { return _State; }
            set { Set(() => State, ref _State, value); }
        }

        public virtual string ID { get; set; }

        public virtual OS OS { get; set; }

        public virtual Version OSVersion { get; set; }

        public virtual DeviceType Type { get; set; }

        public virtual string IPAddress { get; set; }

        public virtual Version AppVersion { get; set; }

        public IPEndPoint CurrentRemote { get; set; }

        public DateTime LastSeen { get; set; }
        public string RunToken { get; set; }

        /// <summary>
        /// 地区。对于缩略图显示终端标记很有用。仅在手机为安卓端时有效
        /// </summary>
        public string Region { get; set; }
        
        private long _MemoryTotalSize;
        public virtual long MemoryTotalSize
        {
            get { return _MemoryTotalSize; }
            set {  Set(() => MemoryTotalSize, ref _MemoryTotalSize, value); }
        }

        private long _MemoryAvailableSize;
        public virtual long MemoryAvailableSize
        {
            get { return _MemoryAvailableSize; }
            set { Set(() => MemoryAvailableSize, ref _MemoryAvailableSize, value); }
        }

        /// <summary>
        /// Copies the descriptive fields from another instance but leaves ID, CurrentRemote,
        /// LastSeen, RunToken, Region and the storage sizes untouched; going through the setters
        /// raises change notifications for UserName and State.
        /// </summary>
        public void AssignBy(Device device)
        {
            UserName = device.UserName;
            OS = device.OS;
            Type = device.Type;
            OSVersion = device.OSVersion;
            IPAddress = device.IPAddress;
            State = device.State;
            AppVersion = device.AppVersion;
        }

        /// <summary>
        /// IPAddress comes from the remote endpoint rather than the message. A null AppVersion
        /// becomes version 0.0, and a malformed version string makes the Version constructor throw.
        /// </summary>
        internal static Device FromMessage(BroadcastMessage message, IPEndPoint remote)
        {
            return new Device
            {
                ID = message.ID,
                UserName = message.Name,
                OS = message.OS,
                Type = message.Type,
                OSVersion = message.OSVersion,
                IPAddress = remote.Address.ToString(),
                CurrentRemote = remote,
                State = message.State,
                AppVersion = message.AppVersion == null ? new Version() : new Version(message.AppVersion) 
            };
        }

        /// <summary>
        /// Same mapping as the broadcast overload, plus RunToken and Region, which only the connect
        /// message supplies here.
        /// </summary>
        internal static Device FromMessage(ConnectMessage message, IPEndPoint remote)
        {
            return new Device
            {
                ID = message.ID,
                UserName = message.Name,
                OS = message.OS,
                Type = message.Type,
                OSVersion = message.OSVersion,
                IPAddress = remote.Address.ToString(),
                CurrentRemote = remote,
                State = message.State,
                AppVersion = message.AppVersion == null ? new Version() : new Version(message.AppVersion),
                RunToken = message.RunToken,
                Region = message.Region
            };
        }

        public static bool IsSameDevice(Device device1, Device device2)
        {
            // Identity is the ID string alone, compared ordinally; both arguments must be
            // non-null.
            return device1.ID == device2.ID;
        }

        public static bool IsValidDevice(Device device)
        {
            // A null device yields false without touching device.ID, because the first check
            // short-circuits.
            return !string.IsNullOrEmpty(device?.UserName) && !string.IsNullOrEmpty(device.ID);
        }
    }   
}
