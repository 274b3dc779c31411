/*
 * Exposes a COM service, registered as a local server, with two calls. LaunchConfig runs
 * FormSelectPipeline on the calling thread and returns only when the window closes. Start reads
 * the folder-pair list that the form saves to _syncfolder.img under the expanded APP_TEMP_DIR, and
 * copies each checked pair. Both calls report through the ref string, and Start turns any
 * exception into an err element holding its message.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;


using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Taskbar;

using dravavel.Forms;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal struct MSG
{
    public IntPtr hWnd;
    public UInt32 message;
    public IntPtr wParam;
    public IntPtr lParam;
    public UInt32 time;
    public POINT pt;
}

[Flags]
internal enum REGCLS : uint
{
    SINGLEUSE = 0,
    MULTIPLEUSE = 1,
    MULTI_SEPARATE = 2,
    SUSPENDED = 4,
    SURROGATE = 8
}

namespace dravavel
{
    /// <summary>
    /// Copies the folder pairs set up in FormSelectPipeline: each file of a checked pair's source
    /// tree that is missing or older in the target tree.
    /// </summary>
    [ComVisible(true), Guid("5E2C9B14-3D7A-4F08-8A6E-1C4B7D9F2A35"), ClassInterface(ClassInterfaceType.None)]
    public class DriveSyncService : cyvavo.ReferenceCountedObject, IMyDaoDriveSyncService
    {
        /// <summary>
        /// Holds an environment variable, so each use must pass through ExpandEnvironmentVariables;
        /// Start and the form build the same settings path from it.
        /// </summary>
        public const string APP_TEMP_DIR = @"%AppData%\RalveBex Drive\";

        [ComRegisterFunction]
        public static void Register(Type t)
        {
            cyvavo.COMHelper.RegasmRegisterLocalServer(t);
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            cyvavo.COMHelper.RegasmUnregisterLocalServer(t);
        }

        public void LaunchConfig(ref string result)
        {
            Application.EnableVisualStyles();
            Application.Run(new FormSelectPipeline());
            result = "<okay/>";
        }

        public void Start(ref string result)
        {
            result = "<okay/>";
            try
            {
                string dataFileName = Environment.ExpandEnvironmentVariables(APP_TEMP_DIR) + "_syncfolder.img";
                // No settings file means nothing has been configured yet, and the result stays
                // okay.
                if (!File.Exists(dataFileName))
                    return;
                foreach (ListViewItem item in cyvavo.FileSerializer.Deserialize<List<ListViewItem>>(dataFileName))
                {
                    if (item.Checked)
                        CopyNewer(new DirectoryInfo(item.SubItems[1].Text), new DirectoryInfo(item.SubItems[2].Text));
                }
            }
            catch (Exception ex)
            {
                result = "<err>" + ex.Message + "</err>";
            }
        }

        /// <summary>
        /// Walks the tree depth-first: files of a folder first, then each subfolder mirrored under
        /// the same name in the target.
        /// </summary>
        private static void CopyNewer(DirectoryInfo source, DirectoryInfo target)
        {
            // Create does not fail when the folder already exists, so repeated runs work on an
            // existing target tree.
            target.Create();
            foreach (FileInfo file in source.GetFiles())
            {
                FileInfo copy = new FileInfo(Path.Combine(target.FullName, file.Name));
                // A target file whose last write is earlier than the source's is overwritten; an
                // equal or later one is left as it is, so a target edited after the last run is
                // kept.
                if (!copy.Exists || copy.LastWriteTimeUtc < file.LastWriteTimeUtc)
                    file.CopyTo(copy.FullName, true);
            }
            foreach (DirectoryInfo folder in source.GetDirectories())
                CopyNewer(folder, new DirectoryInfo(Path.Combine(target.FullName, folder.Name)));
        }
    }
}
