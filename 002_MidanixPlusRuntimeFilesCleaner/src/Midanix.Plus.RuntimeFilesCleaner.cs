using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CredentialManagement;

namespace Midanix.Plus.RuntimeFilesCleaner
{
	internal class Program
	{
		[SuppressUnmanagedCodeSecurity]
		[SecurityCritical]
		[DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "InternetSetCookieExW")]
		internal static extern uint InternetSetCookieEx([In] string url, [In] string cookieName, [In] string cookieData, uint flags, [In] string p3PHeader);

        private static void Main(string[] args)
		{
            // Any argument switches to single-folder mode: only args[0] is used, and the
            // profile-wide cleanup does not run.
            if (args != null && args.Length != 0)
            {
                // the argument to get redundance folder to remove
                RemoveRedundanceFolder(args[0]);
                return;
            }

            RemoveEmptyMidanixUserFolders();
            RemoveUserProfiles();
            RemoveThumbnailFolder();
            RemoveMidanixMetricsFolder();
            ClearAllCookies();
            DeleteAllMidanixToken();
        }

        /// <summary>
        /// Remove redundance folder.
        /// </summary>
        /// <param name="path">Folder path</param>
        private static void RemoveRedundanceFolder(string path)
		{
			try
			{
				// A null or empty path does nothing.
				if (!String.IsNullOrEmpty(path))
				{
					int attempts = 0;
					// Each pass waits 100 ms, so a folder that keeps reappearing is retried for at
					// most 600 passes, about 60 seconds. A failed RemoveDirectory is retried on
					// the next pass.
					while (Directory.Exists(path) && attempts++ < 600)
					{
						try
						{
							RemoveDirectory(path);
						}
						catch (Exception)
						{
						}
                        // Add waiting time for deleting same folder by multi-threads.
                        Thread.Sleep(100);
					}
				}
			}
			catch (Exception)
			{
			}
		}

        /// <summary> 
        /// Remove Midanix and Midanix+ folders under each user's local application data folder
        /// </summary>
        private static void RemoveUserProfiles()
        {
            // The listing is outside any try. If it throws, Main stops and the later steps do not
            // run.
            DirectoryInfo usersDirInfo = new DirectoryInfo("C:\\Users");
            DirectoryInfo[] homeDirs = usersDirInfo.GetDirectories();
            foreach (var dir in homeDirs)
            {
                DirectoryInfo evritraDir = new DirectoryInfo(System.IO.Path.Combine(dir.FullName, "AppData\\Local\\Evritra"));
                if (evritraDir.Exists)
                {
                    DirectoryInfo[] midanixDirs = evritraDir.GetDirectories("Midanix*");
                    foreach (DirectoryInfo directoryInfo in midanixDirs)
                    {
                        // Each folder has its own try, so one locked folder does not stop the
                        // rest.
                        try
                        {
                            RemoveDirectory(directoryInfo.FullName);
                        }
                        catch
                        {
                        }
                    }
                    // Evritra is removed only if no other folders remain in it.
                    RemoveEmptyFolder(evritraDir.FullName);
                }
            }
        }

        /// <summary> 
        /// Remove Midanix and Midanix+ folders under each user's Temp folder
        /// </summary>
        private static void RemoveThumbnailFolder()
		{
            DirectoryInfo usersDirInfo = new DirectoryInfo("C:\\Users");
            DirectoryInfo[] homeDirs = usersDirInfo.GetDirectories();

            foreach (var dir in homeDirs)
            {
                DirectoryInfo tempDir = new DirectoryInfo(System.IO.Path.Combine(dir.FullName, "AppData\\Local\\Temp"));
                if (tempDir.Exists)
                {
                    DirectoryInfo[] midanixDirs = tempDir.GetDirectories("Midanix*");
                    foreach (DirectoryInfo directoryInfo in midanixDirs)
                    {
                        try
                        {
                            RemoveDirectory(directoryInfo.FullName);
                        }
                        catch {}
                    }
                    RemoveEmptyFolder(tempDir.FullName);
                }
            }
        }

        private static void RemoveEmptyMidanixUserFolders()
        {
            DirectoryInfo usersDirInfo = new DirectoryInfo("C:\\Users");
            DirectoryInfo[] homeDirs = usersDirInfo.GetDirectories();
            foreach (var dir in homeDirs)
            {
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "C2+PCFiles"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "C2+PhoneFiles"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "Music\\Midanix+"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "Pictures\\Midanix+"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "Videos\\Midanix+"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "C2PCFiles"));
                // The nested Midanix folder goes before C2PhoneFiles, so the parent can be empty
                // when its own check runs.
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "C2PhoneFiles\\Midanix"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "C2PhoneFiles"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "Music\\Midanix"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "Pictures\\Midanix"));
                RemoveEmptyFolder(System.IO.Path.Combine(dir.FullName, "Videos\\Midanix"));
            }
        }

		/// <summary>
		/// Remove Midanix Metrics folder.
		/// </summary>
		private static void RemoveMidanixMetricsFolder()
		{
			string allUsersProfile = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
			try
			{
				if (!String.IsNullOrEmpty(allUsersProfile))
				{
					DirectoryInfo directoryInfo = new DirectoryInfo(Path.Combine(allUsersProfile, "Evritra\\Midanix"));
					if (directoryInfo.Exists)
					{
						RemoveDirectory(directoryInfo.FullName);
					}

					directoryInfo = new DirectoryInfo(Path.Combine(allUsersProfile, "Evritra\\Midanix+"));
					if (directoryInfo.Exists)
					{
						RemoveDirectory(directoryInfo.FullName);
					}
					// The shared Evritra folder is removed only once both Midanix folders are
					// gone and nothing else is left.
					RemoveEmptyFolder(Path.Combine(allUsersProfile, "Evritra"));
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Clear all cookies.
		/// </summary>
		private static void ClearAllCookies()
		{
			try
			{
                // The process is started without waiting for it to finish.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "rundll32.exe",
                    Arguments = "InetCpl.cpl,ClearMyTracksByProcess 2",
                    CreateNoWindow = true
                });
            }
            catch
			{
			}
		}

		/// <summary>
		/// Clear token.
		/// </summary>
		private static void DeleteAllMidanixToken()
		{
			try
			{
				using (CredentialSet credentialSet = new CredentialSet("midanix*"))
				{
					// One try covers the whole loop, so a failed delete leaves the remaining
					// credentials in place.
					credentialSet.Load().ForEach(credential => credential.Delete());
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Remove Empty Folder from computer.
		/// </summary>
		/// <param name="path">Folder path</param>
		private static void RemoveEmptyFolder(string path)
		{
			try
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(path);
				// Any file or subfolder left behind keeps the folder. If something appears before
				// Delete, the non-recursive delete throws and the exception is ignored.
				if (directoryInfo.Exists && directoryInfo.GetFileSystemInfos().Length == 0)
				{
					directoryInfo.Delete();
				}
			}
            catch (Exception)
			{
			}
		}

		/// <summary>
		/// Remove directory path from computer.
		/// </summary>
		/// <param name="fullName"> Folder path</param>
		private static void RemoveDirectory(string fullName)
		{
            string[] directories = Directory.GetDirectories(fullName);
            foreach (string subDirectory in directories)
			{
				// Subfolders are deleted depth-first before the recursive delete of this folder. A
				// failed delete is retried once after yielding the thread; a second failure goes
				// to the caller.
				RemoveDirectory(subDirectory);
            }
            try
            {
                Directory.Delete(fullName, true);
            }
            catch (Exception)
            {
                Thread.Sleep(0);
                Directory.Delete(fullName, true);
            }
		}
	}
}
