/*
 * Declares the native routine that decodes a card's raw photo file into a bitmap. GetIDHeadName
 * calls it with the file path and 0.
 */
using System.Runtime.InteropServices;

namespace NetBox.Console6.SupportCommunications.ReaderDevice.Reader
{
    public sealed class win32BMPUnCoder
    {
        /// 头像解码
        [DllImport("WltRS.dll")]
        internal static extern int GetBmp(string FileName, int intf);
    }

}
