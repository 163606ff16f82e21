/*
 * Runs an HttpListener on a free loopback port that serves a subscription XML and an installer,
 * and points SubscriptionUrl at it. Publish sets the XML that is served. Each test then calls
 * CheckUpdate, and DownloadInstaller when an update is found, and inspects the files the manager
 * writes to its own temporary folder.
 */
using Midanix.Plus.Properties;
using Midanix.Plus.Update;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    /// <summary>
    /// The subscription and the installer come from an HttpListener on 127.0.0.1.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// These bytes are served for /setup.exe and compared with the downloaded file.
        /// </summary>
        private static readonly byte[] Installer = { 77, 90, 1, 2, 3 };
        private readonly HttpListener server = new HttpListener();
        private readonly string prefix;
        /// <summary>
        /// The original setting is kept so that Dispose can restore it.
        /// </summary>
        private readonly string subscriptionUrl = Settings.Default.SubscriptionUrl;
        /// <summary>
        /// Each test instance downloads into a fresh random folder, which Dispose deletes.
        /// </summary>
        private readonly UpdateManager manager = new UpdateManager
        {
            UpdateLocalFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())
        };
        /// <summary>
        /// Every path other than /setup.exe is answered with this text, so Publish must run before
        /// the first request.
        /// </summary>
        private string subscription;

        public UpdateTests()
        {
            // Port 0 lets the system pick a free port. The listener is released so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            server.Prefixes.Add(prefix);
            server.Start();
            // Requests are served on a background task. GetContext throws once the server is
            // closed, and that ends the loop.
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    try { context = server.GetContext(); } catch (Exception) { return; }
                    byte[] body = context.Request.Url.AbsolutePath == "/setup.exe" ? Installer : Encoding.UTF8.GetBytes(subscription);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            Settings.Default.SubscriptionUrl = prefix + "subscription.xml";
        }

        public void Dispose()
        {
            server.Close();
            Settings.Default.SubscriptionUrl = subscriptionUrl;
            if (Directory.Exists(manager.UpdateLocalFolder))
                Directory.Delete(manager.UpdateLocalFolder, true);
        }

        private void Publish(string version, string maximum)
        {
            // Version is the package being offered. maximum is the top of the app-version range
            // that the local filter accepts.
            subscription = $"<PublishTarget><WebPackage><Version>{version}</Version><Address>{prefix}setup.exe</Address></WebPackage>"
                + $"<LocalFilter><AppVersionScopes><VersionScope minimum=\"0.0\" maximum=\"{maximum}\" /></AppVersionScopes></LocalFilter></PublishTarget>";
        }

        [Fact]
        public void NewerVersionIsFoundAndItsInstallerDownloaded()
        {
            Publish("99.0.0.0", "99.0");

            Assert.True(manager.CheckUpdate());
            manager.DownloadInstaller();

            Assert.Equal(prefix + "setup.exe", manager.InstallerUrl);
            Assert.Equal(Installer, File.ReadAllBytes(manager.InstallerLocalPath));
        }

        [Theory]
        [InlineData("0.0.0.1", "99.0")]
        [InlineData("99.0.0.0", "0.0.0.1")]
        public void OlderVersionOrOneOutsideTheFilterIsSkipped(string version, string maximum)
        {
            Publish(version, maximum);

            Assert.False(manager.CheckUpdate());
            // Even when no update is reported, the subscription is expected to be saved locally.
            Assert.True(File.Exists(manager.SubscriptionLocalPath));
        }
    }
}
