/*
 * Holds one SMS contact as read from JSON, plus an image that is set separately and raises
 * property-change notifications for binding.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Media;

namespace Midanix.Plus.Models.SMS
{
    /// <summary>
    /// Opt-in mode: only the five properties marked JsonProperty are read or written, and Image and
    /// the computed members are skipped.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SMSContact : ObservableObject
    {
        private ImageSource _Image;

        [JsonProperty(PropertyName = "id")]
        public int ID { get; set; }

        [JsonProperty(PropertyName = "idInPhone")]
        public int IdInPhone { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "phoneNumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty(PropertyName = "photoId")]
        public int PhotoId { get; set; }

        public ImageSource Image
        {
            get { return _Image; }
            set
            {
                Set(nameof(Image), ref _Image, value);
            }
        }

        [JsonConstructor]
        public SMSContact()
        {
        }

        /// <summary>
        /// Returns PhoneNumber, which may itself be null, whenever Name is null or empty.
        /// </summary>
        public string DislpayName
        {
            get
            {
                if (!String.IsNullOrEmpty(this.Name))
                    return this.Name;

                return this.PhoneNumber;
            }
        }

        /// <summary>
        /// Trim removes the space left by a missing part: a null Name and "555" give "555".
        /// </summary>
        public override string ToString()
        {
            return (this.Name + " " + this.PhoneNumber).Trim();
        }
    }
}
