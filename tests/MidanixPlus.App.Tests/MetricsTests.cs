using Microsoft.Win32;
using Midanix.Plus.Models.Metrics;
using Midanix.Plus.Models.Setting;
using Midanix.Plus.Properties;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    /// <summary>
    /// MetricManager loads the QualityStats stand-in from beside the app; it appends each event to
    /// QualityStats.log in the install folder, which under Mono is fixed below CommonApplicationData
    /// (/usr/share). The test puts back that folder and log as it found them.
    /// </summary>
    public class MetricsTests : IDisposable
    {
        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\Midanix+\\");
        private static readonly string Log = Path.Combine(Folder, "QualityStats.log");
        private readonly bool folderExisted = Directory.Exists(Folder);
        private readonly string logBefore = File.Exists(Log) ? File.ReadAllText(Log) : "";
        private readonly bool consent = Settings.Default.IsCollelctMetrics;

        public MetricsTests()
        {
            // FrameworkHelper reads the .NET 4.5.2 release from the (temporary) Mono registry.
            using (var key = Registry.LocalMachine.CreateSubKey(NdpKey))
                key.SetValue("Release", 461808);
            Settings.Default.FirstRun = false;
            Settings.Default.StickyMetricsData = "";
        }

        public void Dispose()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(NdpKey))
                key.DeleteValue("Release");
            Settings.Default.IsCollelctMetrics = consent;
            Settings.Default.StickyMetricsData = "";
            if (!folderExisted && Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            else if (File.Exists(Log))
                File.WriteAllText(Log, logBefore);
        }

        /// <summary>
        /// Without consent the install event is kept and sent once consent is given; the launch
        /// event is not kept.
        /// </summary>
        [Theory]
        [InlineData(true, true, "LaunchApp,InstallApp")]
        [InlineData(false, false, "")]
        [InlineData(false, true, "InstallApp")]
        public void EventsAreWrittenOnlyWithConsent(bool consentAtStart, bool consentLater, string expected)
        {
            Settings.Default.IsCollelctMetrics = consentAtStart;
            using (var manager = new MetricManager(new Configuration()))
            {
                manager.ReportLaunch();
                manager.ReportInstall("test");
                manager.IsEnabled = consentLater;
            }

            string written = File.Exists(Log) ? File.ReadAllText(Log).Substring(logBefore.Length) : "";
            var events = written.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t')[5]);
            Assert.Equal(expected, string.Join(",", events));
        }
    }
}
