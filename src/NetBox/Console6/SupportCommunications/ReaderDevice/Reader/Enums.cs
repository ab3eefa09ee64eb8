/*
 * Status and error codes for a card reader, the port kinds it can open, and a list of supported
 * reader makers. R_STATUS_OK and R_ERROR_NO_ERROR are both 0, so a value stored from one enum
 * reads back as the other.
 */
namespace NetBox.Console6.SupportCommunications.ReaderDevice.Reader
{
    public enum Enum_ReaderPortType
    {
        /// <summary>
        /// Starts at 1, so USB is 2. An integer of 0 maps to no member.
        /// </summary>
        PORT_TYPE_COM = 1,
        PORT_TYPE_USB,
    }
    public enum Enum_ReaderStatus
    {
        R_STATUS_OK = 0,
        R_STATUS_NO_DEVICE,
        R_STATUS_NOT_INIT,
        R_STATUS_BUSY,
        R_STATUS_ERROR,
    }
    public enum Enum_ReaderError
    {
        R_ERROR_NO_ERROR = 0,
        R_ERROR_NOT_INIT,
        R_ERROR_NO_CARD,
        R_ERROR_UNKNOWN_CARD,
        R_ERROR_TIMEOUT,
        R_ERROR_DEVICE_ERROR,
        R_ERROR_CARD_AUTH_FAIL,
        R_ERROR_DEVICE_AUTH_FAIL,
        R_ERROR_OPERATION_NOT_SUPPORT,
        R_ERROR_UNKNOWN_ERROR
    }
    public enum Enum_FactoryCode
    {
        F_ShenSi = 0,
        F_XiGan,
        F_HuaShi,
        F_ZhongDun,
        F_GuoTeng,
        F_PuTian,
        F_DingShi,
        F_XinZhongXin,
        F_YinAn,
        F_HuaXu,
        F_XinZhongXinCOM,
        F_ChangMao,
        F_JingLun,
        F_KuaiZhengTong
    }
}
