/*
 * Runs netsh wlan hosted-network commands: each public method formats one command and passes it to
 * RunCommand, which runs netsh hidden, waits, and returns its exit code.
 */
namespace Midanix.Plus.Models.Network
{
    public class NetshWlanManager
    {
        private const string SetHotspotNameCommand = @"wlan set hostednetwork mode=allow ssid=""{0}""";
        private const string SetHotspotKeyCommand = @"wlan set hostednetwork mode=allow key=""{0}""";
        private const string StartHotspotCommand = @"wlan start hostednetwork";
        private const string StopHotspotCommand = @"wlan stop hostednetwork";

        public static int Start()
        {
            return RunCommand(StartHotspotCommand);
        }

        public static int SetHotspotName(string name)
        {
            // A double quote would end the quoted value early and let the rest spill into the
            // netsh arguments, so such values are refused before netsh runs.
            if (ContainsQuote(name))
            {
                return -1;
            }

            return RunCommand(string.Format(SetHotspotNameCommand, name));
        }

        public static int SetHotspotKey(string key)
        {
            if (ContainsQuote(key))
            {
                return -1;
            }

            return RunCommand(string.Format(SetHotspotKeyCommand, key));
        }

        public static int Stop()
        {
            return RunCommand(StopHotspotCommand);
        }

        #region Private Methods

        private static bool ContainsQuote(string value)
        {
            // Null passes this check, and string.Format then inserts an empty string.
            return value != null && value.IndexOf('"') >= 0;
        }

        private static int RunCommand(string commands)
        {
            // Stays -1 unless netsh runs to completion, so callers get the same -1 for a rejected
            // quote and a thrown exception.
            var exitCode = -1;
            try
            {
                using (var process = new System.Diagnostics.Process
                {
                    StartInfo =
                    {
                        FileName = "netsh",
                        UseShellExecute = true,
                        Arguments = commands,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    }
                })
                {
                    process.Start();
                    // Blocks the calling thread until netsh exits, since ExitCode can only be read
                    // once the process has ended.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                // We discard the exception
            }

            return exitCode;
        }

        #endregion
    }
}
