namespace Midanix.Plus.Views.CustomControls.EmojiTextBox.EmojiModels
{
    /// <summary>
    /// One emoji: Name is what is typed between colons (":smile:"), Code the Unicode text it
    /// stands for in messages.
    /// </summary>
    public class Emoji
    {
        public Emoji(string name, string code)
        {
            Name = name;
            Code = code;
        }

        public string Name { get; }

        public string Code { get; }
    }
}
