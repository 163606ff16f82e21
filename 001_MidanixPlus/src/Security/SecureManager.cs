using CredentialManagement;
using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.QR.v2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Midanix.Plus.Security
{
    /// <summary>
    /// PINs, the pairing QR and the keys and secrets kept in the credential store (targets start
    /// with "midanix", so the cleaner removes them). Seed1 is the hotspot passphrase of this run;
    /// seed2 is new with every QR; the temporary key is SHA-256 of both seeds in ISO-8859-1.
    /// </summary>
    public class SecureManager
    {
        private const string CredentialPrefix = "midanix_";
        private const string KeyPrefix = "midanix_key_";
        private const string SqlitePrefix = "midanix_sqlite_";

        private static readonly Encoding SeedEncoding = Encoding.GetEncoding("ISO-8859-1");

        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        private readonly LocalDevice localDevice;
        private string seed2;

        public SecureManager(LocalDevice localDevice)
        {
            this.localDevice = localDevice;
            HotspotPassphrase = BitConverter.ToString(RandomBytes(8)).Replace("-", string.Empty);
            UpdateQR();
        }

        public string HotspotPassphrase { get; private set; }

        /// <summary>
        /// The QR text, already XORed with 43 by QRInfo.
        /// </summary>
        public string CurrentQR { get; private set; }

        /// <summary>
        /// The random of the current QR, which a phone that scanned it sends back in its connect
        /// message.
        /// </summary>
        public string CurrentMobileRandom { get; private set; }

        public string GeneratePIN()
        {
            return (BitConverter.ToUInt32(RandomBytes(4), 0) % 10000).ToString("D4");
        }

        public void UpdateQR()
        {
            CurrentMobileRandom = BitConverter.ToString(RandomBytes(8)).Replace("-", string.Empty);
            seed2 = SeedEncoding.GetString(RandomBytes(16));
            string ipAddresses = string.Join(",", localDevice.IpEndPointExs.Select(e => e.IpEndPoint.Address.ToString()));
            CurrentQR = new QRInfo(CurrentMobileRandom, localDevice.UserName, localDevice.HotspotName,
                ipAddresses, HotspotPassphrase, seed2).ToString();
        }

        public byte[] GetTempKey()
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(SeedEncoding.GetBytes(HotspotPassphrase + seed2));
            }
        }

        public IEnumerable<byte[]> GetAllKeys()
        {
            using (var credentials = new CredentialSet(KeyPrefix + "*"))
            {
                return credentials.Load().Select(c => Convert.FromBase64String(c.Password)).ToList();
            }
        }

        public void MakeKeyPermanent(string id, byte[] key)
        {
            SaveCredential(KeyPrefix, id, Convert.ToBase64String(key));
        }

        public void DeleteKey(string id)
        {
            DeleteCredential(KeyPrefix, id);
        }

        public void SaveCredential(string name, string value)
        {
            SaveCredential(CredentialPrefix, name, value);
        }

        public string LoadCredential(string name)
        {
            return LoadCredential(CredentialPrefix, name);
        }

        public void DeleteCredential(string name)
        {
            DeleteCredential(CredentialPrefix, name);
        }

        /// <summary>
        /// The passphrase of the database named by key: made at random on first use and kept in
        /// the credential store.
        /// </summary>
        public string GetSqlitePassPhrase(string key)
        {
            string passPhrase = LoadCredential(SqlitePrefix, key);
            if (passPhrase == null)
            {
                passPhrase = Convert.ToBase64String(RandomBytes(32));
                SaveCredential(SqlitePrefix, key, passPhrase);
            }
            return passPhrase;
        }

        private byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            random.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Kept on this computer, so keys and passphrases outlive the log-on session.
        /// </summary>
        private static void SaveCredential(string prefix, string name, string value)
        {
            new Credential(name, value, prefix + name) { PersistanceType = PersistanceType.LocalComputer }.Save();
        }

        private static string LoadCredential(string prefix, string name)
        {
            var credential = new Credential(null, null, prefix + name);
            return credential.Load() ? credential.Password : null;
        }

        private static void DeleteCredential(string prefix, string name)
        {
            new Credential(null, null, prefix + name).Delete();
        }
    }
}
