/*
 * Accepts a value only when it is a non-empty string; numbers, null and empty text all fail.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Midanix.Plus.Views.Validations
{
    public class UserNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            return new ValidationResult(!string.IsNullOrEmpty(value as string), null);
        }
    }
}
