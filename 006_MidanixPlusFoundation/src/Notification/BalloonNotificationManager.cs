/*
 * Implements INotifiable on a WinForms NotifyIcon. Both kinds of notice become an info balloon
 * showing the notice's title and text.
 */
using System.Windows.Forms;
using Midanix.Plus.Foundation.Util;

namespace Midanix.Plus.Foundation.Notification
{
    /// <summary>
    /// Shows notices as balloon tips of the tray icon, where toasts are not available.
    /// </summary>
    public class BalloonNotificationManager : INotifiable
    {
        /// <summary>
        /// In milliseconds, as ShowBalloonTip takes it.
        /// </summary>
        private const int BalloonTimeout = 5000;

        private readonly NotifyIcon notifyIcon;

        public BalloonNotificationManager(NotifyIcon notifyIcon)
        {
            // A null icon throws ArgumentNullException here, not at the first notice.
            this.notifyIcon = Conditions.CheckNotNull(notifyIcon);
        }

        public void ShowSimple(SimpleToastInfo info)
        {
            this.notifyIcon.ShowBalloonTip(BalloonTimeout, info.Title, info.Text, ToolTipIcon.Info);
        }

        public void ShowSms(SmsToastInfo info)
        {
            // A balloon has no buttons, so only the title and text of the message notice are
            // shown.
            this.notifyIcon.ShowBalloonTip(BalloonTimeout, info.Title, info.Text, ToolTipIcon.Info);
        }
    }
}
