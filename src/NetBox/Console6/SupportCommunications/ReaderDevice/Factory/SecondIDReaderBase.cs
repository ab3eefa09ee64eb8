using System;

namespace NetBox.Console6.SupportCommunications.ReaderDevice.Factory
{
    /// <summary>
    /// Base of the second-generation ID card readers: a host opens one, handles OnRead for each card
    /// and closes it.
    /// </summary>
    public abstract class SecondIDReaderBase
    {
        public abstract event SecondIDReaderEventHandler OnRead;

        public abstract void Open();

        public abstract void Close();

        public abstract SecondIDReaderStatus ReaderStatus { get; }

        public abstract string ReaderID { get; }

        public abstract void SetDLLImportPath();

        public abstract string GetRidPictureDirect();
    }

    public delegate void SecondIDReaderEventHandler(object sender, SecondIDReaderEventArgs e);

    /// <summary>
    /// One card read: the holder's fields, the country and the photo as JPEG bytes (null when none).
    /// </summary>
    public class SecondIDReaderEventArgs : EventArgs
    {
        public string Address { get; set; }
        public string Birthday { get; set; }
        public string CertificateNo { get; set; }
        public string Name { get; set; }
        public string NewAddress { get; set; }
        public string Race { get; set; }
        public int Sex { get; set; }
        public string Signer { get; set; }
        public string ValidityEnd { get; set; }
        public string ValidityStart { get; set; }
        public string CountryName { get; set; }
        public byte[] Picture { get; set; }
    }

    public enum SecondIDReaderStatus
    {
        Ready,
        NotInit,
        NoDevice,
        Error,
        Busy,
        Unknown,
    }
}
