/*
 * Wraps a native identity-card reader library behind the SecondIDReaderBase contract. Open deletes
 * three files, puts a per-model driver folder into an environment variable, starts the native
 * reader over USB and registers SerialDataReceived as its callback. Each callback unmarshals a
 * card record, copies its fields into event arguments, attaches the card picture read from disk
 * and raises OnRead. One app setting code picks the driver folder, the model name used in log
 * messages and the fallback picture file. All three switches on that code must be kept in step
 * when a code is added.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using NetBox.Console6.SupportCommunications.ReaderDevice.Factory;
using NetBox.Console6.SupportComponents.Common.Log;

namespace NetBox.Console6.SupportCommunications.ReaderDevice.Reader
{
    /// <summary>
    /// 二代证阅读器 兼容所有型号
    /// </summary>
    public class SencondIDReader_Compatible : SecondIDReaderBase
    {
        /// <summary>
        /// 读卡事件
        /// </summary>
        private SecondIDReaderEventHandler readerEventHandler;
        /// <summary>
        /// 数据接收回调
        /// </summary>
        private Win32.CallbackProc callbackProc;
        /// <summary>
        /// Holds the last model name computed by ShieldReaderModel. It is used only to add the
        /// model to log contexts and is written nowhere else.
        /// </summary>
        private string shieldReaderModel = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        public SencondIDReader_Compatible()
        {

        }

        /// <summary>
        /// Both accessors are marked Synchronized, so they lock on this instance. Concurrent
        /// subscribe and unsubscribe calls therefore cannot lose a handler while the delegate is
        /// combined or removed.
        /// </summary>
        public override event SecondIDReaderEventHandler OnRead
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                readerEventHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                readerEventHandler -= value;
            }
        }

        /// <summary>
        /// 打开读卡机
        /// </summary>
        public override void Open()
        {
            // Open returns nothing to its caller: init failures and any exception are only logged.
            // Callers learn whether the reader started through ReaderStatus.
            try
            {
                // Each of the three files is deleted only if it exists at a path relative to the
                // current working directory. A failure here is logged at debug level and does not
                // stop the init below.
                try
                {
                    if (File.Exists(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("VwBsAHQAUgBTAC4AZABsAGwA")))
                    {
                        File.Delete(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("VwBsAHQAUgBTAC4AZABsAGwA"));
                    }
                    if (File.Exists(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("UwBkAHQAYQBwAGkALgBkAGwAbAA=")))
                    {
                        File.Delete(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("UwBkAHQAYQBwAGkALgBkAGwAbAA="));
                    }
                    if (File.Exists(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("QQBWAEUATwBDAGEAbQBTAEQASwAuAGQAbABsAA==")))
                    {
                        File.Delete(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("QQBWAEUATwBDAGEAbQBTAEQASwAuAGQAbABsAA=="));
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.WriteDebug(ex.Message, ReaderSupport.ReaderHelper.DecodeUnicodeBase64("IFJklg6fxov7i2FTaFaHZfZO"));
                }

                // The search path must be set before the init, because that is the first call that
                // loads the native library; after it loads, changing the path has no effect on
                // which vendor library is used.
                SetDLLImportPath();
                // The port type is fixed to USB, and the integer return code is the only success
                // signal from the native init.
                int nReturn = Win32.SGIDCReader_init(Enum_ReaderPortType.PORT_TYPE_USB);

                // Zero from the init means success; any other value is logged with the code and no
                // callback is registered, so no read events are raised.
                if (nReturn == 0)
                {
                    // The delegate is kept in a field so it stays reachable while native code may
                    // call it. A delegate held only by a local could be garbage collected while
                    // the library still holds its function pointer.
                    callbackProc = new Win32.CallbackProc(SerialDataReceived);
                    Win32.SGIDCReader_set_callback(callbackProc);
                    // The beep sounds only after a successful init. A failed init is silent and
                    // leaves only the log entry.
                    Console.Beep();
                }
                else
                {
                    // The log context includes ShieldReaderModel, which re-reads and parses the
                    // app setting at this point.
                    LogWriter.WriteError(new Exception(string.Format(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("HVLLWRZTjE7jTsGL+4thU2hWDP/Uj95WPFA6AHsAMAB9AA=="), nReturn)),
                        ReaderSupport.ReaderHelper.DecodeUnicodeBase64("HVLLWRZTjE7jTsGL+lEZlSgA") + ShieldReaderModel + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("KQA="));
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteError(ex, ReaderSupport.ReaderHelper.DecodeUnicodeBase64("HVLLWRZTjE7jTsGL+lEZlSgA") + ShieldReaderModel + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("KQA="));
            }
        }

        /// <summary>
        /// 关闭读卡机
        /// </summary>
        public override void Close()
        {
            try
            {
                // Cleanup is called whether or not Open succeeded. The stored callback delegate is
                // not cleared, and exceptions from the native call are logged, not rethrown.
                Win32.SGIDCReader_cleanup();
            }
            catch (Exception ex)
            {
                LogWriter.WriteError(ex, ReaderSupport.ReaderHelper.DecodeUnicodeBase64("c1HtlYxO407Bi/pRGZUoAA==") + ShieldReaderModel + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("KQA="));
            }
        }

        /// <summary>
        /// 接受数据回调方法
        /// </summary>
        protected void SerialDataReceived(Enum_ReaderError readerError, IntPtr pData, string pictureFileName)
        {
            try
            {
                // The record is unmarshalled before the error code is checked. An unusable pointer
                // therefore throws even on the error path; it ends in the outer catch and no event
                // is raised.
                SencondIDReaderEntity readerModel = (SencondIDReaderEntity)Marshal.PtrToStructure(pData, typeof(SencondIDReaderEntity));

                if (readerError == Enum_ReaderError.R_ERROR_NO_ERROR)
                {
                    // Text fields are trimmed before they reach subscribers. ValidityStart and
                    // ValidityEnd are copied as received.
                    SecondIDReaderEventArgs sencondIDReaderEventArgs = new SecondIDReaderEventArgs();
                    sencondIDReaderEventArgs.Address = readerModel.Address.Trim();
                    sencondIDReaderEventArgs.Birthday = readerModel.Birthday.Trim();
                    sencondIDReaderEventArgs.CertificateNo = readerModel.CertificateNo.Trim();
                    sencondIDReaderEventArgs.Name = readerModel.Name.Trim();
                    sencondIDReaderEventArgs.NewAddress = readerModel.NewAddress.Trim();
                    sencondIDReaderEventArgs.Race = readerModel.Race.Trim();
                    // Sex becomes 1 when the raw, untrimmed value equals either of two encoded
                    // strings, and 0 for any other value, including an empty one.
                    sencondIDReaderEventArgs.Sex = (readerModel.Sex.Equals(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("N3U=")) || readerModel.Sex.Equals(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("MQA="))) ? 1 : 0;
                    sencondIDReaderEventArgs.Signer = readerModel.Signer.Trim();
                    sencondIDReaderEventArgs.ValidityEnd = readerModel.ValidityEnd;
                    sencondIDReaderEventArgs.ValidityStart = readerModel.ValidityStart;
                    // CountryName is a constant and is not taken from the card record.
                    sencondIDReaderEventArgs.CountryName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("QwBIAE4A");
                    // When no picture file can be found this is null, and the event is still
                    // raised with a null Picture.
                    sencondIDReaderEventArgs.Picture = GetByteDataByPicturePath(pictureFileName);
                    // Subscribers run on whatever thread the native library uses for its callback.
                    // An exception thrown by a handler is caught below and logged, so it never
                    // propagates back into native code.
                    if (readerEventHandler != null)
                    {
                        readerEventHandler(this, sencondIDReaderEventArgs);
                    }
                }
                else
                {
                    // A read error is formatted into the log message with its enum value.
                    // Subscribers are not told about failed reads.
                    LogWriter.WriteError(new Exception(string.Format(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("1I/eVjxQOgB7ADAAfQA="), readerError)),
                        ReaderSupport.ReaderHelper.DecodeUnicodeBase64("+4vWU4xO407Bi/pRGZUoAA==") + ShieldReaderModel + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("KQA="));
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteError(ex, ReaderSupport.ReaderHelper.DecodeUnicodeBase64("+4vWU4xO407Bi/pRGZUoAA==") + ShieldReaderModel + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("KQA="));
            }
        }

        /// <summary>
        /// 获取图片的字节码
        /// </summary>
        /// <param name="pictureFilePath">获取图片的路径</param>
        /// <returns>图片的字节码</returns>
        private byte[] GetByteDataByPicturePath(string pictureFilePath)
        {
            byte[] btData = null;

            // A null or missing path from the callback falls back to the fixed per-model picture
            // location. For codes without a picture name that location is an empty string,
            // File.Exists returns false and the method returns null.
            if (pictureFilePath == null || !File.Exists(pictureFilePath))
            {
                pictureFilePath = GetRidPictureDirect();
            }

            if (File.Exists(pictureFilePath))
            {
                // If the file is not a valid image, the Bitmap constructor throws. The exception
                // is not caught here, so SerialDataReceived logs it and raises no event.
                using (MemoryStream ms = new MemoryStream())
                {
                    // The Bitmap is disposed before the delete below, because GDI+ keeps the
                    // source file open while the Bitmap lives. The image is re-encoded as JPEG
                    // whatever its source format, so a .bmp input yields JPEG bytes.
                    using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(pictureFilePath))
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        btData = ms.ToArray();
                    }

                    // Deleting the picture after it is read means a later card cannot pick up this
                    // image through the fallback path. A failed delete is only logged, and the
                    // bytes already read are still returned.
                    try
                    {
                        File.Delete(pictureFilePath);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteError(ex,
                            ReaderSupport.ReaderHelper.DecodeUnicodeBase64("IFJkloxO407Bi2dxR3L6URmVKAA=") + ShieldReaderModel + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("KQA="));
                    }
                }
            }

            return btData;
        }

        /// <summary>
        /// 阅读器状态
        /// </summary>
        public override SecondIDReaderStatus ReaderStatus
        {
            get
            {
                // The native status is queried on every get, so nothing is cached. Any status
                // without a case maps to Unknown.
                Enum_ReaderStatus nStatus = Win32.SGIDCReader_get_device_status();
                switch (nStatus)
                {
                    case Enum_ReaderStatus.R_STATUS_OK:
                        return SecondIDReaderStatus.Ready;
                    case Enum_ReaderStatus.R_STATUS_NOT_INIT:
                        return SecondIDReaderStatus.NotInit;
                    case Enum_ReaderStatus.R_STATUS_NO_DEVICE:
                        return SecondIDReaderStatus.NoDevice;
                    case Enum_ReaderStatus.R_STATUS_ERROR:
                        return SecondIDReaderStatus.Error;
                    case Enum_ReaderStatus.R_STATUS_BUSY:
                        return SecondIDReaderStatus.Busy;
                    default:
                        return SecondIDReaderStatus.Unknown;
                }
            }
        }

        /// <summary>
        /// 阅读器ID
        /// </summary>
        public override string ReaderID
        {
            get
            {
                // The buffer has a capacity of 32 characters for the native call to fill. Any
                // nonzero return yields an empty string rather than an exception.
                StringBuilder deviceId = new StringBuilder(32);
                int nRet = Win32.SGIDCReader_get_device_id(deviceId);

                if (nRet == 0)
                {
                    return deviceId.ToString();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// 阅读器型号..
        /// </summary>
        private string ShieldReaderModel
        {
            get
            {
                // The setting is read from configuration on every access. Convert.ToInt16 turns a
                // missing (null) setting into 0, which maps to the first model. A non-numeric
                // value throws FormatException, and one outside the Int16 range throws
                // OverflowException. Because this getter runs inside catch blocks, such an
                // exception leaves the calling method.
                string ShieldReaderCode = ConfigurationManager.AppSettings[ReaderSupport.ReaderHelper.DecodeUnicodeBase64("UwBlAGMAbwBuAGQASQBEAFIAZQBhAGQAZQByAEYAYQBjAHQAbwByAHkAQwBvAGQAZQA=")];

                // The backing field keeps its previous value for codes without a case, such as 10,
                // so an unknown code reports the last name computed, or an empty string the first
                // time.
                switch (Convert.ToInt16(ShieldReaderCode))
                {
                    case 0:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("cVwcTl55HWA=");
                        break;
                    case 1:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("Ck53bf13H2E=");
                        break;
                    case 2:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("8W0zV05Txok=");
                        break;
                    case 3:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("F1OsTi1O/nY=");
                        break;
                    case 4:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("/VZ+gQ==");
                        break;
                    case 5:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("Ck53bW5mKVk=");
                        break;
                    case 6:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("8W0zVw6fxos=");
                        break;
                    case 7:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("sGUtTrBl");
                        break;
                    case 8:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("9pSJWw==");
                        break;
                    case 9:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("TlPtZQ==");
                        break;
                    case 11:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("F1OsTgxmOI0=");
                        break;
                    case 12:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("vnwmTw==");
                        break;
                    case 13:
                        shieldReaderModel = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("61/BixqQ");
                        break;
                }

                return shieldReaderModel;
            }
        }

        /// <summary>
        /// 设置DLL文件的加载路径
        /// </summary>
        public override void SetDLLImportPath()
        {
            //进程的根目录查找路径用于进程自己的dll查找，将dll的路径添加到系统环境变量path里
            //添加环境变量 这句话很重要啊
            string path = Environment.GetEnvironmentVariable(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("cABhAHQAaAA="));
            // Each case below appends one more folder name to this common parent. Code 10, and any
            // code without a case, leave driverDir as the parent folder itself.
            string driverDir = System.AppDomain.CurrentDomain.BaseDirectory + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("ZAByAGkAdgBlAHIAXABjAGEAcgBkAHIAZQBhAGQAZQByAFwA");
            string ShieldReaderCode = ConfigurationManager.AppSettings[ReaderSupport.ReaderHelper.DecodeUnicodeBase64("UwBlAGMAbwBuAGQASQBEAFIAZQBhAGQAZQByAEYAYQBjAHQAbwByAHkAQwBvAGQAZQA=")];

            // The code is parsed with the same Int16 rules as in ShieldReaderModel. Case order
            // does not matter because every case ends in break.
            switch (Convert.ToInt16(ShieldReaderCode))
            {
                case 0:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("cwBoAGUAbgBzAGkA");
                    break;
                case 1:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eABpAGcAYQBuAA==");
                    break;
                case 2:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("aAB1AGEAcwBoAGkA");
                    break;
                case 3:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("egBoAG8AbgBnAGQAdQBuAA==");
                    break;
                case 4:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("ZwB1AG8AdABlAG4AZwA=");
                    break;
                case 6:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("ZABpAG4AZwBzAGgAaQA=");
                    break;
                case 5:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("cAB1AHQAaQBhAG4A");
                    break;
                case 7:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eABpAG4AegBoAG8AbgBnAHgAaQBuAA==");
                    break;
                case 8:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eQBpAG4AYQBuAA==");
                    break;
                case 9:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("aAB1AGEAeAB1AA==");
                    break;
                case 11:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("YwBoAGEAbgBnAG0AYQBvAA==");
                    break;
                case 12:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("agBpAG4AZwBsAHUAbgA=");
                    break;
                case 13:
                    driverDir = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("cwBoAGUAbgBzAGkA");
                    break;
            }

            // The driver folder goes before the existing value, joined by an encoded separator, so
            // it is searched ahead of other entries. A null existing value concatenates as empty.
            // Every call prepends again, so repeated Open calls add the folder once more each
            // time.
            string driverPath = driverDir + ReaderSupport.ReaderHelper.DecodeUnicodeBase64("OwA=") + path;
            //workdir写入环境变量参数中。
            System.Environment.SetEnvironmentVariable(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("cABhAHQAaAA="), driverPath);
            // SetEnvironmentVariable without a target changes only this process's environment. The
            // second variable receives the driver folder alone, without the existing value.
            System.Environment.SetEnvironmentVariable(ReaderSupport.ReaderHelper.DecodeUnicodeBase64("YwBvAG4AcwBvAGwAZQBfAHIAZQBhAGQAZQByAGQAcgBpAHYAZQByAF8AcABhAHQAaAA="), driverDir);
        }

        /// <summary>
        /// 存放读卡机图片的路径
        /// </summary>
        public override string GetRidPictureDirect()
        {
            // The fallback picture is looked for in the application base directory, not in the
            // driver folder chosen by SetDLLImportPath.
            string currPath = AppDomain.CurrentDomain.BaseDirectory;
            string PicFileName = "";
            string pictureName = "";
            string ShieldReaderCode = ConfigurationManager.AppSettings[ReaderSupport.ReaderHelper.DecodeUnicodeBase64("UwBlAGMAbwBuAGQASQBEAFIAZQBhAGQAZQByAEYAYQBjAHQAbwByAHkAQwBvAGQAZQA=")];

            // Code 10 has no case, so the name stays empty and the caller's File.Exists check
            // finds no file. Code 13 uses code 0's driver folder, so its picture file too.
            switch (Convert.ToInt16(ShieldReaderCode))
            {
                case 0:
                case 13:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("egBwAC4AYgBtAHAA");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//神盾
                case 1:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//兴南
                case 2:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("egBwAC4AYgBtAHAA");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//华视
                case 3:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//众诚
                case 4:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//国腾
                case 6:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//帝石
                case 5:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//普天
                case 7:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//兴南中杏版本
                case 8:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//益安
                case 9:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//华旭
                case 11:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//长城卫士
                case 12:
                    pictureName = ReaderSupport.ReaderHelper.DecodeUnicodeBase64("eAB4AHgALgBiAG0AcAA=");
                    PicFileName = Path.Combine(currPath, pictureName);
                    break;//金令
            }

            // Returns an empty string, not null, for codes without a case.
            // GetByteDataByPicturePath relies on File.Exists rejecting that empty path.
            return PicFileName;
        }
    }
}
