using System;
using System.IO;

namespace Midanix.Plus.Util
{
    public static class FileHelper
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Deletes the file if it is there; a failure is logged, not thrown.
        /// </summary>
        public static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Warn(ex, "SafeDelete {0} failed", path);
            }
        }
    }
}
