using System.Diagnostics;

namespace Midanix.Plus.Util
{
    public static class ProcessExtension
    {
        /// <summary>
        /// Starts the file through the shell with the "runas" verb, so Windows asks for elevation.
        /// </summary>
        public static bool StartAsAdministrator(this Process process, string fileName, string arguments)
        {
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.Verb = "runas";
            process.StartInfo.UseShellExecute = true;
            return process.Start();
        }
    }
}
