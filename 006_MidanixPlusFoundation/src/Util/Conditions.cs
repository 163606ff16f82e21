/*
 * Guard methods that return their checked value, so a check and an assignment fit on one line, as
 * in field = Conditions.CheckNotNull(arg).
 */
using System;

namespace Midanix.Plus.Foundation.Util
{
    /// <summary>
    /// Argument checks that throw the usual argument exceptions and hand the value back.
    /// </summary>
    public static class Conditions
    {
        /// <summary>
        /// For a non-nullable value type the null test is always false, so the check never throws;
        /// a Nullable with no value does throw.
        /// </summary>
        public static T CheckNotNull<T>(T value)
        {
            if (value == null)
            {
                // The parameter name is always "value", not the caller's argument name.
                throw new ArgumentNullException(nameof(value));
            }

            return value;
        }

        public static T CheckEnum<T>(T value) where T : struct
        {
            // IsDefined needs an exact named member, so an unnamed combination of flags fails.
            if (!Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, typeof(T).Name);
            }

            return value;
        }

        public static string CheckString(string value)
        {
            // Both null and "" throw, but whitespace-only text passes.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("A non-empty string is expected", nameof(value));
            }

            return value;
        }

        public static void CheckArgument(bool condition)
        {
            if (!condition)
            {
                // This exception carries no message and no parameter name.
                throw new ArgumentException();
            }
        }
    }
}
