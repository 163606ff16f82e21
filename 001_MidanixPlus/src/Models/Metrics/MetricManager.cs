/*
 * Collects app usage metrics and passes them, through reflection, to a quality-statistics type
 * that the constructor loads from a separate assembly. Immediate events go straight to that type's
 * LogEvent method. Statistical events (notifications, connections and SMS) are appended as JSON to
 * the configuration, and SendStatisticMetrics later turns them into per-device counts; a 30-minute
 * timer runs it during hour 0. Install and update events raised while reporting is off, but while
 * the assembly is available, are kept as sticky JSON in the configuration and replayed when
 * IsEnabled turns true. Reporting needs both IsAvailable, set once by the constructor, and
 * IsEnabled.
 */
using Midanix.Plus.Foundation.Helper;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Setting;
using CredentialManagement;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Timers;

namespace Midanix.Plus.Models.Metrics
{
    public class MetricManager : IDisposable
    {
        /// <summary>
        /// In milliseconds that is 30 * 60 * 1000 = 1,800,000, so at most two ticks fall within any
        /// single hour.
        /// </summary>
        private const int SpanTime = 30 * 60 * 1000; // 30min

        /// <summary>
        /// Instance of the reflected statistics type. It stays null when the type is not found, as
        /// do the two MethodInfo fields below. LogEvent and LogEventWaited then do nothing because
        /// they invoke through a null-conditional call.
        /// </summary>
        private readonly Object evritraQualityStats;
        private readonly MethodInfo logEventWaited;
        private readonly MethodInfo logEvent;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string AppName = "midanixplus";
        private const string AppId = "<app-id>";

        private readonly string installFolder = Path.Combine(Environment.GetFolderPath(
                                        Environment.SpecialFolder.CommonApplicationData), "Evritra\\Midanix+\\");
        private readonly bool debug = true;

        private readonly Configuration configuration;

        /// <summary>
        /// Backing field for IsEnabled. It starts false, so the constructor's first assignment of
        /// true counts as a change and triggers the sticky replay.
        /// </summary>
        private bool isEnable;

        /// <summary>
        /// Holds the sticky list last read. configuration.StickyMetricsData is the stored copy, and
        /// every reader rebuilds this field from it.
        /// </summary>
        private List<MetricsEvent> stickyEvents;

        private readonly Timer intervalTime;

        public MetricManager(Configuration config)
        {
            configuration = config;
            var clrVersion = Environment.Version.Major;
            var framework452 = FrameworkHelper.IsNETFramework452Installed();
            Logger.Info($"MetricManager Constructor--CLR Version is{clrVersion}, framework version is >=452:{framework452}");
            // Both conditions must hold before the statistics assembly is loaded. Otherwise
            // IsAvailable stays false and every Report method does nothing, although the timer
            // below is still started.
            if (clrVersion >= 4 & framework452)
            {
                const string assemblyFileName = "Evritra.QualityStats";
                const string typeName = "Evritra.QualityStats.EvritraQualityStats";
                const string initializeMethodName = "Initialize";
                Assembly lookAssembly = Assembly.Load(assemblyFileName);
                var type = lookAssembly.GetType(typeName);
                if (type != null)
                {
                    // Arguments are passed by position, so their order must match the reflected
                    // type's constructor. A null config.Version gives a null version string.
                    evritraQualityStats = Activator.CreateInstance(type, AppName, config.Version?.ToString(),
                        installFolder, AppId, config.Channel, debug);
                    // nameof ties the looked-up names to this class's own wrapper methods, so
                    // renaming a wrapper changes which reflected method is found.
                    logEventWaited = type.GetMethod(nameof(LogEventWaited));
                    logEvent = type.GetMethod(nameof(LogEvent));
                    var initializeMethod = type.GetMethod(initializeMethodName);
                    // Initialize is called only after the instance exists and only if the method
                    // is found; it is passed true.
                    initializeMethod?.Invoke(evritraQualityStats, new object[] { true });
                    IsAvailable = true;
                    // This goes through the IsEnabled setter, so a true setting here replays
                    // stored sticky events while the object is being built.
                    IsEnabled = config.IsCollelctMetrics;
                }
            }

            intervalTime = new Timer { Interval = SpanTime, AutoReset = true };
            intervalTime.Elapsed += (sender, args) =>
            {
                // Runs on a timer thread. With a 30-minute period, one or two ticks land in hour
                // 0; a second tick sends only the statistical events stored after the first one
                // cleared the list.
                if (IsReportMetircs && DateTime.Now.Hour == 0)
                {
                    SendStatisticMetrics();
                }
            };
            intervalTime.Enabled = true;

            Logger.Info($"MetricManager Constructor end");
        }

