/*
 * Observable SMS model read from JSON and bound to views. Properties that go through Set raise
 * change notifications when their value changes. FromContactID, ToContactID, the contacts,
 * LongDate and Protocol are plain auto-properties and raise none. Date is not serialized; it is
 * filled when StrDate is set or through its own setter.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using System;

namespace Midanix.Plus.Models.SMS
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SMSMessage : ObservableObject
    {
        private int _ID;
        private int _DialogueID;

        private string _strDate;
        private DateTime _Date;
        private SMS_ReadStatus _ReadStatus;
        private SMS_Status _Status;
        private SMS_Type _Type;
        private string _Body;
        private bool _IsOldest;

        // server <-> client protocol properties
        [JsonProperty(PropertyName = "id")]
        public int ID
        {
            get { return _ID; }
            set { Set(() => ID, ref _ID, value); }
        }

        [JsonProperty(PropertyName = "dialogueID")]
        public int DialogueID
        {
            get { return _DialogueID; }
            set { Set(() => DialogueID, ref _DialogueID, value); }
        }

        [JsonProperty(PropertyName = "fromContactID")]
        public int FromContactID { get; set; }

        [JsonProperty(PropertyName = "toContactID")]
        public int ToContactID { get; set; }

        [JsonProperty(PropertyName = "fromContact")]
        public SMSContact FromContact { get; set; }

        [JsonProperty(PropertyName = "toContact")]
        public SMSContact ToContact { get; set; }

        /// <summary>
        /// LongDate and StrDate are separate fields, and setting one does not change the other.
        /// </summary>
        [JsonProperty(PropertyName = "longDate")]
        public long LongDate { get; set; }

        [JsonProperty(PropertyName = "date")]
        public string StrDate
        {
            get { return _strDate; }
            // Setting StrDate parses it with DateTime.Parse under the current culture. A null or
            // unparsable string throws and leaves Date unchanged, although _strDate has already
            // been assigned.
            set
            {
                _strDate = value;
                Date = DateTime.Parse(_strDate);
            }
        }

        public DateTime Date
        {
            get { return _Date; }
            // Set compares against the current value and raises PropertyChanged for Date only when
            // the two differ.
            set { Set(() => Date, ref _Date, value); }
        }

        [JsonProperty(PropertyName = "protocol")]
        public SMS_Protocol Protocol { get; set; }

        [JsonProperty(PropertyName = "readStatus")]
        public SMS_ReadStatus ReadStatus
        {
            get { return _ReadStatus; }
            set { Set(() => ReadStatus, ref _ReadStatus, value); }
        }

        [JsonProperty(PropertyName = "status")]
        public SMS_Status Status
        {
            get { return _Status; }
            set { Set(() => Status, ref _Status, value); }
        }

        [JsonProperty(PropertyName = "type")]
        public SMS_Type Type
        {
            get { return _Type; }
            set { Set(() => Type, ref _Type, value); }
        }

        [JsonProperty(PropertyName = "body")]
        public string Body
        {
            get { return _Body; }
            set { Set(() => Body, ref _Body, value); }
        }

        [JsonProperty(PropertyName = "isOldest")]
        public bool IsOldest
        {
            get { return _IsOldest; }
            set { Set(() => IsOldest, ref _IsOldest, value); }
        }

        /// <summary>
        /// Parameterless constructor for Newtonsoft; it leaves every field at its default until
        /// JSON sets it.
        /// </summary>
        [JsonConstructor]
        public SMSMessage()
        { }

        [JsonIgnore]
        public int SortLevel
        {
            get
            {
                // Pending gives 1 and any other status gives 0; JSON ignores this property.
                return Status == SMS_Status.Pending ? 1 : 0;
            }
        }

        /// <summary>
        /// Copies source into target through the setters, so bound views get change notifications.
        /// Assigning StrDate also recomputes target.Date.
        /// </summary>
        public static void Copy(SMSMessage target, SMSMessage source)
        {
            // Order matters only for StrDate, whose setter also parses the date; copying from a
            // source whose StrDate is null throws there.
            target.ID = source.ID;
            target.DialogueID = source.DialogueID;
            target.FromContactID = source.FromContactID;
            target.ToContactID = source.ToContactID;
            target.FromContact = source.FromContact;
            target.ToContact = source.ToContact;
            target.LongDate = source.LongDate;
            target.StrDate = source.StrDate;
            target.Protocol = source.Protocol;
            target.ReadStatus = source.ReadStatus;
            target.Status = source.Status;
            target.Type = source.Type;
            target.Body = source.Body;
            target.IsOldest = source.IsOldest;
        }

        public SMSContact Contact
        {
            get
            {
                // Inbox messages report the sender, FromContact, and every other type reports
                // ToContact.
                return Type != SMS_Type.Inbox ? ToContact : FromContact;
            }
        }
    }
}
