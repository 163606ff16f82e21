/*
 * Builds local target paths for incoming files and makes sure their folders exist. Base folders
 * come from a Configuration resolved from the service locator when the class is first used, so the
 * locator must be set up before then. The Rebuild methods join a base folder with sub-parts and
 * reject results outside that base through IsInsideFolder. They create missing folders with
 * CreateHierarchicalDir, while GetNewName picks a free name when a file already exists.
 */
using System;
using System.IO;

using Midanix.Plus.Models.Setting;
using CommonServiceLocator;

namespace Midanix.Plus.Util
{
    public class FileNamingHelper
    {
        internal const int MaxCharactersInPath = 259;

        private static Configuration config = ServiceLocator.Current.GetInstance<Configuration>();

        /// <summary>
        /// 得到路径的目标最终文件重命名全名.
        /// </summary>
        /// <param name="originalFullName">An original file name to be renamed.</param>
        public static String GetNewName(String originalFullName)
        {
            // Returns the name unchanged when no file exists there; otherwise it appends a growing
            // counter until a free name is found, e.g. C:\d\a.txt becomes C:\d\a (1).txt, then
            // C:\d\a (2).txt if that is taken.
            if (String.IsNullOrEmpty(originalFullName))
            { throw new ArgumentNullException(); }

            if (!File.Exists(originalFullName))
            { return originalFullName; }

            String dir = Path.GetDirectoryName(originalFullName);
            String name = Path.GetFileNameWithoutExtension(originalFullName);
            String extension = Path.GetExtension(originalFullName);

            String newFullName = string.Empty;
            int sequencer = 0;

            do
            {
                sequencer++;
                newFullName = string.Format(@"{0}\{1} ({2}){3}", dir, name, sequencer, extension);

                // When the numbered path is longer than 259 characters, the base name is shortened
                // by the excess, so the rebuilt path is exactly 259 characters long.
                if (newFullName.Length > MaxCharactersInPath)
                {
                    int truncateLengthName = newFullName.Length - MaxCharactersInPath;
                    newFullName = string.Format(@"{0}\{1} ({2}){3}", dir,
                        name.Substring(0, name.Length - truncateLengthName), sequencer, extension);
                }
            }
            while (File.Exists(newFullName));

            return newFullName;
        }

        /// <summary>
        /// Strips a suffix matched case-insensitively, e.g. ("a.txt.part", ".PART") gives "a.txt".
        /// A mismatch throws InvalidOperationException, and a suffix longer than the name makes
        /// Substring throw.
        /// </summary>
        public static String RemoveSpecifiedSuffixal(String fullname, String suffixal)
        {
            int index = fullname.Length - suffixal.Length;
            if (string.Compare(fullname.Substring(index), suffixal, StringComparison.OrdinalIgnoreCase) == 0)
            { return fullname.Substring(0, index); }
            else
            { throw new InvalidOperationException(); }
        }

        public static String AddSpecifiedSuffixal(String fullname, String suffixal)
        {
            return fullname + suffixal;
        }

