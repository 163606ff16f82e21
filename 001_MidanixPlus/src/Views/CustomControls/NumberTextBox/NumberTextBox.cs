/*
 * Filters a TextBox's input at three points: typed text, the Space key, and pastes. Only
 * characters for which char.IsDigit is true get in, and that includes non-ASCII decimal digits.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Midanix.Plus.Views.CustomControls.NumberTextBox
{
    /// <summary>
    /// TextBox that takes digits only, typed or pasted.
    /// </summary>
    public class NumberTextBox : TextBox
    {
        public NumberTextBox()
        {
            // A paste does not go through PreviewTextInput, so it is checked separately here.
            DataObject.AddPastingHandler(this, OnPasting);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // A composition containing any non-digit is stopped. An empty Text passes, since All
            // is true on an empty string.
            e.Handled = !e.Text.All(char.IsDigit);
            base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// Space never reaches PreviewTextInput, so it is stopped here.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            e.Handled = e.Key == Key.Space;
            base.OnPreviewKeyDown(e);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            string text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            // A paste with no Unicode text, such as an image, or with any non-digit is cancelled
            // as a whole, not filtered. For example, pasting "12a" inserts nothing.
            if (text == null || !text.All(char.IsDigit))
            {
                e.CancelCommand();
            }
        }
    }
}
