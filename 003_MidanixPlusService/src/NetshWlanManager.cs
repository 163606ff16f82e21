/*
 * Starts or stops the hosted network by running netsh with fixed arguments, waiting for it to
 * finish, and returning its exit code.
 */
using System.Diagnostics;

namespace Midanix.Plus.Service
{
    public class NetshWlanManager
    {
        /// <summary>
        /// Start the hotspot and return the exit code
        /// </summary>
        /// <returns></returns>
        public static int Start()
        {
            return _RunCommand(_StartHotspotCommand);
        }

        /// <summary>
        /// Stop the hotspot and return the exit code
        /// </summary>
        public static int Stop()
        {
            return _RunCommand(_StopHotspotCommand);
        }

        private static int _RunCommand(string commands)
        {
            // Stays -1 when netsh cannot be started or any step throws, because the catch swallows
            // the exception, so callers see -1 instead of an exception.
            var exitCode = -1;
            try
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = "netsh",
                        UseShellExecute = true,
                        Arguments = commands,
                    },
                };
                process.Start();
                // Blocks the caller until netsh exits, so ExitCode can be read on the next line.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            catch
            {
                // ignored
            }

            return exitCode;
        }

        private static string _StartHotspotCommand
        {
            get { return "wlan start hostednetwork"; }
        }

        private static string _StopHotspotCommand
        {
            get { return "wlan stop hostednetwork"; }
        }
    }
}
