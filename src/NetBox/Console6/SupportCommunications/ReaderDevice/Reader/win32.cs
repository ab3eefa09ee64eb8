/*
 * Declares the native entry points of a reader library (init, status, device ID, callback
 * registration, cleanup) and of a library that initialises from a library path and licence path
 * and checks an ID number with IsFactitiousId. The private constructor means the class is used
 * only through these static members.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace NetBox.Console6.SupportCommunications.ReaderDevice.Reader
{
    public sealed class Win32
    {

        [DllImport("SGIDCapi.dll")]
        internal static extern int SGIDCReader_cleanup();

        /// <summary>
        /// The caller must give the StringBuilder enough capacity for the native code to write the
        /// ID into.
        /// </summary>
        [DllImport("SGIDCapi.dll")]
        internal static extern int SGIDCReader_get_device_id([In, Out] StringBuilder deviceid);
        [DllImport("SGIDCapi.dll")]
        internal static extern Enum_ReaderStatus SGIDCReader_get_device_status();

        /// <summary>
        /// The delegate passed here must stay referenced from managed code for as long as the
        /// native side may call it, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport("SGIDCapi.dll")]
        internal static extern int SGIDCReader_set_callback(CallbackProc callback);

        [DllImport("SGIDCapi.dll")]
        internal static extern int SGIDCReader_init([In] Enum_ReaderPortType portType);

        [DllImport("CardIdTest.dll")]
        internal static extern bool Init(string mLibPath, string mlicpath, int mMode);

        [DllImport("CardIdTest.dll")]
        internal static extern bool IsFactitiousId(String strId);

        [DllImport("CardIdTest.dll")]
        internal static extern void UnInit();

        /// <summary>
        /// Called by SGIDCapi.dll for each card read: the error code, the holder's record laid out as
        /// SencondIDReaderEntity, and the photo file's path.
        /// </summary>
        internal delegate void CallbackProc(Enum_ReaderError readerError, IntPtr pData, string pictureFileName);

        private Win32()
        {
        }
    }

}
