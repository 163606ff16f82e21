/*
 * Models one item of a transfer as an observable object. Its serialized members (type, id, name,
 * paths, length, transfer bytes, media store id) are what goes over the wire. The other members
 * tie it to its parent, its root and both devices, and hold per-session data. Subclasses supply
 * the type, actual length and existence. State, Progress and TransferRate notify bindings on their
 * own, while the plain properties rely on NotifyUI.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using System;

namespace Midanix.Plus.Models.Core
{
    /// <summary>
    /// A file, folder or sync bucket in a transfer. Only the JsonProperty members travel in file
    /// lists; "type" tells ItemInfoBaseConverter which subclass to build.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class ItemInfoBase : ObservableObject
    {
        /// <summary>
        /// A null id gets a new one.
        /// </summary>
        protected ItemInfoBase(string id)
        {
            // Only null is replaced, so an empty id is kept as given. A new id is a GUID in its
            // 36-character hyphenated form.
            FileId = id ?? Guid.NewGuid().ToString();
        }

        /// <summary>
        /// With only a getter, it is written out from the subclass's value but never set back when
        /// reading.
        /// </summary>
        [JsonProperty("type")]
        public abstract ItemInfoType Type { get; }

        public abstract long ActualLength { get; }

        public abstract bool Exists { get; }

        [JsonProperty("id")]
        public string FileId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("fullName")]
        public string FullName { get; set; }

        [JsonProperty("relativePath")]
        public string RelativePath { get; set; }

        [JsonProperty("length")]
        public long Length { get; set; }

        [JsonProperty("transferBytes")]
        public long TransferBytes { get; set; }

        [JsonProperty("mediaStoreId")]
        public string MediaStoreId { get; set; }

        public string RemoteFullName { get; set; }

        public ItemInfoBase Parent { get; set; }

        public ItemInfoBase Root { get; set; }

        public Device Remote { get; set; }

        public LocalDevice Local { get; set; }

        public bool IsReceived { get; set; }

        public DateTime SessionTime { get; set; }

        public long? PreTransferBytes { get; set; }

        private ItemInfoState _State;
        public ItemInfoState State
        {
            get { return _State; }
            set { Set(() => State, ref _State, value); }
        }

        private int _Progress;
        public int Progress
        {
            get { return _Progress; }
            // Set raises PropertyChanged only when the value differs, so setting Progress to 50
            // twice notifies once.
            set { Set(() => Progress, ref _Progress, value); }
        }

        private long _TransferRate;
        public long TransferRate
        {
            get { return _TransferRate; }
            set { Set(() => TransferRate, ref _TransferRate, value); }
        }

        /// <summary>
        /// Tells bindings that every property may have changed.
        /// </summary>
        public void NotifyUI()
        {
            RaisePropertyChanged(string.Empty);
        }
    }
}
