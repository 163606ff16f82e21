/*
 * Registers an attached boolean flag that any DependencyObject can carry, with the static Get and
 * Set pair that WPF needs to read and write it from XAML.
 */
using System.Windows;

namespace Midanix.Plus.Views.CustomControls
{
    /// <summary>
    /// Attached gray mode property for radio buttons.
    /// </summary>
    public class RadioButtonEx
    {
        public static readonly DependencyProperty IsGrayModeProperty =
            DependencyProperty.RegisterAttached("IsGrayMode",
                typeof(bool),
                typeof(RadioButtonEx),
                new FrameworkPropertyMetadata(false));

        public static bool GetIsGrayMode(DependencyObject obj)
        {
            // An object that never had the flag set returns the registered default, false.
            return (bool)obj.GetValue(IsGrayModeProperty);
        }

        public static void SetIsGrayMode(DependencyObject obj, bool value)
        {
            obj.SetValue(IsGrayModeProperty, value);
        }
    }
}
