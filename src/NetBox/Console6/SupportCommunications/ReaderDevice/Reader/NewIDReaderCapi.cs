/*
 * Runs a background loop that polls an ID card reader and turns each successful read into a
 * SencondIDReaderEntity plus a photo path, which it hands to a registered callback. InitDevice
 * opens the port, sets the loop flag and starts the polling thread; UnInitDevice clears the flag
 * and closes the port. Each pass of the loop authenticates the card and reads its text and photo.
 * GetInfo then parses the text file the native reader leaves behind, and GetIDHeadName turns the
 * raw photo into a bitmap. The flag and the callback are the state shared between the caller's
 * thread and the polling thread.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;
namespace NetBox.Console6.SupportCommunications.ReaderDevice.Reader
{
    /// <summary>
    /// Invoked on the polling thread, not on the thread that called InitDevice or SetCallback.
    /// </summary>
    internal delegate void TMessageCallBack(Enum_ReaderError mError, SencondIDReaderEntity mCardInfo, string mIDHeadPicFileName);

    public sealed class SGIDCapiBridgeToZhongDun
    {
        /// <summary>
        /// Kept as an int, so values from Enum_ReaderError and Enum_ReaderStatus can both be stored
        /// here. It starts at R_STATUS_NOT_INIT (2).
        /// </summary>
        private int mInitState = (int)Enum_ReaderStatus.R_STATUS_NOT_INIT;
        /// <summary>
        /// Loop condition for ReadIDCard: written by InitDevice and UnInitDevice, read by the
        /// polling thread.
        /// </summary>
        private bool mReadIDInfo = false;
        /// <summary>
        /// While this is null the loop still reads cards but discards each result.
        /// </summary>
        private TMessageCallBack mMessageCall;
        internal int InitDevice(Enum_ReaderPortType portType)
        {
            // InitComm is given the fixed port 1001; only a return of 1 is treated as success
            // here, any other return leaves the reader not initialised.
            int mExitCode = win32Bridge.InitComm(1001);
            if (mExitCode == 1)
            {
                // Stores 0, which GetDeviceState casts back to R_STATUS_OK.
                mInitState = (int)Enum_ReaderError.R_ERROR_NO_ERROR;
            }
            else
            {
                mInitState = (int)Enum_ReaderStatus.R_STATUS_NOT_INIT;
            }
            // The polling thread starts whatever InitComm returned, and each call to InitDevice
            // starts another thread.
            mReadIDInfo = true;
            Thread thread = new Thread(ReadIDCard);
            thread.Start();
            return mInitState;
        }
        internal void UnInitDevice()
        {
            // The loop sees this only at its next check, after the current pass and its 100 ms
            // sleep. CloseComm runs straight away without waiting for the thread.
            mReadIDInfo = false;
            win32Bridge.CloseComm();
        }
        internal string GetDeviceID()
        {
            return win32Bridge.GetSAMID();
        }
        internal void SetCallback(TMessageCallBack mReaderMessage)
        {
            mMessageCall = mReaderMessage;
        }
        internal Enum_ReaderStatus GetDeviceState()
        {
            return (Enum_ReaderStatus)mInitState;
        }
        internal void ReadIDCard()
        {
            string mIDHeadPicFileName;
            while (mReadIDInfo)
            {
                int mRetCode = win32Bridge.Authenticate();
                // Mode 2 asks for both the text and the photo. It is called even when Authenticate
                // did not return 1.
                int mOper = win32Bridge.Read_Content(2);
                SencondIDReaderEntity mCardInfo = null;
                // A card is handled only when both native calls return 1. Any other result is
                // silently retried on the next pass.
                if (mRetCode == 1 && mOper == 1)
                {
                    mCardInfo = GetInfo();
                    mIDHeadPicFileName = GetIDHeadName();
                    if (mMessageCall != null && mCardInfo != null)
                    {
                        mMessageCall(Enum_ReaderError.R_ERROR_NO_ERROR, mCardInfo, mIDHeadPicFileName);
                    }
                }
                // Limits polling to about ten passes per second.
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Deletes the previous card's bitmap, decodes the raw photo file in the run directory into
        /// a bitmap, then deletes the raw file so the next card cannot reuse it. Returns "" when no
        /// bitmap exists.
        /// </summary>
        private string GetIDHeadName()
        {
            string mCurrDir = NetBox.Console6.SupportComponents.Common.Helper.RunPathHelper.RunDir;
            string mBmpPath = Path.Combine(mCurrDir, ReaderSupport.ReaderHelper.DecodeUnicodeBase64(@"eABwAC4AdwBsAHQA"));
            string mPicFileName = Path.Combine(mCurrDir, ReaderSupport.ReaderHelper.DecodeUnicodeBase64(@"eABwAC4AYgBtAHAA"));
            File.Delete(mPicFileName);
            if(File.Exists(mBmpPath))
            {
                // GetBmp's return code is not checked. Whether the bitmap now exists is tested
                // below instead.
                win32BMPUnCoder.GetBmp(mBmpPath, 0);
                try
                {
                    File.Delete(mBmpPath);
                }
                catch
                {
                }
            }
            if (!File.Exists(mPicFileName))
            {
                mPicFileName = "";
            }
            return mPicFileName;
        }
        private SencondIDReaderEntity GetInfo()
        {
            SencondIDReaderEntity mReaderEntity = new SencondIDReaderEntity();
            // This path has no directory, so it resolves against the process's current directory,
            // unlike the photo paths, which use RunDir.
            string mTxtPath = ReaderSupport.ReaderHelper.DecodeUnicodeBase64(@"dwB6AC4AdAB4AHQA");
            // The fields are read in sequence from fixed-width UTF-16 slots, so their order and
            // byte counts must match the file. For example, Name takes 30 bytes (15 chars) and the
            // 4 bytes after Sex are skipped. The slots total 220 bytes.
            using (FileStream mStream = File.OpenRead(mTxtPath))
            {
                mReaderEntity.Name = FormatClean(mStream, 30);
                mReaderEntity.Sex = FormatClean(mStream, 2);
                FormatClean(mStream, 4);
                mReaderEntity.Birthday = FormatClean(mStream, 16);
                mReaderEntity.Address = FormatClean(mStream, 35 * 2);
                mReaderEntity.CertificateNo = FormatClean(mStream, 36);
                mReaderEntity.Signer = FormatClean(mStream, 30);
                mReaderEntity.ValidityStart = FormatClean(mStream, 16);
                mReaderEntity.ValidityEnd = FormatClean(mStream, 16);
            }
            return mReaderEntity;
        }

        /// <summary>
        /// Reads mLength bytes from the stream's current position and decodes them as UTF-16LE, so
        /// the stream advances by one field. For example, a length of 2 yields one character.
        /// </summary>
        private string FormatClean(FileStream mReaderStream,int mLength)
        {
            string mReaderString = "";
            UnicodeEncoding mUNcoder = new UnicodeEncoding();
            byte[] mDataArrayReader = new byte[mLength];
            mReaderStream.Read(mDataArrayReader, 0, mLength);
            string mByteToString = mUNcoder.GetString(mDataArrayReader);
            mReaderString = string.IsNullOrEmpty(mByteToString) ? mByteToString : mByteToString.Trim();
            return mReaderString;
        }
    }





    /// <summary>
    /// Laid out sequentially with Unicode strings so it can be marshalled from the pointer passed
    /// to Win32.CallbackProc. ByValTStr sizes count characters including the terminator:
    /// CertificateNo's 19 holds 18 characters, matching the 36-byte slot GetInfo reads. GetInfo
    /// never sets NewAddress or Race.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    public class SencondIDReaderEntity
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
        public string Address;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public string Birthday;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 19)]
        public string CertificateNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 142)]
        public string NewAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string Race;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string Sex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Signer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public string ValidityEnd;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public string ValidityStart;
    }
}
