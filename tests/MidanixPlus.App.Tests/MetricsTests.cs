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
    /// QualityStats.log, here in a temporary folder (QUALITYSTATS_FOLDER).
    /// </summary>
    public class MetricsTests : IDisposable
    {
        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly bool consent = Settings.Default.IsCollelctMetrics;

        public MetricsTests()
        {
            // FrameworkHelper reads the .NET 4.5.2 release from the (temporary) Mono registry.
            using (var key = Registry.LocalMachine.CreateSubKey(NdpKey))
                key.SetValue("Release", 461808);
            Settings.Default.FirstRun = false;
            Settings.Default.StickyMetricsData = "";
            Environment.SetEnvironmentVariable("QUALITYSTATS_FOLDER", folder);
        }

        public void Dispose()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(NdpKey))
                key.DeleteValue("Release");
            Settings.Default.IsCollelctMetrics = consent;
            Settings.Default.StickyMetricsData = "";
            Environment.SetEnvironmentVariable("QUALITYSTATS_FOLDER", null);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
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

            string log = Path.Combine(folder, "QualityStats.log");
            string written = File.Exists(log) ? File.ReadAllText(log) : "";
            var events = written.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t')[5]);
            Assert.Equal(expected, string.Join(",", events));
        }
    }
}
