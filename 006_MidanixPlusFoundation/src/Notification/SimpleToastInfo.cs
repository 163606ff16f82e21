using System;

namespace Midanix.Plus.Foundation.Notification
{
    /// <summary>
    /// A plain notice: a logo, a title and a line of text.
    /// </summary>
    public class SimpleToastInfo
    {
        public SimpleToastInfo(string logoSource, string title, string text, Action activated)
        {
            LogoSource = logoSource;
            Title = title;
            Text = text;
            Activated = activated ?? (() => { });
        }

        public string LogoSource { get; }

        public string Title { get; }

        public string Text { get; }

        /// <summary>
        /// Runs when the notice itself is clicked.
        /// </summary>
        public Action Activated { get; }
    }
}
