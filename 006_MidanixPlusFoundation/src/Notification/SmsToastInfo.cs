using System;
using System.IO;

namespace Midanix.Plus.Foundation.Notification
{
    /// <summary>
    /// A notice of a new message, with a read button and a later (dismiss) button. The id of the
    /// message's dialogue is not shown. Its logo is SmsLogo.png beside the app.
    /// </summary>
    public class SmsToastInfo : SimpleToastInfo
    {
        public SmsToastInfo(string title, string id, string text, string launchArgument, Action activated,
            string readButtonText, string readArgument, Action readAction, string laterButtonText)
            : base(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SmsLogo.png")).AbsoluteUri, title, text, activated)
        {
            LaunchArgument = launchArgument;
            ReadButtonText = readButtonText;
            ReadArgument = readArgument;
            ReadAction = readAction ?? (() => { });
            LaterButtonText = laterButtonText;
        }

        public string LaunchArgument { get; }

        public string ReadButtonText { get; }

        public string ReadArgument { get; }

        public Action ReadAction { get; }

        public string LaterButtonText { get; }
    }
}
