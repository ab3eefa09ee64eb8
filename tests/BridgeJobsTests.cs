/*
 * Tests drive SGIDCapiBridgeToZhongDun against a reader that is a temporary folder named in
 * TERMB_STUB_DIR. Each test may put a card's fixed-width UTF-16 text file, and optionally a raw
 * photo, into that folder. The callback registered in the constructor stores the error, record and
 * picture path, then sets delivered. Tests wait on that signal with a timeout, so a missing
 * delivery fails the test instead of hanging it. Dispose uninitialises the bridge first, then
 * restores the working directory and deletes the folder and the files the bridge may have left in
 * the run directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NetBox.Console6.SupportCommunications.ReaderDevice.Reader;
using Xunit;
using static ReaderSupport.ReaderHelper;

/// <summary>
/// The TERMB bridge's jobs through the TERMB and WltRS stand-ins, whose reader is a folder holding a
/// card's files.
/// </summary>
public class BridgeJobsTests : IDisposable
{
    static readonly string RunDir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string TextFile = DecodeUnicodeBase64("dwB6AC4AdAB4AHQA");
    static readonly string RawPhoto = DecodeUnicodeBase64("eABwAC4AdwBsAHQA");
    /// <summary>
    /// Bitmap is a full path in the run directory, and the callback is expected to report exactly
    /// this path as the picture file.
    /// </summary>
    static readonly string Bitmap = Path.Combine(RunDir, DecodeUnicodeBase64("eABwAC4AYgBtAHAA"));
    /// <summary>
    /// Each test instance gets its own GUID-named folder, so cards from one case are never seen by
    /// another.
    /// </summary>
    readonly string device = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly string oldDirectory = Environment.CurrentDirectory;
    readonly SGIDCapiBridgeToZhongDun bridge = new SGIDCapiBridgeToZhongDun();
    readonly ManualResetEventSlim delivered = new ManualResetEventSlim();
    /// <summary>
    /// The field starts as unknown error, so NO_ERROR can only be observed if the callback actually
    /// ran.
    /// </summary>
    Enum_ReaderError error = Enum_ReaderError.R_ERROR_UNKNOWN_ERROR;
    SencondIDReaderEntity card;
    string picture;

    public BridgeJobsTests()
    {
        Directory.CreateDirectory(device);
        // The variable is set before any InitDevice call; test 241 repoints it at a missing folder
        // to make the reader absent.
        Environment.SetEnvironmentVariable("TERMB_STUB_DIR", device);
        Environment.CurrentDirectory = RunDir;
        // The fields are written before Set, so once Wait returns the test reads the values of
        // that delivery.
        bridge.SetCallback((readerError, info, pictureFile) =>
        {
            error = readerError;
            card = info;
            picture = pictureFile;
            delivered.Set();
        });
    }

    public void Dispose()
    {
        // Uninitialising comes before deleting the folder so that no poll runs against a directory
        // that is being removed.
        bridge.UnInitDevice();
        Environment.CurrentDirectory = oldDirectory;
        Directory.Delete(device, true);
        File.Delete(Path.Combine(RunDir, TextFile));
        File.Delete(Bitmap);
    }

    /// <summary>
    /// Pads the text with spaces to bytes/2 characters, and UTF-16 gives two bytes per character.
    /// For example, Field("Zhang San", 30) pads 9 characters to 15, which yields 30 bytes. PadRight
    /// never shortens, so longer text widens the field.
    /// </summary>
    static byte[] Field(string text, int bytes)
    {
        return Encoding.Unicode.GetBytes(text.PadRight(bytes / 2));
    }

    /// <summary>Puts a card's text file and, unless withPhoto is false, its raw photo on the reader.</summary>
    void PutCard(bool withPhoto = true)
    {
        // The widths 30+2+4+16+70+36+30+16+16 total a 220-byte record: name, sex, race code,
        // birthday, address, ID number, signer and the two validity dates. The padding is expected
        // to be trimmed off the delivered values.
        byte[] text = new[]
        {
            Field("Zhang San", 30), Field("1", 2), Field("01", 4), Field("19800101", 16), Field("1 Main Street", 70),
            Field("110101198001010011", 36), Field("Police", 30), Field("20200101", 16), Field("20400101", 16),
        }.SelectMany(bytes => bytes).ToArray();
        if (withPhoto)
        {
            File.WriteAllBytes(Path.Combine(device, RawPhoto), new byte[] { 66, 77, 1, 2, 3 });
        }
        // The text file is written last, so any photo is already in place when the text appears.
        File.WriteAllBytes(Path.Combine(device, TextFile), text);
    }

    [Fact]
    public void CardReadDeliversTheRecordAndDecodedPhoto()
    {
        PutCard();

        // InitDevice returns 0 on success, and the card is already waiting on the reader.
        Assert.Equal(0, bridge.InitDevice(Enum_ReaderPortType.PORT_TYPE_USB));

        Assert.True(delivered.Wait(5000));
        Assert.Equal(Enum_ReaderError.R_ERROR_NO_ERROR, error);
        Assert.Equal("Zhang San", card.Name);
        Assert.Equal("1", card.Sex);
        Assert.Equal("19800101", card.Birthday);
        Assert.Equal("1 Main Street", card.Address);
        Assert.Equal("110101198001010011", card.CertificateNo);
        Assert.Equal("Police", card.Signer);
        Assert.Equal("20200101", card.ValidityStart);
        Assert.Equal("20400101", card.ValidityEnd);
        // The callback gets the run-directory bitmap path, holding the photo bytes unchanged,
        // while the raw photo is not left behind in the run directory.
        Assert.Equal(Bitmap, picture);
        Assert.Equal(new byte[] { 66, 77, 1, 2, 3 }, File.ReadAllBytes(picture));
        Assert.False(File.Exists(Path.Combine(RunDir, RawPhoto)));

        // The next card has no photo: the earlier holder's bitmap must not be handed on as its.
        delivered.Reset();
        PutCard(false);
        Assert.True(delivered.Wait(5000));
        // A card without a photo must report an empty picture path, not the previous card's
        // bitmap.
        Assert.Equal("", picture);
    }

    [Fact]
    public void DeviceStateIsOkOnlyAfterInitWithTheReaderAttached()
    {
        Assert.Equal(Enum_ReaderStatus.R_STATUS_NOT_INIT, bridge.GetDeviceState());
        bridge.InitDevice(Enum_ReaderPortType.PORT_TYPE_USB);
        Assert.Equal(Enum_ReaderStatus.R_STATUS_OK, bridge.GetDeviceState());
        bridge.UnInitDevice();

        Environment.SetEnvironmentVariable("TERMB_STUB_DIR", Path.Combine(device, "unplugged"));
        // With the reader folder absent, InitDevice returns nonzero and the state stays NOT_INIT.
        Assert.NotEqual(0, bridge.InitDevice(Enum_ReaderPortType.PORT_TYPE_USB));
        Assert.Equal(Enum_ReaderStatus.R_STATUS_NOT_INIT, bridge.GetDeviceState());
    }

    [Fact]
    public void DeviceIdIsTheReadersSamId()
    {
        // The SAM ID comes from this variable, and no InitDevice call is needed before
        // GetDeviceID.
        Environment.SetEnvironmentVariable("TERMB_STUB_SAMID", "05.01-20261213-0001");

        Assert.Equal("05.01-20261213-0001", bridge.GetDeviceID());
    }

    [Fact]
    public void UnInitDeviceStopsPolling()
    {
        bridge.InitDevice(Enum_ReaderPortType.PORT_TYPE_USB);

        bridge.UnInitDevice();
        // The sleep lets any poll already in progress finish before the card appears. A card still
        // on the reader after 500 ms shows that nothing took it.
        Thread.Sleep(300);
        PutCard();

        Assert.False(delivered.Wait(500));
        Assert.True(File.Exists(Path.Combine(device, TextFile)));
    }
}
