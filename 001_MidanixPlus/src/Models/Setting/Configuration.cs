namespace Midanix.Plus.Models.Setting
{
    using Midanix.Plus.Models.Core;
    using Midanix.Plus.Properties;
    using Midanix.Plus.Security;
    using Midanix.Plus.Util;
    using Microsoft.Win32;
    using System;
    using System.Management;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Configuration
    /// </summary>
    public class Configuration
    {
        private const string midanixFolder = "Midanix+";
        private const string midanixThumbnail = "Thumbnail";
        private const string midanixThumbSuffix = ".jpg";

        /// <summary>
        /// Runs once per process, before first use of any member. All first-run setup happens here,
        /// so the saved settings are complete before any property reads them.
        /// </summary>
        static Configuration()
        {
            if (Configuration.FirstRun)
            {
                // Upgrade copies values saved by an earlier installed version, and that can
                // include FirstRun false. It is set back to true so the rest of this start still
                // counts as a first run.
                Settings.Default.Upgrade();
                Settings.Default.FirstRun = true;
                // Runs before the empty checks so that a name taken from the old XML file is kept
                // and not replaced by the Windows user name.
                MigrateShareitSettings();
                if (string.IsNullOrEmpty(Settings.Default.ID))
                {
                    // The "N" format gives 32 hex digits with no hyphens or braces. An existing ID
                    // survives Upgrade and is never regenerated.
                    Settings.Default.ID = Guid.NewGuid().ToString("N");
                }
                if (string.IsNullOrEmpty(Settings.Default.Name))
                {
                    // Computer device name may contains apostrophe or quotation mark which makes it not allowed for windows user name.
                    // So use user name to override this...
                    Settings.Default.Name = Environment.UserName;
                }
                if (string.IsNullOrEmpty(Settings.Default.DefaultDir))
                {
                    Settings.Default.DefaultDir = GetDownloadFolderPath();
                }
                if (string.IsNullOrEmpty(Settings.Default.DefaultPicturesDir))
                {
                    Settings.Default.DefaultPicturesDir = System.IO.Path.Combine(GetPictureFolderPath(), midanixFolder);
                }

                if (string.IsNullOrEmpty(Settings.Default.DefaultMusicsDir))
                {
                    Settings.Default.DefaultMusicsDir = System.IO.Path.Combine(GetMusicFolderPath(), midanixFolder);
                }
                if (string.IsNullOrEmpty(Settings.Default.DefaultVideoDir))
                {
                    Settings.Default.DefaultVideoDir = System.IO.Path.Combine(GetVideoFolderPath(), midanixFolder);
                }

                if (string.IsNullOrEmpty(Settings.Default.DefaultPhoneFilesDir))
                {
                    Settings.Default.DefaultPhoneFilesDir = GetPhoneFilesFolderPath();
                }
                // Saved before the profile cleanup, so the defaults persist even if that cleanup
                // throws.
                Settings.Default.Save();
                RemoveMidanixUserProfiles();
            }
        }

        public static bool FirstRun
        {
            get
            {
                return Settings.Default.FirstRun;
            }

            // Unlike Name and the other plain setters, this one writes to disk at once.
            set
            {
                Settings.Default.FirstRun = value;
                Settings.Default.Save();
            }
        }

        public bool IsOpenWhatNewPage
        {
            get
            {
                return Settings.Default.IsOpenWhatNewPage;
            }

            set
            {
                Settings.Default.IsOpenWhatNewPage = value;
                Settings.Default.Save();
            }
        }

        public bool IsReportNetworkInfo
        {
            get
            {
                return Settings.Default.IsReportNetworkInfo;
            }

            set
            {
                Settings.Default.IsReportNetworkInfo = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the default dir. If changed, call Settings.Default.Save() 
        /// when persist is needed.
        /// </summary>
        public string DefaultDir
        {
            // If the stored folder cannot be created, the getter falls back to
            // <profile>\C2+PCFiles and saves that path. An error while creating the fallback
            // folder is not caught.
            get
            {
                if (!System.IO.Directory.Exists(Settings.Default.DefaultDir))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(Settings.Default.DefaultDir);
                    }
                    catch
                    {
                        var defaultDefaultDir = GetDownloadFolderPath();
                        if (!System.IO.Directory.Exists(defaultDefaultDir))
                        {
                            System.IO.Directory.CreateDirectory(defaultDefaultDir);
                        }

                        Settings.Default.DefaultDir = defaultDefaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultDir;
            }

            set
            {
                // An existing folder gets "Midanix+" appended, so "D:\Share" is stored as
                // "D:\Share\Midanix+". A missing folder resets to the download path with no
                // subfolder. Nothing is created here; the getter creates the folder on its next
                // read.
                if (System.IO.Directory.Exists(value))
                {
                    Settings.Default.DefaultDir = System.IO.Path.Combine(value, midanixFolder);
                }
                else
                {
                    Settings.Default.DefaultDir = GetDownloadFolderPath();
                }
            }
        }

        /// <summary>
        /// Name and the other setters without Save are only kept in memory until Save is called.
        /// </summary>
        public string Name
        {
            get
            {
                return Settings.Default.Name;
            }

            set { Settings.Default.Name = value; }
        }

        public string EvritraIDUserName
        {
            get
            {
                return Settings.Default.EvritraIdUserName;
            }

            set { Settings.Default.EvritraIdUserName = value; }
        }

        public string ID
        {
            get
            {
                return Settings.Default.ID;
            }
        }

        public bool IsCollelctMetrics
        {
            get
            {
                return Settings.Default.IsCollelctMetrics;
            }

            set
            {
                Settings.Default.IsCollelctMetrics = value;
                Settings.Default.Save();
            }
        }

        public bool IsNotPromptDialog
        {
            get
            {
                return Settings.Default.IsNotPromptDialog;
            }

            set { Settings.Default.IsNotPromptDialog = value; }
        }

        public bool IsNotPromptExitDialog
        {
            get
            {
                return Settings.Default.IsNotPromptExitDialog;
            }

            set { Settings.Default.IsNotPromptExitDialog = value; }
        }

        public string StatisticalMetricsData
        {
            get
            {
                return Settings.Default.StatisticalMetricsData;
            }

            set { Settings.Default.StatisticalMetricsData = value; }
        }

        public string StickyMetricsData
        {
            get
            {
                return Settings.Default.StickyMetricsData;
            }

            set { Settings.Default.StickyMetricsData = value; }
        }

        public DateTime LastReportStatisticalMetricsTime
        {
            get
            {
                return Settings.Default.LastReportStatisticalMetricsTime;
            }
            set
            {
                Settings.Default.LastReportStatisticalMetricsTime = value;
            }
        }

        public Version Version
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public string Channel
        {
            get
            {
                var result = "undefined";
                // Reads the machine-wide key. If the key or the value is missing, the result is
                // "undefined".
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\Midanix+"))
                {
                    if (root?.GetValue("Channel") != null)
                    {
                        result = root.GetValue("Channel").ToString();
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the default model.
        /// </summary>
        public string DefaultModel
        {
            get
            {
                string model = string.Empty;

                // Takes the Version field of the first Win32_ComputerSystemProduct instance only.
                // If WMI returns no instance, the result is an empty string.
                using (ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct"))
                using (ManagementObjectCollection moc = mc.GetInstances())
                {
                    foreach (ManagementObject obj in moc)
                    {
                        model = obj["Version"]?.ToString() ?? string.Empty;
                        break;
                    }
                }

                return model;
            }
        }

        /// <summary>
        /// Gets the default thumbnail path.
        /// </summary>
        public string DefaultThumbnailPath
        {
            get
            {
                // Resolves to %TEMP%\Midanix+\Thumbnail and creates it on every read if it is
                // missing.
                var thumbnailPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), midanixFolder);
                thumbnailPath = System.IO.Path.Combine(thumbnailPath, midanixThumbnail);
                if (!System.IO.Directory.Exists(thumbnailPath))
                {
                    System.IO.Directory.CreateDirectory(thumbnailPath);
                }

                return thumbnailPath;
            }
        }

        /// <summary>
        /// Gets the default thumbnail suffix.
        /// </summary>
        public string DefaultThumbnailSuffix
        {
            get
            {
                return midanixThumbSuffix;
            }
        }

        /// <summary>
        /// Gets or sets the default pictures path.
        /// </summary>
        /// <value>
        /// The default pictures path.
        /// </value>
        public string DefaultPicturesPath
        {
            get
            {
                if (!System.IO.Directory.Exists(Settings.Default.DefaultPicturesDir))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(Settings.Default.DefaultPicturesDir);
                    }
                    catch
                    {
                        var defaultDefaultDir = System.IO.Path.Combine(GetPictureFolderPath(), midanixFolder);

                        if (!System.IO.Directory.Exists(defaultDefaultDir))
                        {
                            System.IO.Directory.CreateDirectory(defaultDefaultDir);
                        }

                        Settings.Default.DefaultPicturesDir = defaultDefaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultPicturesDir;
            }

            set
            {
                // "E:\Photos" is stored as "E:\Photos\Midanix+". A missing folder gives
                // "<profile>\Pictures\Midanix+".
                Settings.Default.DefaultPicturesDir = System.IO.Path.Combine((System.IO.Directory.Exists(value) ? value : GetPictureFolderPath()), midanixFolder);
            }
        }

        /// <summary>
        /// Gets or sets the default music path.
        /// </summary>
        /// <value>
        /// The default music path.
        /// </value>
        public string DefaultMusicPath
        {
            get
            {
                if (!System.IO.Directory.Exists(Settings.Default.DefaultMusicsDir))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(Settings.Default.DefaultMusicsDir);
                    }
                    catch
                    {
                        var defaultDefaultDir = System.IO.Path.Combine(GetMusicFolderPath(), midanixFolder);

                        if (!System.IO.Directory.Exists(defaultDefaultDir))
                        {
                            System.IO.Directory.CreateDirectory(defaultDefaultDir);
                        }

                        Settings.Default.DefaultMusicsDir = defaultDefaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultMusicsDir;
            }

            set
            {
                Settings.Default.DefaultMusicsDir = System.IO.Path.Combine((System.IO.Directory.Exists(value) ? value : GetMusicFolderPath()), midanixFolder);
            }
        }

        /// <summary>
        /// Gets or sets the default videos path.
        /// </summary>
        /// <value>
        /// The default videos path.
        /// </value>
        public string DefaultVideosPath
        {
            get
            {
                if (!System.IO.Directory.Exists(Settings.Default.DefaultVideoDir))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(Settings.Default.DefaultVideoDir);
                    }
                    catch
                    {
                        var defaultDefaultDir = System.IO.Path.Combine(GetVideoFolderPath(), midanixFolder);

                        if (!System.IO.Directory.Exists(defaultDefaultDir))
                        {
                            System.IO.Directory.CreateDirectory(defaultDefaultDir);
                        }

                        Settings.Default.DefaultVideoDir = defaultDefaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultVideoDir;
            }

            set
            {
                Settings.Default.DefaultVideoDir = System.IO.Path.Combine((System.IO.Directory.Exists(value) ? value : GetVideoFolderPath()), midanixFolder);
            }
        }

        /// <summary>
        /// Gets the default phone files path.
        /// </summary>
        public string DefaultPhoneFilesPath
        {
            get
            {
                if (!System.IO.Directory.Exists(Settings.Default.DefaultPhoneFilesDir))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(Settings.Default.DefaultPhoneFilesDir);
                    }
                    catch
                    {
                        var defaultDefaultDir = GetPhoneFilesFolderPath();

                        if (!System.IO.Directory.Exists(defaultDefaultDir))
                        {
                            System.IO.Directory.CreateDirectory(defaultDefaultDir);
                        }

                        Settings.Default.DefaultPhoneFilesDir = defaultDefaultDir;
                        Settings.Default.Save();
                    }
                }

                return Settings.Default.DefaultPhoneFilesDir;
            }

            set
            {
                // Unlike the picture, music and video setters, no "Midanix+" subfolder is
                // appended here.
                Settings.Default.DefaultPhoneFilesDir = System.IO.Directory.Exists(value) ? value : GetPhoneFilesFolderPath();
            }
        }

        public OS HostedOS
        {
            get
            {
                return OS.Windows;
            }
        }

        public DeviceType HostedDeviceType
        {
            get { return DeviceType.Desktop; }
        }

        public event EventHandler UserInfoChanged;

        /// <summary>
        /// Save the changed setting to file system.
        /// </summary>
        public void Save()
        {
            Settings.Default.Save();
        }

        /// <summary>
        /// Handlers receive null as the EventArgs and must not dereference it.
        /// </summary>
        public void TriggerOnUserInfoChanged()
        {
            if (this.UserInfoChanged != null)
            {
                this.UserInfoChanged(this, null);
            }
        }

        /// <summary>
        /// Reloads the specified configuration.
        /// </summary>
        public void Reload()
        {
            Settings.Default.Reload();
        }

        /// <summary>
        /// Gets the download folder path.
        /// </summary>
        private static string GetDownloadFolderPath()
        {
            // If UserProfile comes back empty, Path.Combine returns just "C2+PCFiles", a path
            // relative to the current directory. The other folder helpers behave the same way.
            return System.IO.Path.Combine(EnvironmentExtension.UserProfile, "C2+PCFiles");
        }

        /// <summary>
        /// Gets the picture folder path.
        /// </summary>
        private static string GetPictureFolderPath()
        {
            return System.IO.Path.Combine(EnvironmentExtension.UserProfile, "Pictures");
        }

        /// <summary>
        /// Gets the music folder path.
        /// </summary>
        private static string GetMusicFolderPath()
        {
            return System.IO.Path.Combine(EnvironmentExtension.UserProfile, "Music");
        }

        /// <summary>
        /// Gets the video folder path.
        /// </summary>
        private static string GetVideoFolderPath()
        {
            return System.IO.Path.Combine(EnvironmentExtension.UserProfile, "Videos");
        }

        /// <summary>
        /// Gets the phone files folder path.
        /// </summary>
        private static string GetPhoneFilesFolderPath()
        {
            return System.IO.Path.Combine(EnvironmentExtension.UserProfile, "C2+PhoneFiles");
        }

        /// <summary>
        /// Gets the documents folder path.
        /// </summary>
        private static string GetDocumentsFolderPath()
        {
            return System.IO.Path.Combine(EnvironmentExtension.UserProfile, "Documents");
        }

        /// <summary>
        /// Migrates the Shareit setting.
        /// </summary>
        private static void MigrateShareitSettings()
        {
            var oldConfigurationFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Evritra\Midanix\TempSetting.xml");
            if (System.IO.File.Exists(oldConfigurationFile))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external references in the old file are not resolved while
                // loading.
                doc.XmlResolver = null;
                // The path is passed as a file URI.
                doc.Load("file://" + oldConfigurationFile);
                XmlNode userNameNode = doc.SelectSingleNode("/Configuration/UserName");
                if (userNameNode != null)
                {
                    // Surrounding whitespace is trimmed. If there is no UserName node, the old
                    // file is still saved past and deleted.
                    Settings.Default.Name = userNameNode.InnerText.Trim();
                }

                // Saved before the delete, so the migrated name is already on disk when the old
                // file goes away.
                Settings.Default.Save();
                System.IO.File.Delete(oldConfigurationFile);
            }
        }

        /// <summary>
        /// C2+ program installed earlier than 3.0, the installation will add two folder as follows:
        /// One is "C:\Users\[$USER]\AppData\Local\Evritra\Midanix.exe_*" which is newly created from PerAppRuntime.exe helper;
        /// Another is "C:\Users\[$USER]\AppData\Local\Evritra\Midanix\" which is the real instance of C2+ 2.3.
        /// We will help the uninstallation...
        /// Actually this is replaced by C2+ 3.0's new setup file. In C2+ 3.0's new setup file, the original processes will be killed always, and all its related files and folders will be removed finally. But we will still keep this method to handle some special cases until the new setup file is released.
        /// </summary>
        private static void RemoveMidanixUserProfiles()
        {
            // Walks every profile folder under C:\Users, not only the current user's.
            var directory = new System.IO.DirectoryInfo(@"C:\Users");
            foreach (var folder in directory.GetDirectories())
            {
                var evritraFolder = new System.IO.DirectoryInfo(System.IO.Path.Combine(folder.FullName, @"AppData\Local\Evritra"));
                if (evritraFolder.Exists)
                {
                    foreach (var midanixExeRun in evritraFolder.GetDirectories("Midanix.exe*"))
                    {
                        // Each folder's failure is swallowed, so one locked folder does not stop
                        // the rest.
                        try
                        {
                            RemoveDirectory(midanixExeRun.FullName);
                        }
                        catch
                        {
                            //// Don't care so far
                        }
                    }

                    var midanixDataFolder = new System.IO.DirectoryInfo(System.IO.Path.Combine(folder.FullName, @"AppData\Local\Evritra\Midanix"));
                    if (midanixDataFolder.Exists)
                    {
                        try
                        {
                            RemoveDirectory(midanixDataFolder.FullName);
                        }
                        catch
                        {
                            //// Don't care so far
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the directory. This maybe should be more elerated... ps0: Maybe it's a little weird when delete directory recursively...
        /// </summary>
        /// <param name="fullName">Name of the full.</param>
        private static void RemoveDirectory(string fullName)
        {
            // Children are removed depth-first, each with its own retry, before the parent is
            // deleted.
            foreach (var subDirectory in System.IO.Directory.GetDirectories(fullName))
            {
                RemoveDirectory(subDirectory);
            }

            try
            {
                System.IO.Directory.Delete(fullName, true);
            }
            catch (Exception)
            {
                // Yields the rest of the time slice, then tries once more. A second failure
                // propagates to the caller.
                System.Threading.Thread.Sleep(0);
                System.IO.Directory.Delete(fullName, true);
            }
        }

        /// <summary>
        /// Environment relator
        /// http://stackoverflow.com/questions/1155251/how-can-i-get-the-specialfolders-applicationdata-to-return-a-single-value-instea/1155283#1155283
        /// </summary>
        private class EnvironmentExtension
        {
            /// <summary>
            /// Gets the user profile.
            /// </summary>
            public static string UserProfile
            {
                get
                {
                    var userProfile = string.Empty;
                    // 260 characters is MAX_PATH, the buffer size SHGetFolderPath expects.
                    var path = new StringBuilder(260);
                    // The SpecialFolder.UserProfile value equals CSIDL_PROFILE. The call returns
                    // an HRESULT, and a negative value means failure, which leaves the result
                    // empty.
                    if (SHGetFolderPath(IntPtr.Zero, (int)System.Environment.SpecialFolder.UserProfile, IntPtr.Zero, 0, path) >= 0)
                    {
                        userProfile = path.ToString();
                    }

                    return userProfile;
                }
            }

            /// <summary>
            /// Shgets the folder path.
            /// </summary>
            /// <param name="hwndOwner">The HWND owner.</param>
            /// <param name="nFolder">The n folder.</param>
            /// <param name="hToken">The h token.</param>
            /// <param name="dwFlags">The dw flags.</param>
            /// <param name="lpszPath">The lpsz path.</param>
            /// <returns>value for parse</returns>
            [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHGetFolderPath", CharSet = System.Runtime.InteropServices.CharSet.Auto, BestFitMapping = false)]
            internal static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken,
                int dwFlags, [System.Runtime.InteropServices.Out] StringBuilder lpszPath);
        }
    }
}
