/*
 * Runs the cleaner executable as a separate mono process inside a fresh temporary tree and checks
 * which folders and stored credentials survive. Each test builds its folders with Dir, then
 * RunCleaner starts the process with the tree as its working directory and points ALLUSERSPROFILE
 * and the credential store variable into the tree, so the run only sees paths under it. With a
 * folder argument, only that folder is expected to go; with none, profile, temp, shared-data and
 * token entries are expected to go while unrelated ones stay. Dispose clears the variable this
 * process set and deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using CredentialManagement;
using Xunit;

namespace Midanix.Plus.Tests
{
    /// <summary>
    /// Runs the cleaner under mono on a temporary tree. The cleaner's "C:\Users" is relative on Linux, so
    /// the tree holds a folder of that very name, and its "AppData\Local\..." parts are single folder names.
    /// </summary>
    public class RuntimeFilesCleanerTests : IDisposable
    {
        /// <summary>
        /// The "N" format writes the GUID without dashes, giving each test instance its own folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "cleaner-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MIDANIX_CREDENTIAL_STORE", null);
            // The recursive delete also removes whatever the cleaner left behind.
            Directory.Delete(root, true);
        }

        private string Dir(params string[] parts)
        {
            // CreateDirectory makes any missing parents and returns an existing folder unchanged,
            // so calls can share ancestors; FullName gives the absolute path.
            return Directory.CreateDirectory(Path.Combine(root, Path.Combine(parts))).FullName;
        }

        private void RunCleaner(params string[] args)
        {
            // CodeBase is a file URI; LocalPath turns it into a plain path, and the executable is
            // looked for beside the test assembly. Only the executable path is quoted here, and
            // the arguments are joined with spaces as given, so callers quote paths themselves.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(new Uri(typeof(RuntimeFilesCleanerTests).Assembly.CodeBase).LocalPath), "Midanix+.RuntimeFilesCleaner.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                WorkingDirectory = root,
            };
            // These variables go to the child process only; the test that saves credentials sets
            // the store variable in this process as well.
            info.EnvironmentVariables["ALLUSERSPROFILE"] = Path.Combine(root, "ProgramData");
            info.EnvironmentVariables["MIDANIX_CREDENTIAL_STORE"] = Path.Combine(root, "credentials");
            using (var process = Process.Start(info))
            {
                // A hung cleaner is killed after 60 seconds so the test cannot block, and the exit
                // code check then decides the result.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void FolderArgumentRemovesThatFolderOnly()
        {
            string target = Dir("runtime", "a", "b");
            File.WriteAllText(Path.Combine(target, "f.txt"), "x");
            string sibling = Dir("other");

            // The path is quoted here because RunCleaner passes arguments through unquoted.
            RunCleaner("\"" + Path.Combine(root, "runtime") + "\"");

            Assert.False(Directory.Exists(Path.Combine(root, "runtime")));
            Assert.True(Directory.Exists(sibling));
        }

        [Fact]
        public void NoArgumentCleansProfilesMetricsAndTokens()
        {
            // On Linux this is a relative name, so combining it with root makes one folder
            // literally called "C:\Users" inside the tree.
            string users = @"C:\Users";
            File.WriteAllText(Path.Combine(Dir(users, "alice", @"AppData\Local\Evritra", "Midanix+", "cache"), "f.txt"), "x");
            string otherApp = Dir(users, "alice", @"AppData\Local\Evritra", "Other");
            // This profile holds only an empty subfolder, yet the assertions below expect its
            // whole parent folder gone.
            Dir(users, "bob", @"AppData\Local\Evritra", "Midanix");
            Dir(users, "alice", @"AppData\Local\Temp", "Midanix1", "thumbs");
            Dir(users, "alice", "C2+PCFiles");
            Dir(users, "alice", @"C2PhoneFiles\Midanix");
            Dir(users, "alice", "C2PhoneFiles");
            // This folder holds a file like the cache folder, but it is expected to survive.
            File.WriteAllText(Path.Combine(Dir(users, "alice", @"Music\Midanix+"), "song.mp3"), "x");
            Dir("ProgramData", @"Evritra\Midanix+", "metrics");
            Dir("ProgramData", "Evritra");
            // Set in this process too, so Credential.Save writes to the same store that the child
            // process reads.
            Environment.SetEnvironmentVariable("MIDANIX_CREDENTIAL_STORE", Path.Combine(root, "credentials"));
            new Credential("u", "token", "midanix_lid").Save();
            new Credential("u", "token", "Midanix+/refresh").Save();
            new Credential("u", "secret", "other").Save();

            RunCleaner();

            Assert.False(Directory.Exists(Path.Combine(root, users, "alice", @"AppData\Local\Evritra", "Midanix+")));
            Assert.True(Directory.Exists(otherApp));
            Assert.False(Directory.Exists(Path.Combine(root, users, "bob", @"AppData\Local\Evritra")));
            Assert.False(Directory.Exists(Path.Combine(root, users, "alice", @"AppData\Local\Temp")));
            Assert.False(Directory.Exists(Path.Combine(root, users, "alice", "C2+PCFiles")));
            Assert.False(Directory.Exists(Path.Combine(root, users, "alice", "C2PhoneFiles")));
            Assert.True(Directory.Exists(Path.Combine(root, users, "alice", @"Music\Midanix+")));
            Assert.False(Directory.Exists(Path.Combine(root, "ProgramData", @"Evritra\Midanix+")));
            Assert.False(Directory.Exists(Path.Combine(root, "ProgramData", "Evritra")));
            // The "*" filter loads every credential in the store, and only the target "other" may
            // remain.
            Assert.Equal(new[] { "other" }, new CredentialSet("*").Load().ConvertAll(c => c.Target));
        }
    }
}
