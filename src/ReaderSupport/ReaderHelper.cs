/*
 * Static helpers that decode embedded strings, load a native companion library, and show a
 * one-time message box. AttachToModule finds this assembly among the process's loaded modules and
 * passes its path and base address to a native initialiser, trying a second entry point if the
 * library is missing. Static flags make LoadNative, AttachToModule and the message box each run at
 * most once per process.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
namespace ReaderSupport
{
    internal class ReaderHelper
    {
        /// <summary>
        /// The three imports bind by explicit entry-point names. InitNative and LoadNative name the
        /// same entry point with different signatures.
        /// </summary>
        [DllImport("Reader_nat.dll", CharSet = CharSet.Unicode, EntryPoint = "A" + @"w7crkNHuTUYKbIaR7uIEOEnIHW1gJaHgFKPx/HNKz4o=")]
        public extern static bool InitNativeAlt(string mFilePath, int BaseAddress);
        [DllImport("Reader_nat.dll", CharSet = CharSet.Unicode, EntryPoint = "R" + @"s6JITCQIgWbGJTIatcNivv+RRkekgFzjmWuTOSWtJU=")]
        public extern static bool InitNative(string mFilePath, int BaseAddress);
        [DllImport("Reader_nat.dll", CharSet = CharSet.Unicode, EntryPoint = "R" + @"s6JITCQIgWbGJTIatcNivv+RRkekgFzjmWuTOSWtJU=")]
        public extern static void LoadNative(string mFilePath);
        private static bool lockShown = false;
        private static bool nativeLoaded = false;
        private static bool moduleAttached = false;
        /// <summary>
        /// The flag is set before the call, so a LoadNative that throws is not tried again.
        /// </summary>
        internal static void EnsureNativeLoaded()
        {
            if (!nativeLoaded)
            {
                nativeLoaded = true;
                LoadNative(Assembly.GetExecutingAssembly().Location);
            }
        }
        internal static void ReportResult(bool mResult)
        {
        }
        /// <summary>
        /// Replaces each character with 255 minus its low byte. For example, 'A' (65) becomes
        /// (char)190. The byte cast drops the high byte of any character above 255.
        /// </summary>
        internal static string InvertChars(string loadpath)
        {
            string regkey = "";
            for (int i = 0; i < loadpath.Length; i++)
                regkey += (char)(255 - (byte)loadpath[i]);

            return regkey;
        }
        /// <summary>
        /// Decodes Base64 to bytes, then reads them as UTF-16LE. For example, "QQA=" gives bytes 41
        /// 00, which is "A". Invalid Base64 throws FormatException.
        /// </summary>
        internal static string DecodeUnicodeBase64(string loadpath)
        {
            byte[] bb = Convert.FromBase64String(loadpath);
            string regkey = Encoding.Unicode.GetString(bb, 0, bb.Length);
            return regkey;
        }

        internal static void ShowLockMessage()
        {
            // The flag is set before showing, so even a failed show is not retried. Exceptions
            // from MessageBox are swallowed.
            if (!lockShown)
            {
                lockShown = true;
                try
                {
                    MessageBox.Show("", "Lock System");
                }
                catch
                {
                }
            }
        }
        internal static void AttachToModule()
        {
            if (!moduleAttached)
            {
                moduleAttached = true;
                string mm = Assembly.GetExecutingAssembly().Location.ToString();
                int bm = 0;
                Process tt = Process.GetCurrentProcess();
                // The comparison is exact and case-sensitive. If no module matches, no native
                // initialiser is called.
                for (int i = 0; i < tt.Modules.Count; i++)
                {
                    try
                    {
                        if (tt.Modules[i].FileName.ToString() == mm.ToString())
                        {
                            // ToInt32 takes the module's base address as a 32-bit value for the
                            // native call.
                            bm = tt.Modules[i].BaseAddress.ToInt32();
                            try
                            {
                                bool rt = InitNative(mm, bm);
                            }
                            catch (DllNotFoundException)
                            {
                                try
                                {
                                    // Tried only when the first call throws DllNotFoundException.
                                    // Other exceptions propagate to the outer handler.
                                    bool ss = InitNativeAlt(mm, bm);
                                }
                                catch (DllNotFoundException)
                                {
                                    try
                                    {
                                        System.Windows.Forms.MessageBox.Show("Can't find native library!  Please install the  native library to your local directory or to your system(32) directory.", "'Reader_nat.dll' not found!");
                                        // Exit asks the application's forms to close, and DoEvents
                                        // then pumps pending messages so the close can proceed.
                                        System.Windows.Forms.Application.Exit();
                                        System.Windows.Forms.Application.DoEvents();

                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            // Stops at the first matching module, so the initialiser runs once.
                            break;
                        }
                    }
                    catch (DllNotFoundException)
                    {

                    }
                }
            }
        }

    }
}
