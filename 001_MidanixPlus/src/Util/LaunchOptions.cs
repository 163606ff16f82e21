/*
 * Command-line switches read by the CommandLine library. --report takes a comma-separated list, so
 * --report a,b gives two entries, and the other options are on/off flags.
 */
using System.Collections.Generic;
using CommandLine;

namespace Midanix.Plus.Util
{
    public class LaunchOptions
    {
        [Option("report", Separator = ',')]
        public IEnumerable<string> ReportAction { get; set; }

        [Option("noupdate")]
        public bool NoUpdate { get; set; }

        [Option("nohotspot", HelpText = "Do not launch hotspot")]
        public bool NoHotspot { get; set; }

        [Option("silent")]
        public bool IsSilent { get; set; }
    }
}
