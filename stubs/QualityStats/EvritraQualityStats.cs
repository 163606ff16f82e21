// Stand-in for the maker's metrics client Evritra.QualityStats, which MetricManager loads by reflection:
// instead of sending, it writes each event as one line to QualityStats.log in the install folder
// (or in the folder that QUALITYSTATS_FOLDER names, so a run can keep it in a temporary folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evritra.QualityStats
{
    /// <summary>
    /// Appends events of one app, version and channel to a log file.
    /// </summary>
    public class EvritraQualityStats
    {
        private readonly object sync = new object();
        private readonly string appName;
        private readonly string version;
        private readonly string appId;
        private readonly string channel;
        private readonly string logPath;
        private bool enabled;

        public EvritraQualityStats(string appName, string version, string installFolder, string appId, string channel, bool debug)
        {
            this.appName = appName;
            this.version = version;
            this.appId = appId;
            this.channel = channel;
            logPath = Path.Combine(Environment.GetEnvironmentVariable("QUALITYSTATS_FOLDER") ?? installFolder, "QualityStats.log");
        }

        /// <summary>
        /// Creates the install folder; events are written only after Initialize(true).
        /// </summary>
        public void Initialize(bool enabled)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            this.enabled = enabled;
        }

        public void LogEvent(string eventName, Dictionary<string, string> parameters, Dictionary<string, double> metrics, string label, int value)
        {
            Write(eventName, parameters, metrics, label, value);
        }

        public void LogEventWaited(string eventName, Dictionary<string, string> parameters, Dictionary<string, double> metrics, string label, int value)
        {
            Write(eventName, parameters, metrics, label, value);
        }

        private void Write(string eventName, Dictionary<string, string> parameters, Dictionary<string, double> metrics, string label, int value)
        {
            if (!enabled)
                return;
            string line = string.Join("\t", DateTime.UtcNow.ToString("o"), appName, appId, version, channel, eventName,
                Join(parameters), metrics == null ? "" : Join(metrics.ToDictionary(m => m.Key, m => m.Value.ToString("R"))),
                label ?? "", value.ToString());
            lock (sync)
            {
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
        }

        private static string Join(Dictionary<string, string> values)
        {
            return values == null ? "" : string.Join("&", values.Select(p =>
                Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
        }
    }
}
