// Stand-in for the CredentialManagement NuGet library (Windows Credential Manager wrapper): keeps each
// credential in a file under the folder named by MIDANIX_CREDENTIAL_STORE (the escaped target + ".cred",
// holding the user name, a newline and the password).
using System;
using System.IO;

namespace CredentialManagement
{
    /// <summary>
    /// A generic credential kept by target name.
    /// </summary>
    public class Credential : IDisposable
    {
        public Credential()
        {
        }

        public Credential(string username, string password, string target)
        {
            Username = username;
            Password = password;
            Target = target;
        }

        public string Target { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// How long Windows keeps the credential; the files here always outlive the session.
        /// </summary>
        public PersistanceType PersistanceType { get; set; }

        /// <summary>
        /// The folder credentials are kept in: MIDANIX_CREDENTIAL_STORE, else one under LocalApplicationData.
        /// </summary>
        internal static string StoreFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("MIDANIX_CREDENTIAL_STORE");
                return String.IsNullOrEmpty(folder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CredentialStore")
                    : folder;
            }
        }

        internal static string FileOf(string target)
        {
            return Path.Combine(StoreFolder, Uri.EscapeDataString(target) + ".cred");
        }

        public bool Save()
        {
            if (String.IsNullOrEmpty(Target))
            {
                return false;
            }
            Directory.CreateDirectory(StoreFolder);
            File.WriteAllText(FileOf(Target), Username + "\n" + Password);
            return true;
        }

        public bool Load()
        {
            if (!Exists())
            {
                return false;
            }
            string text = File.ReadAllText(FileOf(Target));
            int newLine = text.IndexOf('\n');
            Username = newLine < 0 ? text : text.Substring(0, newLine);
            Password = newLine < 0 ? String.Empty : text.Substring(newLine + 1);
            return true;
        }

        public bool Delete()
        {
            if (!Exists())
            {
                return false;
            }
            File.Delete(FileOf(Target));
            return true;
        }

        private bool Exists()
        {
            return !String.IsNullOrEmpty(Target) && File.Exists(FileOf(Target));
        }

        public void Dispose()
        {
            Password = null;
        }
    }

    public enum PersistanceType
    {
        LocalComputer
    }
}
