using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Midanix.Plus.Views.CustomControls.EmojiTextBox.EmojiModels;

namespace Midanix.Plus.Views.CustomControls.EmojiTextBox
{
    /// <summary>
    /// Builds the inline element that shows an emoji in the rich text box.
    /// </summary>
    public static class EmojiControlHelper
    {
        /// <summary>
        /// A blank image the size of the text, tagged with its emoji so the box can write its
        /// code back into Text.
        /// </summary>
        public static InlineUIContainer CreateEmojiImage(Emoji emoji, double fontSize)
        {
            Image image = new Image { Width = fontSize, Height = fontSize, ToolTip = ":" + emoji.Name + ":" };
            return new InlineUIContainer(image) { Tag = emoji, BaselineAlignment = BaselineAlignment.Center };
        }
    }
}
