using System.Runtime.InteropServices;
namespace NetBox.Console6.SupportCommunications.ReaderDevice.Reader
{
    /// <summary>
    /// Thin wrappers over TERMB.dll. By the SDK comments, a return of 1 means success, 0 from
    /// Authenticate means no card, and negative values are errors.
    /// </summary>
    public sealed class win32Bridge
    {
        /// <summary>
        /// 初始化读卡器
        /// </summary>
        [DllImport("TERMB.dll")]
        internal static extern int InitComm(int port);

        /// <summary>
        /// 关闭读卡器
        /// </summary>
        [DllImport("TERMB.dll")]
        internal static extern int CloseComm();

        /// <summary>
        /// 卡认证（二级证）
        /// 返回:1 成功 , 0 无卡 , 负数 错误
        /// </summary>
        [DllImport("TERMB.dll")]
        internal static extern int Authenticate();

        /// <summary>
        /// 读卡片内容（二级证）
        /// 输入: 1 读文字信息 2 读文字、图片信息 3 读文字、指纹信息 4 读文字、图片、指纹信息
        ///       5 读头像、指纹信息 6 读头像信息
        /// 输出:返回 1 成功
        /// </summary>
        [DllImport("TERMB.dll")]
        internal static extern int Read_Content(int active);
        /// <summary>
        /// 获取设备ID
        /// </summary>
        [DllImport("TERMB.dll")]
        internal static extern string GetSAMID();
    }


}
