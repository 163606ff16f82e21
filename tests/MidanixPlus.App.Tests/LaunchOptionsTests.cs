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
            Parser.Default.ParseArguments<LaunchOptions>(new[] { "--silent", "--noupdate", "--report", "a,b" })
                .WithParsed(o => options = o);

            Assert.True(options.IsSilent);
            Assert.True(options.NoUpdate);
            Assert.False(options.NoHotspot);
            Assert.Equal(new[] { "a", "b" }, options.ReportAction);
        }

        /// <summary>
        /// An unknown switch gives no options, so App keeps its defaults (all off).
        /// </summary>
        [Fact]
        public void UnknownSwitchIsNotParsed()
        {
            Assert.Equal(ParserResultType.NotParsed, Parser.Default.ParseArguments<LaunchOptions>(new[] { "--bogus" }).Tag);
        }
    }
}
