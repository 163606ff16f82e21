/*
 * Shows a native file-and-folder picker that opens in the configured default directory, and turns
 * each selected path into a top-level file or directory item. OpenFileDialog clears the previous
 * result, then pulls paths one at a time with GetFirstSelected and GetNextSelected into a reused
 * 256-character buffer. The Items property exposes what was collected, and it is only meaningful
 * after OpenFileDialog returns true.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

using Midanix.Plus.Models.Core;
using Midanix.Plus.Models.Setting;
using CommonServiceLocator;

using Application = System.Windows.Application;

namespace Midanix.Plus.Util
{
    public class FileDialogExtension
    {
        [DllImport("Midanix.Ffsd.dll", CharSet = CharSet.Auto)]
        public static extern int ShowFileFolderDialog(string sInitDir, string sItem, string sSelect, string sErrorInfo);

        [DllImport("Midanix.Ffsd.dll", CharSet = CharSet.Auto)]
        public static extern bool GetNextSelected([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buf, int iBufSize);

        [DllImport("Midanix.Ffsd.dll", CharSet = CharSet.Auto)]
        public static extern bool GetFirstSelected([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buf, int iBufSize);

        public FileDialogExtension(Configuration configuration)
        {
            this.configuration = configuration;
            this._Items = new List<ItemInfoBase>();
        }

        /// <summary>
        /// Open a file dialog.
        /// </summary>
        /// <returns>If return true, you can get the selected items from <see cref="Items"/>.</returns>
        public bool OpenFileDialog()
        {
            bool selected = false;
            try
            {
                this._Items.Clear();
                string sInitDir = this.configuration.DefaultDir;
                string nativeError = "This location cannot be selected to send.\nPlease try another location.";
                // A result of 1 means paths were chosen; -1 means the location cannot be used, and
                // a message box is shown. Any other result leaves selected false.
                int result = FileDialogExtension.ShowFileFolderDialog(sInitDir,
                    Resources.Strings.FileTransferPage.FileDialogItems,
                    Resources.Strings.FileTransferPage.FileDialogCopy,
                    nativeError);
                if (result == 1)
                {
                    StringBuilder buffer = new StringBuilder(256);
                    bool hasPath = FileDialogExtension.GetFirstSelected(buffer, 256);
                    // Each path is tried first as an existing file, then as an existing directory,
                    // and a path that is neither is skipped; true is still returned even if no
                    // item was added.
                    while (hasPath)
                    {
                        FileItem file = new FileItem(new FileInfo(buffer.ToString()), null);
                        if (file.Exists)
                        {
                            // Detaches the item from any tree, so it becomes a top-level entry
                            // with its real size, no parent or root, and an empty relative path.
                            file.Length = file.ActualLength;
                            file.Parent = null;
                            file.Root = null;
                            file.RelativePath = string.Empty;
                            this._Items.Add(file);
                        }
                        else
                        {
                            DirectoryItem directory = new DirectoryItem(buffer.ToString());
                            if (directory.Exists)
                            {
                                directory.Length = directory.ActualLength;
                                directory.Parent = null;
                                directory.Root = null;
                                directory.RelativePath = string.Empty;
                                this._Items.Add(directory);
                            }
                        }
                        hasPath = FileDialogExtension.GetNextSelected(buffer, 256);
                    }
                    selected = true;
                }
                else if (result == -1)
                {
                    nativeError = "This location cannot be selected to send.\nPlease try another location.";
                    string caption = "Connect 2";
                    MessageBox.Show(nativeError, caption);
                }
            }
            catch
            {
                // Items collected before the exception stay in the list even though false is
                // returned.
                selected = false;
            }
            return selected;
        }

        public IEnumerable<ItemInfoBase> Items
        {
            get
            {
                return this._Items;
            }
        }

        private Configuration configuration;

        /// <summary>
        /// Filled only by OpenFileDialog and cleared at the start of each call.
        /// </summary>
        private IList<ItemInfoBase> _Items;


    }
}
