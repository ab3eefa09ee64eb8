/*
 * Console host for the card reader. It subscribes a printing handler to OnRead before calling
 * Open, so the handler is already in place when reading starts. It then shows the status and ID,
 * blocks until Enter is pressed and closes the reader.
 */
using System;
using NetBox.Console6.SupportCommunications.ReaderDevice.Reader;

/// <summary>
/// Opens the reader, prints each card it reads until Enter is pressed, then closes it.
/// </summary>
class Program
{
    static void Main()
    {
        var reader = new SencondIDReader_Compatible();
        // The photo is printed only as a byte count, which is 0 when Picture is null because the
        // card carried none.
        reader.OnRead += (sender, card) => Console.WriteLine(
            "Card: Name={0} Sex={1} Race={2} Birthday={3} Address={4} NewAddress={5} CertificateNo={6} Signer={7} Validity={8}-{9} Country={10} Photo={11} bytes",
            card.Name, card.Sex, card.Race, card.Birthday, card.Address, card.NewAddress, card.CertificateNo, card.Signer,
            card.ValidityStart, card.ValidityEnd, card.CountryName, card.Picture == null ? 0 : card.Picture.Length);
        reader.Open();
        Console.WriteLine("ReaderStatus: " + reader.ReaderStatus);
        Console.WriteLine("ReaderID: " + reader.ReaderID);
        Console.WriteLine("Waiting for cards; press Enter to close.");
        Console.ReadLine();
        reader.Close();
        // The status is printed again after Close so the state after closing can be compared with
        // the state after Open.
        Console.WriteLine("ReaderStatus: " + reader.ReaderStatus);
    }
}
