/*
 * Implements the hotspot contract served over WCF by wrapping a HostedNetworkManager created once
 * in the constructor. Before creating it, the constructor moves the working directory to the
 * executable's folder and, if devcon.exe exists there, runs it with "rescan" and waits for it.
 * Setters count input length in bytes of the system default encoding and throw on values out of
 * range. Start, stop and address changes first require the manager to report that the hosted
 * network is allowed. Getters return null, or Undefined for the status, when there is no manager.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.Text;
using NLog;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using Midanix.Plus.Foundation;
using Midanix.Plus.Foundation.HostedNetwork;
using Midanix.Plus.Foundation.Native;
using Midanix.Plus.Softap;

namespace Midanix.Plus.Service
{
    /// <summary>
    /// Single instance mode is what allows CoreService to pass a ready-made object to ServiceHost,
    /// and every client call reaches this one object and its one manager.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class HostedNetworkService : IHostedNetworkService, IDisposable
    {
        private readonly HostedNetworkManagerBase hostedNetworkManager;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public HostedNetworkService()
        {
            // Set current directory to app dir
            string curDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // GetDirectoryName gives null for a root path, and in that case the working directory
            // is left unchanged; setting it lets the relative name devcon.exe below resolve to the
            // executable's folder.
            if (curDir != null)
            {
                Environment.CurrentDirectory = curDir;
            }
            if (File.Exists("devcon.exe"))
            {
                // Avoid the unable to start hotspot when change to another network
                Process.Start("devcon.exe", "rescan")?.WaitForExit();
            }
            hostedNetworkManager = new HostedNetworkManager();
        }

        #region IDisposable

        public void Dispose()
        {
            // Releases the manager; CoreService calls this only from shutdown.
            hostedNetworkManager?.Dispose();
        }

        #endregion

        #region IHostedNetworkService

        /// <summary>
        /// Return the SSID
        /// </summary>
        /// <returns></returns>
        public string GetHostedNetworkName()
        {
            return hostedNetworkManager?.GetHostedNetworkName();
        }

        /// <summary>
        /// Set the SSID
        /// </summary>
        /// <param name="name"></param>
        public void SetHostedNetworkName(string name)
        {
            if (hostedNetworkManager == null)
            {
                return;
            }

            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Length is counted in bytes, not characters: with a single-byte default encoding
            // "Cafe" is 4 bytes, while a character encoded as two bytes counts twice; 1 to 32
            // bytes pass.
            var byteLength = Encoding.Default.GetBytes(name).Length;
            if (byteLength == 0 || byteLength > 32)
            {
                throw new ArgumentOutOfRangeException(nameof(name));
            }

            hostedNetworkManager.SetHostedNetworkName(name);
        }

        /// <summary>
        /// Return the Passphrase
        /// </summary>
        /// <returns></returns>
        public string GetHostedNetworkKey()
        {
            return hostedNetworkManager?.GetHostedNetworkKey();
        }

        /// <summary>
        /// Set the Passphrase
        /// </summary>
        /// <param name="key"></param>
        public void SetHostedNetworkKey(string key)
        {
            if (hostedNetworkManager == null)
            {
                return;
            }

            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            // The allowed range is 8 to 63 bytes, counted the same way as above, so a 7-character
            // ASCII key throws and an 8-character one passes.
            var keyByteLength = Encoding.Default.GetBytes(key).Length;
            if (keyByteLength < 8 || keyByteLength > 63)
            {
                throw new ArgumentOutOfRangeException(nameof(key));
            }

            hostedNetworkManager.SetHostedNetworkKey(key);
        }

        /// <summary>
        /// Return the autentication algorithm
        /// </summary>
        /// <returns></returns>
        public string GetHostedNetworkAuthAlgorithm()
        {
            return hostedNetworkManager?.GetHostedNetworkAuthAlgorithm();
        }

        /// <summary>
        /// Check whether the H.N. is on
        /// </summary>
        /// <returns></returns>
        public NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            if (hostedNetworkManager == null)
            {
                // Undefined makes CoreService's save step treat the hotspot as inactive and clear
                // the resume flag.
                return NativeMethods.WlanHostedNetworkState.Undefined;
            }

            return hostedNetworkManager.GetHostedNetworkStatus();
        }

        /// <summary>
        /// Start the hotspot
        /// </summary>
        /// <returns></returns>
        public bool StartHostedNetwork()
        {
            // Returns false without trying when the manager says the hosted network is not
            // allowed, and that false also makes CoreService keep its resume flag.
            if (hostedNetworkManager == null || !hostedNetworkManager.IsHostedNetworkAllowed)
            {
                return false;
            }

            return hostedNetworkManager.StartHostedNetwork();
        }

        /// <summary>
        /// Stop the hotspot
        /// </summary>
        /// <returns></returns>
        public bool StopHostedNetwork()
        {
            if (hostedNetworkManager == null || !hostedNetworkManager.IsHostedNetworkAllowed)
            {
                return false;
            }

            return hostedNetworkManager.StopHostedNetwork();
        }

        /// <summary>
        /// Change the address and mask of hotspot
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="mask"></param>
        public void SetIPAddress(IPAddress ipAddress, IPAddress mask)
        {
            if (hostedNetworkManager == null)
            {
                return;
            }
            if (hostedNetworkManager.IsHostedNetworkAllowed)
            {
                // When hosting is not allowed the call is dropped silently, unlike Start and Stop,
                // which report false.
                hostedNetworkManager.SetIPAddress(ipAddress, mask);
            }
        }

        #endregion
    }
}
