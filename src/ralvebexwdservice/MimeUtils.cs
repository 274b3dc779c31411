/*
 * Guesses a file's MIME type by passing its first 256 bytes to the Windows FindMimeFromData
 * function and returning the string it allocates. Any failure, including a missing file, yields
 * null, and both the result and any failure are logged.
 */
#region Using Directives

using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;


#endregion

/// <summary>
///  Detects a file's MIME type from its first 256 bytes using urlmon.dll.
/// </summary>

namespace ralvebexwdservice
{
    class MimeUtils
    {
        /// <summary>
        /// The buffer is declared as a byte array and the output as a pointer to a COM-allocated
        /// Unicode string, which the caller has to free.
        /// </summary>
        [DllImport(@"urlmon.dll", CharSet = CharSet.Auto)]
        private extern static System.UInt32 FindMimeFromData(

            System.UInt32 pBC,

            [MarshalAs(UnmanagedType.LPStr)] System.String pwzUrl,

            [MarshalAs(UnmanagedType.LPArray)]
            byte[] pBuffer,

            System.UInt32 cbSize,

            [MarshalAs(UnmanagedType.LPStr)] System.String pwzMimeProposed,

            System.UInt32 dwMimeFlags,

            out System.IntPtr ppwzMimeOut,

            System.UInt32 dwReserved
        );

        public static string GetMimeFromFile(string filename, log4net.ILog logger)
        {
            try
            {
                if (!File.Exists(filename))
                    return null;

                byte[] buffer = new byte[256];
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Files shorter than 256 bytes leave the rest of the buffer as zeros, yet all
                    // 256 bytes are still passed on.
                    if (fs.Length >= 256)
                        fs.Read(buffer, 0, 256);
                    else
                        fs.Read(buffer, 0, (int)fs.Length);

                }
                System.IntPtr mimeTypePtr;
                FindMimeFromData(0, null, buffer, 256, null, 0, out mimeTypePtr, 0);
                string mime = Marshal.PtrToStringUni(mimeTypePtr);
                // The string is copied into managed memory before the native buffer is freed with
                // the COM task allocator.
                Marshal.FreeCoTaskMem(mimeTypePtr);
                logger.Info("Found MIME=" + mime + " file=" + filename);
                return mime;
            }
            catch (Exception e)
            {
                logger.Error("*NO* Mime found file=" + filename, e);
                return null;
            }
        }
    }
}
