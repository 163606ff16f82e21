using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Serialization;

using Midanix.Plus.Update.xml;

namespace Midanix.Plus.Update
{
    /// <summary>
    /// Checks the subscription for a newer version; subclasses download and install it.
    /// </summary>
    public abstract class UpdateManagerBase
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public abstract string SubscriptionUrl { get; }

        public string UpdateLocalFolder { get; set; } = Path.Combine(Path.GetTempPath(), "Midanix+", "Update");

        public string SubscriptionLocalPath => Path.Combine(UpdateLocalFolder, "Subscription.xml");

        public string InstallerLocalPath => Path.Combine(UpdateLocalFolder, "Midanix+Setup.exe");

        public PublishTarget PublishTarget { get; private set; }

        public string InstallerUrl => PublishTarget?.WebPackage?.Address;

        /// <summary>
        /// Downloads the subscription to <see cref="SubscriptionLocalPath"/> and reads its
        /// PublishTarget. True when its version is newer than the running one and its LocalFilter
        /// takes the running version; false on any failure.
        /// </summary>
        public bool CheckUpdate()
        {
            try
            {
                Directory.CreateDirectory(UpdateLocalFolder);
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(SubscriptionUrl, SubscriptionLocalPath);
                }

                using (FileStream stream = File.OpenRead(SubscriptionLocalPath))
                {
                    PublishTarget = (PublishTarget)new XmlSerializer(typeof(PublishTarget)).Deserialize(stream);
                }

                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                return new Version(PublishTarget.WebPackage.Version) > current
                    && (PublishTarget.LocalFilter?.IsMatched(current) ?? true);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Update check failed");
                return false;
            }
        }

        public abstract void DownloadInstaller();
    }
}
