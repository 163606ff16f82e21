/*
 * Filter for an auto-complete list of contacts. Empty search text matches every item; otherwise
 * only SMSContact items whose text contains the search text, ignoring case, pass.
 */
using System;
using System.Linq;
using System.Windows.Controls;

using Midanix.Plus.Models.SMS;

namespace Midanix.Plus.Views.Validations
{
    public static class ContactValidationRule
    {
        public static AutoCompleteFilterPredicate<object> Filter
        {
            get
            {
                return (searchText, item) =>
                {
                    if (string.IsNullOrEmpty(searchText))
                    {
                        return true;
                    }

                    SMSContact contact = item as SMSContact;
                    // Searching "ann" matches a contact whose ToString gives "Joanna", since both
                    // sides are lower-cased first.
                    return contact != null && contact.ToString().ToLower().Contains(searchText.ToLower());
                };
            }
        }
    }
}
