/*
 * Finds where to fetch update data, downloads the installer into a local folder, and starts it
 * elevated with a silent switch. The subscription URL comes from application settings unless the
 * registry key under the local machine hive holds an override value. DownloadInstaller always
 * removes any earlier installer before fetching, so a failed download leaves no file behind.
 * Install expects DownloadInstaller to have already written the file to InstallerLocalPath.
 */
using System;
using System.Diagnostics;

using System.Net;
using System.IO;
using System.Xml.Serialization;

using Midanix.Plus.Util;
using Midanix.Plus.Resources.Strings;
using Microsoft.Win32;
using Midanix.Plus.Update.xml;

namespace Midanix.Plus.Update
{
    using Midanix.Plus.Util;

    public class UpdateManager : UpdateManagerBase
    {
        public override string SubscriptionUrl
        {
            get
            {
                string subscriptionUrl = Properties.Settings.Default.SubscriptionUrl;

                using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\Midanix+"))
                {
                    // When the key is absent, the null-conditional skips GetValue and the settings
                    // value is kept.
                    if (subkey?.GetValue("SubscriptionUrlOverride") != null)
                    {
                        subscriptionUrl = subkey.GetValue("SubscriptionUrlOverride").ToString();
                    }
                }

                return subscriptionUrl;
            }
        }

        public override void DownloadInstaller()
        {
            if (!Directory.Exists(UpdateLocalFolder))
            {
                Directory.CreateDirectory(UpdateLocalFolder);
            }

            FileHelper.SafeDelete(InstallerLocalPath);

            try
            {
                // Appending the current UTC tick count, for example "?t=638000000000000000", makes
                // every request URL distinct.
                string url = string.Format("{0}?t={1}", InstallerUrl, DateTime.UtcNow.Ticks);
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, InstallerLocalPath);
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    // Only a protocol error carrying an HTTP response whose status IsClientError
                    // accepts removes the local subscription file; timeouts and other failures
                    // keep it.
                    if (response != null && response.StatusCode.IsClientError())
                    {
                        FileHelper.SafeDelete(SubscriptionLocalPath);
                    }
                }

                // DownloadFile may have created a partial file before failing, so it is removed
                // here.
                if (File.Exists(InstallerLocalPath))
                {
                    FileHelper.SafeDelete(InstallerLocalPath);
                }
            }
        }

        public void Install()
        {
            // No file check is made here, so calling this before a successful download targets a
            // missing path.
            new Process().StartAsAdministrator(InstallerLocalPath, "/silent");
        }
    }
}
