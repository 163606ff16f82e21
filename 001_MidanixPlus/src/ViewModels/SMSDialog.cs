/*
 * Models one SMS conversation as an observable object keyed by the contact's phone number. It
 * holds the latest message, the time of the last update, an unsent draft and a sort tier. Set
 * raises change notifications for the backing fields. The LatestMessage setter adopts or checks
 * the contact and moves UpdatedDate forward only when the message really changes.
 */
using GalaSoft.MvvmLight;
using System;
using Midanix.Plus.Models.SMS;

namespace Midanix.Plus.ViewModels
{
    public class SMSDialog : ObservableObject
    {
        private SMSContact contact;
        private SMSMessage latestMessage;
        private DateTime updatedDate;
        private string unsentMessage;
        public SMSDialog()
        {
            UpdatedDate = DateTime.Now;
        }

        /// <summary>
        /// The message must not be null. LatestMessage is set while Contact is still null, so it
        /// adopts the message's contact, and the next line then assigns the same value.
        /// </summary>
        public SMSDialog(SMSMessage message)
        {
            UpdatedDate = message.Date;
            LatestMessage = message;
            Contact = message.Contact;
        }


        /// <summary>
        /// Id is null while there is no contact.
        /// </summary>
        public string Id => Contact?.PhoneNumber;

        public DateTime UpdatedDate
        {
            get => updatedDate;
            set => Set(nameof(UpdatedDate), ref updatedDate, value);
        }

        public bool HasUnread { get; private set; }

        public SMSMessage LatestMessage
        {
            get => latestMessage;
            set
            {
                // The first message decides the contact. The value must not be null, because its
                // Contact is read here.
                if (Contact == null)
                {
                    Contact = value.Contact;
                }
                else if (Contact.PhoneNumber != value.Contact?.PhoneNumber)
                {
                    // A message for another number is dropped, and so is one with no contact
                    // unless this dialog's own number is null. latestMessage and UpdatedDate stay
                    // as they were.
                    return;
                }

                // Set returns true only when the new value differs from the stored one, so
                // assigning the same message leaves UpdatedDate alone.
                if (Set(nameof(LatestMessage), ref latestMessage, value))
                {
                    UpdatedDate = value.Date;
                }
            }
        }

        public SMSContact Contact
        {
            get => contact;
            set => Set(nameof(Contact),ref contact,value);
        }

        public string UnsentMesage
        {
            get => unsentMessage;
            set => Set(nameof(UnsentMesage), ref unsentMessage, value);
        }


        /// <summary>
        /// The tier is 2 with no message, 1 when the latest message is pending, and 0 for any other
        /// status.
        /// </summary>
        public int SortLevel
        {
            get
            {
                if (latestMessage == null)
                {
                    return 2;
                }

                if (latestMessage.Status == SMS_Status.Pending)
                {
                    return 1;
                }
                return 0;
            }
        }
    }
}
