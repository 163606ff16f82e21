using System.Linq;
using System.Text.RegularExpressions;

namespace Midanix.Plus.Views.CustomControls.EmojiTextBox.EmojiModels
{
    /// <summary>
    /// The emoji the text box knows, found by name or by code.
    /// </summary>
    public static class EmojiManager
    {
        private static readonly Emoji[] Emojis =
        {
            new Emoji("smile", "\U0001F604"),
            new Emoji("grinning", "\U0001F600"),
            new Emoji("joy", "\U0001F602"),
            new Emoji("wink", "\U0001F609"),
            new Emoji("heart_eyes", "\U0001F60D"),
            new Emoji("sunglasses", "\U0001F60E"),
            new Emoji("cry", "\U0001F622"),
            new Emoji("angry", "\U0001F620"),
            new Emoji("thumbsup", "\U0001F44D"),
            new Emoji("ok_hand", "\U0001F44C"),
            new Emoji("clap", "\U0001F44F"),
            new Emoji("heart", "\u2764"),
        };

        /// <summary>
        /// Longer codes come first, so a code that starts with another is matched whole.
        /// </summary>
        private static readonly Regex CodePattern = new Regex(string.Join("|",
            Emojis.Select(e => e.Code).OrderByDescending(c => c.Length).Select(Regex.Escape)));

        public static MatchCollection Matches(string text)
        {
            return CodePattern.Matches(text);
        }

        public static Emoji FindEmojiByCode(string code)
        {
            return Emojis.FirstOrDefault(e => e.Code == code);
        }

        public static Emoji FindEmojiByName(string name)
        {
            return Emojis.FirstOrDefault(e => e.Name == name);
        }
    }
}
