// Stand-in for the WinRT Windows.UI.Notifications toast API: no Action Center here, so a shown toast is
// written to the console and kept in the history, where a click can be simulated with Activate.
using System;
using System.Collections.Generic;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    /// <summary>
    /// A toast built from its XML content.
    /// </summary>
    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }

        public event EventHandler<object> Activated;

        /// <summary>
        /// Acts as the user clicking the toast body or a button carrying these arguments.
        /// </summary>
        public void Activate(string arguments)
        {
            Activated?.Invoke(this, new ToastActivatedEventArgs(arguments));
        }
    }

    public sealed class ToastActivatedEventArgs
    {
        internal ToastActivatedEventArgs(string arguments)
        {
            Arguments = arguments;
        }

        public string Arguments { get; }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new ToastNotificationHistory();

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }

    /// <summary>
    /// Shows toasts for one application id.
    /// </summary>
    public sealed class ToastNotifier
    {
        private readonly string applicationId;

        internal ToastNotifier(string applicationId)
        {
            this.applicationId = applicationId;
        }

        public void Show(ToastNotification notification)
        {
            Console.WriteLine("Toast [{0}]: {1}", applicationId, notification.Content.GetXml());
            ToastNotificationManager.History.Add(applicationId, notification);
        }
    }

    /// <summary>
    /// The toasts shown per application id, as in the Action Center.
    /// </summary>
    public sealed class ToastNotificationHistory
    {
        private readonly Dictionary<string, List<ToastNotification>> shown = new Dictionary<string, List<ToastNotification>>();

        internal void Add(string applicationId, ToastNotification notification)
        {
            lock (shown)
            {
                if (!shown.TryGetValue(applicationId, out var list))
                {
                    shown[applicationId] = list = new List<ToastNotification>();
                }
                list.Add(notification);
            }
        }

        public IReadOnlyList<ToastNotification> GetHistory(string applicationId)
        {
            lock (shown)
            {
                return shown.TryGetValue(applicationId, out var list) ? list.ToArray() : new ToastNotification[0];
            }
        }

        public void Clear(string applicationId)
        {
            lock (shown)
            {
                shown.Remove(applicationId);
            }
        }
    }
}
