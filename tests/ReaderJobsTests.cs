/*
 * Tests drive SencondIDReader_Compatible against a device folder named in SGIDCAPI_STUB_DIR, with
 * the SAM ID taken from SGIDCAPI_STUB_ID. OnRead keeps the last event in read. ReadCard publishes
 * card.txt and waits until the reader removes it, and the assertions then read the event straight
 * away. Log checks look only at text appended after a recorded length. Dispose closes the reader
 * and restores the path variable and the working directory, since Open changes both process-wide.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using NetBox.Console6.SupportCommunications.ReaderDevice.Factory;
using NetBox.Console6.SupportCommunications.ReaderDevice.Reader;
using Xunit;
using static ReaderSupport.ReaderHelper;

/// <summary>
/// The reader's jobs through SencondIDReader_Compatible and the SGIDCapi stand-in, whose device is a
/// folder that takes card.txt and photo.bmp.
/// </summary>
public class ReaderJobsTests : IDisposable
{
    /// <summary>
    /// This is the same file LogWriter appends to: Console6.log in the domain's base directory.
    /// </summary>
    static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Console6.log");
    readonly string device = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    /// <summary>
    /// Open prefixes this variable with the driver folder, so the old value is kept for Dispose to
    /// restore.
    /// </summary>
    readonly string oldPath = Environment.GetEnvironmentVariable(VendorSettingTests.PathVariable);
    readonly string oldDirectory = Environment.CurrentDirectory;
    readonly SencondIDReader_Compatible reader = new SencondIDReader_Compatible();
    SecondIDReaderEventArgs read;

    public ReaderJobsTests()
    {
        Directory.CreateDirectory(device);
        Environment.SetEnvironmentVariable("SGIDCAPI_STUB_DIR", device);
        Environment.SetEnvironmentVariable("SGIDCAPI_STUB_ID", "SAM-0042");
        // read stays null until a card is delivered, which test 421 relies on.
        reader.OnRead += (sender, e) => read = e;
    }

    public void Dispose()
    {
        reader.Close();
        Environment.SetEnvironmentVariable(VendorSettingTests.PathVariable, oldPath);
        Environment.CurrentDirectory = oldDirectory;
        Directory.Delete(device, true);
    }

    /// <summary>
    /// Saves an 8×10 BMP with one red pixel; the reader is expected to hand it on as JPEG bytes.
    /// </summary>
    static void SaveBitmap(string path)
    {
        using (var bitmap = new Bitmap(8, 10))
        {
            bitmap.SetPixel(1, 1, Color.Red);
            bitmap.Save(path, ImageFormat.Bmp);
        }
    }

    /// <summary>Puts a card on the reader and waits until the reader has taken it.</summary>
    void ReadCard(string text)
    {
        string card = Path.Combine(device, "card.txt");
        File.WriteAllText(card + ".tmp", text);
        // Writing to .tmp and then moving the file means the reader never sees a half-written
        // card.txt.
        File.Move(card + ".tmp", card);
        // The loop polls at most 100 × 50 ms, which is 5 seconds, before the assertion fails.
        for (int i = 0; i < 100 && File.Exists(card); i++)
            Thread.Sleep(50);
        Assert.False(File.Exists(card));
    }

    static int LogLength()
    {
        // Returns 0 when no log exists yet, so LogSince then returns the whole file.
        return File.Exists(LogFile) ? File.ReadAllText(LogFile).Length : 0;
    }

    static string LogSince(int length)
    {
        // Returns only the text appended since the given length, on the assumption that the file
        // has only grown in between.
        return File.ReadAllText(LogFile).Substring(length);
    }

    [Fact]
    public void OpenRemovesLeftoverLibrariesAndMakesTheReaderReady()
    {
        string work = Path.Combine(device, "work");
        Directory.CreateDirectory(work);
        // The leftover files are created by relative name in this working directory, and Open is
        // expected to delete them from it.
        Environment.CurrentDirectory = work;
        string[] leftovers = { "VwBsAHQAUgBTAC4AZABsAGwA", "UwBkAHQAYQBwAGkALgBkAGwAbAA=", "QQBWAEUATwBDAGEAbQBTAEQASwAuAGQAbABsAA==" };
        foreach (string name in leftovers)
            File.WriteAllText(DecodeUnicodeBase64(name), "");
        Assert.Equal(SecondIDReaderStatus.NotInit, reader.ReaderStatus);
        Assert.Equal("", reader.ReaderID);

        reader.Open();

        foreach (string name in leftovers)
            Assert.False(File.Exists(DecodeUnicodeBase64(name)));
        string driverDir = Environment.GetEnvironmentVariable(VendorSettingTests.DriverVariable);
        // After Open, the path variable must begin with the folder held in the driver variable.
        Assert.StartsWith(driverDir, Environment.GetEnvironmentVariable(VendorSettingTests.PathVariable));
        Assert.Equal(SecondIDReaderStatus.Ready, reader.ReaderStatus);
        Assert.Equal("SAM-0042", reader.ReaderID);
    }

    [Fact]
    public void OpenWithoutDeviceLogsTheFailureAndRegistersNothing()
    {
        // Pointing the device at a folder that does not exist makes Open report NoDevice and log
        // an ERROR line.
        Environment.SetEnvironmentVariable("SGIDCAPI_STUB_DIR", Path.Combine(device, "unplugged"));
        int logged = LogLength();

        reader.Open();

        Assert.Equal(SecondIDReaderStatus.NoDevice, reader.ReaderStatus);
        Assert.Equal("", reader.ReaderID);
        Assert.Contains("ERROR\t" + DecodeUnicodeBase64("HVLLWRZTjE7jTsGL+lEZlSgA"), LogSince(logged));
    }

    [Fact]
    public void ReadCardRaisesOnReadWithTheHoldersFieldsAndJpegPhoto()
    {
        reader.Open();
        SaveBitmap(Path.Combine(device, "photo.bmp"));

        // Values padded with spaces, such as " Zhang San ", are expected trimmed, an empty
        // NewAddress stays "", and Sex arrives as the int 1.
        ReadCard("Name= Zhang San \nSex=" + DecodeUnicodeBase64("MQA=") + "\nAddress= 1 Main Street \nBirthday=19800101\n" +
                 "CertificateNo=110101198001010011\nNewAddress=\nRace=Han\nSigner=Police\nValidityStart=20200101\nValidityEnd=20400101\n");

        Assert.Equal("Zhang San", read.Name);
        Assert.Equal("1 Main Street", read.Address);
        Assert.Equal(1, read.Sex);
        Assert.Equal("19800101", read.Birthday);
        Assert.Equal("110101198001010011", read.CertificateNo);
        Assert.Equal("", read.NewAddress);
        Assert.Equal("Han", read.Race);
        Assert.Equal("Police", read.Signer);
        Assert.Equal("20200101", read.ValidityStart);
        Assert.Equal("20400101", read.ValidityEnd);
        // CountryName is not in the card text, so the reader must supply it itself.
        Assert.Equal(DecodeUnicodeBase64("QwBIAE4A"), read.CountryName);
        // The JPEG start-of-image marker FF D8 shows the BMP was re-encoded, and the source file
        // is consumed.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { read.Picture[0], read.Picture[1] });
        Assert.False(File.Exists(Path.Combine(device, "photo.bmp")));
    }

    [Fact]
    public void CardWithoutPhotoTakesTheVendorPictureFileElseNone()
    {
        reader.Open();
        // When the device has no photo, a bitmap at the vendor picture path is used instead and is
        // then removed.
        string vendorPicture = reader.GetRidPictureDirect();
        SaveBitmap(vendorPicture);

        ReadCard("Name=Li Si\nSex=2\n");
        Assert.Equal(0, read.Sex);
        Assert.NotNull(read.Picture);
        Assert.False(File.Exists(vendorPicture));

        // The second card, with no photo anywhere, gets a null Picture, because the vendor file
        // was consumed by the first read.
        ReadCard("Name=Wang Wu\n");
        Assert.Equal("Wang Wu", read.Name);
        Assert.Null(read.Picture);
    }

    [Fact]
    public void UnreadableCardRaisesNoEventAndLogsTheError()
    {
        reader.Open();
        int logged = LogLength();

        // A card with no Name raises no event, and the error is logged with R_ERROR_UNKNOWN_CARD.
        ReadCard("Sex=1\n");

        Assert.Null(read);
        Assert.Contains(string.Format(DecodeUnicodeBase64("1I/eVjxQOgB7ADAAfQA="), Enum_ReaderError.R_ERROR_UNKNOWN_CARD), LogSince(logged));
    }

    [Fact]
    public void CloseCancelsTheReader()
    {
        reader.Open();

        // Dispose closes again afterwards, so this test also requires a second Close to pass
        // without throwing.
        reader.Close();

        Assert.Equal(SecondIDReaderStatus.NotInit, reader.ReaderStatus);
        Assert.Equal("", reader.ReaderID);
    }
}
