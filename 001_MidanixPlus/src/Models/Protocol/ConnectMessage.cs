/*
 * Connect message describing a device as JSON under short keys; with opt-in serialization only
 * members marked JsonProperty are written, so the base MsgType is not part of the JSON. The Device
 * constructor copies the device's own fields, while Model, BluetoothMac, Random and Region are
 * left unset there and get values only by deserializing or by later assignment. The parameterless
 * constructor is the one Json.NET uses when reading a message.
 */
using System;
using System.Management;
using Midanix.Plus.Models.Core;
using Newtonsoft.Json;

namespace Midanix.Plus.Models.Protocol
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ConnectMessage : Message
    {
        [JsonConstructor]
        internal ConnectMessage()
            : base(MessageType.Connect)
        {
        }

        /// <summary>
        /// MemoryAvailableSize and MemoryTotalSize map to AvailableSize and TotalSize, and
        /// AppVersion is turned into its string form for the "appver" key.
        /// </summary>
        public ConnectMessage(Device device)
            : base(MessageType.Connect)
        {
            ID = device.ID;
            Name = device.UserName;
            State = device.State;
            OS = device.OS;
            OSVersion = device.OSVersion;
            Type = device.Type;
            IPAddress = device.IPAddress;
            AppVersion = device.AppVersion.ToString();
            RunToken = device.RunToken;
            AvailableSize = device.MemoryAvailableSize;
            TotalSize = device.MemoryTotalSize;
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("state")]
        public DeviceState State { get; set; }

        [JsonProperty("os")]
        public OS OS { get; set; }

        [JsonProperty("osver")]
        public Version OSVersion { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary>
        /// The device type goes out under "devicetype" here, not under "type" as in
        /// BroadcastMessage.
        /// </summary>
        [JsonProperty("devicetype")]
        public DeviceType Type { get; set; }

        [JsonProperty("btmac")]
        public string BluetoothMac { get; set; }

        [JsonProperty("ip")]
        public string IPAddress { get; set; }

        [JsonProperty("random")]
        public string Random { get; set; }

        // 手機上需用此進行版本判斷
        [JsonProperty("appver")]
        public string AppVersion { get; set; }

        // 手機通知PC端是否自動上下次聯機
        [JsonProperty("runToken")]
        public string RunToken { get; set; }

        /// <summary>
        /// 行動設備總記憶體大小
        /// </summary>
        [JsonProperty("totalSize")]
        public long TotalSize { get; set; }

        /// <summary>
        /// 行動設備剩餘記憶體大小
        /// </summary>
        [JsonProperty("availableSize")]
        public long AvailableSize { get; set; }

        /// <summary>
        /// 手機的國碼
        /// </summary>
        [JsonProperty("region")]
        public string Region { get; set; }
    }
}