        ~MetricManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only the timer is released. The disposed flag makes the public Dispose and the
                // finalizer act once between them.
                intervalTime.Dispose();
                disposed = true;
            }
        }

        // Synchronized with ReportMetrics: both rewrite the stored statistical list.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SendStatisticMetrics()
        {
            // Synchronized locks on this instance, so an event appended by ReportMetrics cannot
            // land between the read below and the clearing of StatisticalMetricsData.
            if (IsReportMetircs)
            {
                var rawEvents = JsonConvert.DeserializeObject<List<MetricsEvent>>(configuration.StatisticalMetricsData);
                // When the stored data deserializes to null, nothing is sent and
                // LastReportStatisticalMetricsTime keeps its old value.
                if (rawEvents != null)
                {
                    SendNotificationMetrics(rawEvents);
                    SendConnectionMetrics(rawEvents);
                    SendSMSMetrics(rawEvents);

                    // Only the date part is stored, so the recorded report time is midnight of the
                    // day the flush ran.
                    configuration.LastReportStatisticalMetricsTime = DateTime.Now.Date;
                    configuration.StatisticalMetricsData = string.Empty;
                    configuration.Save();
                }
            }
        }

        private void SendSMSMetrics(List<MetricsEvent> rawEvents)
        {
            // Groups SMS events first by device and then by direction. Example: device A with Send
            // values True, True, False produces one event with SendCount 2 and ReceiveCount 1.
            // Events stored by ReportSMS always carry the DeviceID and Send keys that the indexers
            // read.
            var groupByDevice = rawEvents.Where(e => e.Name == MetricsEventName.SMS).GroupBy(e => e.Parameters["DeviceID"]);
            foreach (var device in groupByDevice)
            {
                var deviceId = device.Key;
                var sendCount = 0;
                var receiveCount = 0;
                var groupBySend = device.GroupBy(e => e.Parameters["Send"]);
                foreach (var send in groupBySend)
                {
                    var isSend = send.First().Parameters["Send"];
                    // Send values were written with bool.ToString, so they compare against "True"
                    // and "False". A group with any other value is counted in neither total.
                    if (isSend == true.ToString())
                    {
                        sendCount = send.Count();
                    }
                    if (isSend == false.ToString())
                    {
                        receiveCount = send.Count();
                    }
                }
                LogEvent(MetricsEventName.SMS, new Dictionary<string, string> { { "DeviceID", deviceId }, { "SendCount", sendCount.ToString() }, { "ReceiveCount", receiveCount.ToString() } });
            }
        }

        private void SendConnectionMetrics(List<MetricsEvent> rawEvents)
        {
            // One Connection event is logged per device and network pair. Example: device X with
            // three Wifi events and one Cellular event produces two events, with Count 3 and Count
            // 1.
            var groupByDevice = rawEvents.Where(e => e.Name == MetricsEventName.Connection).GroupBy(e => e.Parameters["DeviceID"]);
            foreach (var device in groupByDevice)
            {
                var deviceId = device.Key;
                // DeviceType comes from the device's first stored event, so all of that device's
                // logged events carry this one value.
                var deviceType = device.First().Parameters["DeviceType"];
                var groupByNetwork = device.GroupBy(e => e.Parameters["NetworkType"]);
                foreach (var network in groupByNetwork)
                {
                    var networkType = network.Key;
                    LogEvent(MetricsEventName.Connection, new Dictionary<string, string> { { "DeviceID", deviceId }, { "DeviceType", deviceType }, { "Count", network.Count().ToString() }, { "NetworkType", networkType } });
                }
            }
        }

        private void SendNotificationMetrics(List<MetricsEvent> rawEvents)
        {
            var notificatioinEvents = rawEvents.Where(e => e.Name == MetricsEventName.Notification).ToList();
            // Only the type strings "Simple" and "SMS" are counted, and other types are ignored. A
            // single summary event is logged, and only when at least one of the two counts is
            // above zero.
            var simpleCount = notificatioinEvents.Count(e => e.Parameters["Type"] == "Simple");
            var smsCount = notificatioinEvents.Count(e => e.Parameters["Type"] == "SMS");
            if (simpleCount != 0 || smsCount != 0)
            {
                LogEvent(MetricsEventName.Notification, new Dictionary<string, string> { { "SimpleCount", simpleCount.ToString() }, { "SMSCount", smsCount.ToString() } });
            }
        }

        public bool IsAvailable { get; }

        public List<MetricsEvent> StickyEvents
        {
            get
            {
                // Each read deserializes the configuration again and overwrites the cached field.
                // A null result becomes an empty list, so the setter's loop below works safely
                // when there is no data.
                stickyEvents = JsonConvert.DeserializeObject<List<MetricsEvent>>(configuration.StickyMetricsData) ??
                    new List<MetricsEvent>();
                return stickyEvents;
            }
        }

        public bool IsEnabled
        {
            get
            {
                return isEnable;
            }
            set
            {
                // The setter acts only on a change of value, so setting true while it is already
                // true replays nothing.
                if (isEnable != value)
                {
                    isEnable = value;
                    if (isEnable)
                    {
                        // send the sticky data
                        foreach (var metricsEvent in StickyEvents)
                        {
                            // Only InstallApp and UpdateApp entries are sent. Entries with any
                            // other name are discarded when the stored list is cleared below.
                            switch (metricsEvent.Name)
                            {
                                case MetricsEventName.InstallApp:
                                case MetricsEventName.UpdateApp:
                                    {
                                        LogEvent(metricsEvent.Name, metricsEvent.Parameters);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        configuration.StickyMetricsData = string.Empty;
                        configuration.Save();
                    }
                }
            }
        }

        private bool IsReportMetircs
        {
            get
            {
                // Gates every Report method and the timer flush. Both the user setting and a
                // successful assembly load are required.
                return IsEnabled && IsAvailable;
            }
        }

        private void LogEvent(MetricsEventName eventName, Dictionary<string, string> parameters)
        {
            // A null parameters dictionary stops the call here instead of being handed to the
            // reflected method.
            if (string.IsNullOrEmpty(eventName.ToString()) || parameters == null)
                return;

            // The reflected method gets five arguments in this order: the event name string, the
            // dictionary, two nulls and 0. The array must match its signature, or Invoke throws.
            logEvent?.Invoke(evritraQualityStats,
                new object[]
                {
                    eventName.ToString(),
                    parameters,
                    null,
                    null,
                    0,
                });
        }

        private void LogEventWaited(MetricsEventName eventName, Dictionary<string, string> parameters)
        {
            if (string.IsNullOrEmpty(eventName.ToString()) || parameters == null)
                return;

            // Uses the same argument layout as LogEvent, sent to the reflected LogEventWaited
            // method instead.
            logEventWaited?.Invoke(evritraQualityStats,
                new object[]
                {
                    eventName.ToString(),
                    parameters,
                    null,
                    null,
                    0,
                });
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ReportMetrics(MetricsEvent metricsEvent)
        {
            if (metricsEvent != null)
            {
                // Immediate events are forwarded at once. Statistical events are only stored here
                // and are aggregated later by SendStatisticMetrics; any other type is ignored.
                switch (metricsEvent.Type)
                {
                    case MetricsEventType.Immediate:
                        {
                            LogEvent(metricsEvent.Name, metricsEvent.Parameters);
                        }
                        break;
                    case MetricsEventType.Statistical:
                        // Each statistical event rereads the whole stored list, appends one entry
                        // and saves the full configuration. The list therefore grows until
                        // SendStatisticMetrics clears it.
                        var rawEvents = JsonConvert.DeserializeObject<List<MetricsEvent>>(configuration.StatisticalMetricsData) ??
                            new List<MetricsEvent>();
                        rawEvents.Add(metricsEvent);
                        configuration.StatisticalMetricsData = JsonConvert.SerializeObject(rawEvents);
                        configuration.Save();
                        break;
                    default:
                        break;
                }
            }
        }

        public void ReportLaunch()
        {
            Logger.Info($"report launch metrics,IsEnable:{IsEnabled}, Isavailable:{IsAvailable}");
            // Launch, soft-AP, sync, adapter, account and settings reports all go through
            // ReportMetrics as Immediate events, and only while reporting is on.
            if (IsReportMetircs)
            {
                var metricsEvent = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.LaunchApp)
                {
                    Parameters = new Dictionary<string, string>
                       {
                           { "ClrVersion",Environment.Version.ToString() }
                       }
                };
                ReportMetrics(metricsEvent);
                Logger.Info("report launch metrics,finished.");
            }
        }

        public void ReportInstall(string appSource)
        {
            Logger.Info($"report install metrics,IsEnable:{IsEnabled}, Isavailable:{IsAvailable}");
            var evt = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.InstallApp)
            {
                Parameters = new Dictionary<string, string>
                {
                    { "AppSource", appSource },
                }
            };
            // The event is sent now when reporting is on. If only IsAvailable holds, it is added
            // to the sticky list for the IsEnabled setter to replay. If the assembly is not
            // available, the event is dropped.
            if (IsReportMetircs)
            {
                LogEvent(evt.Name, evt.Parameters);
            }
            else if (IsAvailable)
            {
                stickyEvents = JsonConvert.DeserializeObject<List<MetricsEvent>>(configuration.StickyMetricsData) ??
                    new List<MetricsEvent>();
                stickyEvents.Add(evt);
                configuration.StickyMetricsData = JsonConvert.SerializeObject(stickyEvents);
                configuration.Save();
            }
        }

        public void ReportUpdate(string oldVersion, string updateSource, string newVersion)
        {
            // Both versions are joined into one value, for example "1.0 -> 1.1" under the key
            // OldVersion->NewVersion. The send-or-store logic below is the same as in
            // ReportInstall.
            var evt = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.UpdateApp)
            {
                Parameters = new Dictionary<string, string>
                {
                    { "UpdateSource", updateSource },
                    { "OldVersion->NewVersion", $"{oldVersion} -> {newVersion}" },
                }
            };
            if (IsReportMetircs)
            {
                LogEvent(evt.Name, evt.Parameters);
            }
            else if (IsAvailable)
            {
                stickyEvents = JsonConvert.DeserializeObject<List<MetricsEvent>>(configuration.StickyMetricsData) ??
                    new List<MetricsEvent>();
                stickyEvents.Add(evt);
                configuration.StickyMetricsData = JsonConvert.SerializeObject(stickyEvents);
                configuration.Save();
            }
        }

        public void ReportRunTimeSinceLaunch(DateTime startTime)
        {
            if (IsReportMetircs)
            {
                var evt = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.CloseApp);
                // The cast truncates to whole seconds: a run of 90.7 seconds gives "90s".
                string duration = (int)(DateTime.Now - startTime).TotalSeconds + "s";
                evt.Parameters = new Dictionary<string, string>
                {
                    {"Duration", duration }
                };
                // Calls LogEventWaited directly instead of going through ReportMetrics, so this
                // event uses the reflected LogEventWaited method rather than LogEvent.
                LogEventWaited(evt.Name, evt.Parameters);
            }
        }

        public void ReportCreateSoftAp(bool? result)
        {
            Logger.Info($"report createSoftAP metrics,IsEnable:{IsEnabled}, Isavailable:{IsAvailable}");
            if (IsReportMetircs)
            {
                // Status is "True" or "False" from the bool, or "Null" when no result is given.
                var metricsEvent = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.CreateSoftAp);
                var parameters = new Dictionary<string, string>
                {
                    {"Status", result.HasValue? result.ToString():"Null" },
                };
                metricsEvent.Parameters = parameters;
                ReportMetrics(metricsEvent);
                Logger.Info($"report createSoftAP metrics,finished:{result}");
            }
        }

        public void ReportSync(string parameter)
        {
            if (IsReportMetircs)
            {
                var metricsEvent = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.Sync)
                {
                    Parameters = new Dictionary<string, string>
                    {
                        {"Parameter", parameter },
                    }
                };
                ReportMetrics(metricsEvent);
            }
        }

        public void ReportWirelessAdapterInfo(string wirelessName, string brand)
        {
            if (IsReportMetircs)
            {
                var metricsEvent = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.WirelessAdapterInfo)
                {
                    Parameters = new Dictionary<string, string>
                    {
                        {"WirelessName", wirelessName },
                        {"Brand",brand }
                    }
                };
                ReportMetrics(metricsEvent);
            }
        }

        public void ReportEvritraID(EvritraIDAction action, string parameter)
        {
            if (IsReportMetircs)
            {
                var metricsEvent = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.EvritraID)
                {
                    Parameters = new Dictionary<string, string>
                    {
                        {"Action", action.ToString() },
                        {"Time", parameter }
                    }
                };
                ReportMetrics(metricsEvent);
            }
        }

        public void ReportSyncSettings(int kinds, string mode)
        {
            if (IsReportMetircs)
            {
                var metricsEvent = new MetricsEvent(MetricsEventType.Immediate, MetricsEventName.SyncSettings)
                {
                    Parameters = new Dictionary<string, string>
                    {
                        {"Type", kinds.ToString() },
                        {"Mode", mode }
                    }
                };
                ReportMetrics(metricsEvent);
            }
        }

        public void ReportNotification(NotificationType type)
        {
            if (IsReportMetircs)
            {
                // As a Statistical event this is only stored. The nightly flush later counts
                // stored events by their Type value.
                var metricsEvent = new MetricsEvent(MetricsEventType.Statistical, MetricsEventName.Notification)
                {
                    Parameters = new Dictionary<string, string>
                    {
                        {"Type", type.ToString() },
                        {"Count", "1" }
                    }
                };
                ReportMetrics(metricsEvent);
            }
        }

        public void ReportConnection(string deviceID, DeviceType deviceType, NetworkType networkType)
        {
            if (IsReportMetircs)
            {
                // Stored for SendConnectionMetrics, which groups these events by DeviceID and
                // NetworkType and reads DeviceType from each device's first event.
                var metricsEvent = new MetricsEvent(MetricsEventType.Statistical, MetricsEventName.Connection)
                {
                    Parameters = new Dictionary<string, string>
                    {
                        {"DeviceID", deviceID },
                        {"DeviceType", deviceType.ToString() },
                        {"Count", "1" },
                        {"NetworkType", networkType.ToString() }
                    }
                };
                ReportMetrics(metricsEvent);
            }
        }

        public void ReportSMS(string deviceID, bool send)
        {
            if (IsReportMetircs)
            {
                // Stored for SendSMSMetrics. The Send flag is written as "True" or "False", which
                // is what that method compares against.
                var metricsEvent = new MetricsEvent(MetricsEventType.Statistical, MetricsEventName.SMS)
                {
                    Parameters = new Dictionary<string, string>
                    {
                        {"DeviceID", deviceID },
                        {"Send", send.ToString() },
                        {"Count","1" }
                    }
                };
                ReportMetrics(metricsEvent);
            }
        }

        public static ManagementObjectCollection GetNetworkAdapterObjectCollection()
        {
            // Queries WMI in the local root\cimv2 namespace and returns only adapters whose
            // PhysicalAdapter property is TRUE.
            var managementScope = new ManagementScope(@"\\.\ROOT\cimv2");
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter Where PhysicalAdapter = TRUE");
            ManagementObjectCollection objectCollection = null;
            // The searcher is disposed once Get returns, but the collection it produced is
            // returned without being disposed, so enumerating and disposing it is left to the
            // caller.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, query))
            {
                objectCollection = searcher.Get();
            }
            return objectCollection;
        }
    }
}