        /// <summary>
        /// The result is base\root\relativePath\name plus the suffix, with the base chosen by
        /// fromPhone; empty root or relative-path parts are skipped.
        /// </summary>
        public static string RebuildAbsolutePath(bool fromPhone, String name, String root, String ralativepath, String suffixal)
        {
            string newAbsolutePath = string.Empty;
            if(fromPhone)
            {
                newAbsolutePath = config.DefaultPhoneFilesPath;
            }
            else
            {
                newAbsolutePath = config.DefaultDir;
            }
            string baseFolder = newAbsolutePath;
            if (!String.IsNullOrEmpty(root))
            { newAbsolutePath = Path.Combine(newAbsolutePath, root); }
            if (!String.IsNullOrEmpty(ralativepath))
            { newAbsolutePath = Path.Combine(newAbsolutePath, ralativepath); }

            string resultPath = AddSpecifiedSuffixal(Path.Combine(newAbsolutePath, name), suffixal);
            // Path.Combine drops the base when a later part is rooted, and '..' segments can climb
            // out of it, so both the folder and the final path are checked against the base before
            // any folder is created.
            if (!IsInsideFolder(baseFolder, newAbsolutePath) || !IsInsideFolder(baseFolder, resultPath))
            { throw new InvalidOperationException(); }

            if (!Directory.Exists(newAbsolutePath))
            {
                CreateHierarchicalDir(newAbsolutePath);
            }

            return resultPath;
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Both paths are made absolute and given exactly one trailing separator, so C:\Data\x
            // matches base C:\Data but C:\Data2\x does not; an empty base means the current
            // directory.
            string root = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The MIME type prefix picks the base folder, e.g. image/jpeg with media id 42, file
        /// a.jpg, device id X and suffix .tmp gives Pictures\X\(42) a.jpg.tmp. It returns an empty
        /// string if the path would leave the base or the folder's display name cannot be set.
        /// </summary>
        public static string RebuildAbsolutePathByMimeType(string fileName, string meidaId, string deviceName, string deviceId, string type, string suffixal)
        {
            string newAbsolutePath = string.Empty;
            if (type.StartsWith("image"))
            {
                newAbsolutePath = config.DefaultPicturesPath;
            }
            else if (type.StartsWith("audio"))
            {
                newAbsolutePath = config.DefaultMusicPath;
            }
            else if (type.StartsWith("video"))
            {
                newAbsolutePath = config.DefaultVideosPath;
            }
            else
            {
                newAbsolutePath = config.DefaultPhoneFilesPath;
            }

            string baseFolder = newAbsolutePath;

            if (!String.IsNullOrEmpty(deviceId))
            {
                newAbsolutePath = Path.Combine(newAbsolutePath, deviceId);
            }

            string newFileName = string.Format("({0}) {1}", meidaId, fileName);
            string resultPath = AddSpecifiedSuffixal(Path.Combine(newAbsolutePath, newFileName), suffixal);
            if (!IsInsideFolder(baseFolder, newAbsolutePath) || !IsInsideFolder(baseFolder, resultPath))
            {
                return string.Empty;
            }

            // Sets the device name as the folder's shell display name; this call also creates the
            // folder if it is missing.
            if (LocalizedResourceNameHelper.SetLocalizedResourceName(newAbsolutePath, deviceName))
            {
                if (!Directory.Exists(newAbsolutePath))
                {
                    CreateHierarchicalDir(newAbsolutePath);
                }

                return resultPath;
            }
            else
            {
                return string.Empty;
            }
        }

        public static String RebuildChildrenFullName(String root, String name, String rootName, String ralativepath)
        {
            String newRoot = root;
            if (!String.IsNullOrEmpty(rootName))
            { newRoot = Path.Combine(newRoot, rootName); }
            if (!String.IsNullOrEmpty(ralativepath))
            { newRoot = Path.Combine(newRoot, ralativepath); }
            if (!String.IsNullOrEmpty(name))
            { newRoot = Path.Combine(newRoot, name); }
            return newRoot;
        }

        /// <summary>
        /// Create directory.
        /// </summary>
        public static bool CreateHierarchicalDir(String folderPath)
        {
            // Recurses towards the root until it finds an existing ancestor, then creates each
            // missing level on the way back. If it runs out of backslashes before finding one,
            // nothing is created and false is returned.
            if (Directory.Exists(folderPath))
            { return true; }

            folderPath = folderPath.TrimEnd('\\');
            int lastSeparator = folderPath.LastIndexOf(@"\");
            //并不存在的父文件夹: 递归父路径
            if (lastSeparator > 0
                //已经强行创建新的父目录位置
                && CreateHierarchicalDir(folderPath.Substring(0, lastSeparator)))
            {
                Directory.CreateDirectory(folderPath);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Makes sure the folder that would hold the file exists; returns true when the file is
        /// already there or its folder exists or was created.
        /// </summary>
        public static bool CreateHierarchicalDirOfFilePath(String filerPath)
        {
            if (File.Exists(filerPath))
                return true;
            int lastSeparator = filerPath.LastIndexOf(@"\");
            //并不存在的父文件夹: 递归父路径
            if (lastSeparator > 0
                //已经强行创建新的父目录位置
                && CreateHierarchicalDir(filerPath.Substring(0, lastSeparator)))
            {
                return true;
            }

            return false;
        }
    }
}
