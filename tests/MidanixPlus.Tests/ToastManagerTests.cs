/*
 * Shows one SMS toast through ToastManager under a fixed app id, reads it back from the
 * notification history and checks both its XML and what activating it runs. ShowSms passes
 * callbacks that raise the opened and read counters, so a test can tell which callback an
 * activation argument reached. Dispose clears the history for the app id, so that the next test's
 * lookup finds exactly one toast.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Midanix.Plus.Foundation.Notification;
using Midanix.Plus.Toast;
using Windows.UI.Notifications;
using Xunit;

namespace Midanix.Plus.Tests
{
    /// <summary>
    /// Toasts through 005's manager; the notification stand-in keeps shown toasts in its history.
    /// </summary>
    public class ToastManagerTests : IDisposable
    {
        private const string AppId = "Midanix+.Tests";

        /// <summary>
        /// xUnit makes a new instance for each test, so both counters start at zero.
        /// </summary>
        private int opened;
        private int read;

        public void Dispose()
        {
            ToastNotificationManager.History.Clear(AppId);
        }

        private ToastNotification ShowSms()
        {
            new ToastManager(AppId).ShowSms(new SmsToastInfo("Ann", "7", "Hi there", "open:7", () => opened++, "Read", "read:7", () => read++, "Later"));
            // Single throws unless exactly one toast is in the history for the app id.
            return ToastNotificationManager.History.GetHistory(AppId).Single();
        }

        [Fact]
        public void ShowSmsBuildsToastWithReadAndDismissButtons()
        {
            XElement toast = XElement.Parse(ShowSms().Content.GetXml());

            Assert.Equal("open:7", (string)toast.Attribute("launch"));
            Assert.Equal(new[] { "Ann", "Hi there" }, toast.Descendants("text").Select(t => t.Value));
            var actions = toast.Element("actions").Elements("action").ToList();
            Assert.Equal(2, actions.Count);
            // The read button has no activationType attribute, so the cast gives null, while the
            // second button is handled by the system with the argument "dismiss".
            Assert.Equal(new[] { "Read", "read:7", null }, new[] { "content", "arguments", "activationType" }.Select(a => (string)actions[0].Attribute(a)));
            Assert.Equal(new[] { "Later", "dismiss", "system" }, new[] { "content", "arguments", "activationType" }.Select(a => (string)actions[1].Attribute(a)));
        }

        [Theory]
        [InlineData("open:7", 1, 0)]
        [InlineData("read:7", 0, 1)]
        [InlineData("dismiss", 0, 0)]
        public void ClickRunsTheActionOfItsArgument(string clicked, int expectedOpened, int expectedRead)
        {
            // An activation with "dismiss" reaches neither callback, so both counters stay at
            // zero.
            ShowSms().Activate(clicked);

            Assert.Equal(expectedOpened, opened);
            Assert.Equal(expectedRead, read);
        }
    }
}
