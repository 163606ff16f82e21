/*
 * Checks that the CommandLine parser fills LaunchOptions from a sample command line. If parsing
 * fails, options stays null and the asserts throw instead of failing cleanly.
 */
using CommandLine;
using Midanix.Plus.Util;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    /// <summary>
    /// The command line as App's startup parses it into its Options.
    /// </summary>
    public class LaunchOptionsTests
    {
        [Fact]
        public void SwitchesAndReportListAreRead()
        {
            LaunchOptions options = null;
            // "a,b" is expected to come back as two list items, so the option splits on commas.
            Parser.Default.ParseArguments<LaunchOptions>(new[] { "--silent", "--noupdate", "--report", "a,b" })
                .WithParsed(o => options = o);

            Assert.True(options.IsSilent);
            Assert.True(options.NoUpdate);
            // No hotspot switch is given, so this flag keeps its default.
            Assert.False(options.NoHotspot);
            Assert.Equal(new[] { "a", "b" }, options.ReportAction);
        }
    }
}
