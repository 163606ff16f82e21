// Stand-in for the WinRT Windows.Devices.WiFiDirect advertisement publisher (a Wi-Fi Direct group owner
// with legacy settings). No radio here: Start/Stop change the status and raise StatusChanged on another thread.
using System;
using System.Threading;
using Windows.Foundation;
using Windows.Security.Credentials;

namespace Windows.Devices.WiFiDirect
{
    public enum WiFiDirectAdvertisementPublisherStatus
    {
        Created,
        Started,
        Stopped,
        Aborted,
    }

    public enum WiFiDirectError
    {
        Success,
    }

    /// <summary>
    /// Publishes the advertisement; the status changes are reported from a worker thread.
    /// </summary>
    public sealed class WiFiDirectAdvertisementPublisher
    {
        public WiFiDirectAdvertisementPublisher()
        {
            Advertisement = new WiFiDirectAdvertisement();
            Status = WiFiDirectAdvertisementPublisherStatus.Created;
        }

        public WiFiDirectAdvertisement Advertisement { get; }

        public WiFiDirectAdvertisementPublisherStatus Status { get; private set; }

        public event TypedEventHandler<WiFiDirectAdvertisementPublisher, WiFiDirectAdvertisementPublisherStatusChangedEventArgs> StatusChanged;

        public void Start()
        {
            Change(WiFiDirectAdvertisementPublisherStatus.Started);
        }

        public void Stop()
        {
            Change(WiFiDirectAdvertisementPublisherStatus.Stopped);
        }

        private void Change(WiFiDirectAdvertisementPublisherStatus status)
        {
            Status = status;
            var args = new WiFiDirectAdvertisementPublisherStatusChangedEventArgs(status, WiFiDirectError.Success);
            // The event comes from another thread; the call returns once it has been delivered.
            var thread = new Thread(() => StatusChanged?.Invoke(this, args)) { IsBackground = true };
            thread.Start();
            thread.Join();
        }
    }

    public sealed class WiFiDirectAdvertisementPublisherStatusChangedEventArgs
    {
        internal WiFiDirectAdvertisementPublisherStatusChangedEventArgs(WiFiDirectAdvertisementPublisherStatus status, WiFiDirectError error)
        {
            Status = status;
            Error = error;
        }

        public WiFiDirectAdvertisementPublisherStatus Status { get; }

        public WiFiDirectError Error { get; }
    }

    public sealed class WiFiDirectAdvertisement
    {
        public bool IsAutonomousGroupOwnerEnabled { get; set; }

        public WiFiDirectLegacySettings LegacySettings { get; } = new WiFiDirectLegacySettings();
    }

    /// <summary>
    /// SSID and passphrase for clients without Wi-Fi Direct; generated until set, as on Windows.
    /// </summary>
    public sealed class WiFiDirectLegacySettings
    {
        private static readonly Random Random = new Random();

        public bool IsEnabled { get; set; }

        public string Ssid { get; set; } = "DIRECT-" + RandomText(2);

        public PasswordCredential Passphrase { get; set; } = new PasswordCredential { Password = RandomText(12) };

        private static string RandomText(int length)
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
            var text = new char[length];
            lock (Random)
            {
                for (int i = 0; i < length; i++)
                {
                    text[i] = chars[Random.Next(chars.Length)];
                }
            }
            return new string(text);
        }
    }
}

namespace Windows.Security.Credentials
{
    /// <summary>
    /// Stand-in for the WinRT PasswordCredential: only the password is used.
    /// </summary>
    public sealed class PasswordCredential
    {
        public string Password { get; set; }
    }
}

namespace Windows.Foundation
{
    /// <summary>
    /// Stand-in for the WinRT typed event handler.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
