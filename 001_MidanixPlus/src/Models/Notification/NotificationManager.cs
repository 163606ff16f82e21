/*
 * Shows notifications through a Windows 10 toast library loaded by name at run time, or through
 * tray balloons otherwise, and reports each shown notification to MetricManager.
 */
using Midanix.Plus.Foundation.Extension;
using Midanix.Plus.Foundation.Notification;
using Midanix.Plus.Models.Metrics;
using Midanix.Plus.Properties;
using Midanix.Plus.Resources.Strings;
using CommonServiceLocator;
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Midanix.Plus.Models.Notification
{
    public class NotificationManager
    {
        private readonly INotifiable notifier;
        /// <summary>
        /// Resolved from the service locator when the object is created, before the constructor
        /// body runs.
        /// </summary>
        private MetricManager metricManager = ServiceLocator.Current.GetInstance<MetricManager>();

        public NotificationManager(NotifyIcon notifyIcon)
        {
            if (Environment.OSVersion.IsWindows10())
            {
                try
                {
                    // A load or creation failure is swallowed, and a type that is not INotifiable
                    // yields null through the as cast; both end in balloons.
                    var assembly = Assembly.Load(@"Midanix+.Toast");
                    var type = assembly.GetType(@"Midanix.Plus.Toast.ToastManager");
                    this.notifier = Activator.CreateInstance(type, Common.AppName) as INotifiable;
                }
                catch { }
            }
            // Balloons also stand in when the toast library fails to load on Windows 10.
            if (this.notifier == null)
                this.notifier = new BalloonNotificationManager(notifyIcon);
        }

        public void ShowSimple(SimpleToastInfo info)
        {
            this.notifier.ShowSimple(info);
            // Reported after the notifier call, so an exception there skips the metric.
            metricManager.ReportNotification(NotificationType.Simple);
        }

        public void ShowSms(SmsToastInfo info)
        {
            this.notifier.ShowSms(info);
            metricManager.ReportNotification(NotificationType.SMS);
        }
    }
}
