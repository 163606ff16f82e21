/*
 * Gives a folder a display name in Windows Explorer. The shell first creates the Desktop.ini
 * localized-name entry, and that entry is then overwritten with the wanted text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Midanix.Plus.Util
{
    public static class LocalizedResourceNameHelper
    {
        [DllImport("shell32.dll")]
        private static extern int SHSetLocalizedName([MarshalAs(UnmanagedType.LPWStr)] string whoPath, [MarshalAs(UnmanagedType.LPWStr)] string whoContainsTranslationPath, int code);

        /// <summary>
        /// Creates the folder if it is missing; returns true only when the shell call succeeds and
        /// Desktop.ini exists and was rewritten.
        /// </summary>
        public static bool SetLocalizedResourceName(String rootPath, String displayName)
        {
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }

            int code = 0;
            String localizeName = "%SystemRoot%\\system32\\windows.storage.dll";
            String ini = "Desktop.ini";
            String iniNameContent = "LocalizedResourceName={0}";

            // SHSetLocalizedName returns an HRESULT, so 0 (S_OK) means success.
            if (0 == SHSetLocalizedName(rootPath, localizeName, code))
            {
                String iniPath = Path.Combine(rootPath, ini);
                if (File.Exists(iniPath))
                {
                    try
                    {
                        String[] contents = File.ReadAllLines(iniPath);
                        // Only the first LocalizedResourceName line is replaced; if there is none,
                        // the file is written back unchanged and true is still returned.
                        for (int i = 0; i < contents.Length; i++)
                        {
                            if (contents[i].StartsWith("LocalizedResourceName="))
                            { contents[i] = string.Format(iniNameContent, displayName); break; }
                        }

                        FileInfo fileinfo = new FileInfo(iniPath);
                        // The attributes are cleared for the write and then restored, so the file
                        // keeps whatever flags it had.
                        FileAttributes originalAttributes = fileinfo.Attributes;
                        fileinfo.Attributes = FileAttributes.Normal;
                        File.WriteAllLines(iniPath, contents);
                        fileinfo.Attributes = originalAttributes;
                        fileinfo.Refresh();
                        return true;
                    }
                    catch
                    { return false; }
                }
                else
                {
                    return false;
                }   
            }
            else
            {
                return false;
            }
        }
    }
}
