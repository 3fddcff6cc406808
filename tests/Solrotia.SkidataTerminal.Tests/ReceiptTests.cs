/*
 * Checks how ReceiptProcessing reshapes the controller's fixed-width receipt text under different
 * Config settings, and how SolrotiaMagneticTracks rewrites the expiry in Track2. Receipts are
 * built as rows padded to a width and joined with no line breaks.
 */
using System;
using System.Linq;
using SkiData.ElectronicPayment;
using Solrotia.SkidataTerminal;
using Xunit;

public class ReceiptTests
{
  static string fixedWidth(int width, params string[] lines)
  {
    return string.Concat(lines.Select(l => l.PadRight(width)));
  }

  static ReceiptProcessing newProcessing(params string[] settings)
  {
    ReceiptProcessing processing = new ReceiptProcessing();
    processing.DoTrace += (level, format, args) => { };
    processing.Config.DoTrace += (level, format, args) => { };
    // settings are name and value pairs, passed one pair at a time to Config.SetParameter.
    for (int n = 0; n < settings.Length; n += 2)
      processing.Config.SetParameter(new Parameter(settings[n], settings[n + 1]));
    return processing;
  }

  [Fact]
  public void TrimmedReceiptKeepsTheLinesOfInterest()
  {
    string receipt = fixedWidth(30, "SOLROTIA PARKING", "CARD      411111......1111", "AID A0000000031010",
      "PURCHASE          AUD12.50", "SURCHARGE          AUD0.50", "TOTAL             AUD13.00", "APPROVED 00");

    // With trimming, the expected text drops the header row and narrows each row to 25 characters
    // ending in Environment.NewLine. The AID row is split into RID (its first ten characters) and
    // PIX (the rest), with \r\n between them, and APPROVED is centred without its code.
    Receipts receipts = newProcessing("TrimSolrotiaReceipt", "1").createReceipts(receipt, 30, true);

    string nl = Environment.NewLine;
    Assert.Equal("CARD     411111......1111" + nl
      + "RID" + "A000000003".PadLeft(22) + "\r\nPIX" + "1010".PadLeft(22) + nl
      + "PURCHASE         AUD12.50" + nl
      + "SURCHARGE         AUD0.50" + nl
      + "TOTAL            AUD13.00" + nl
      + "        APPROVED         " + nl, receipts.CustomerReceipt.Text);
    // Without the DealerReceipt setting there is no dealer copy.
    Assert.Null(receipts.DealerReceipt);
  }

  [Fact]
  public void DeclinedReceiptLosesItsBlankHeader()
  {
    string receipt = fixedWidth(30, "", "", "", "DECLINED");

    // With the last argument false, the three blank rows are removed; with true, the receipt comes
    // back unchanged.
    Assert.Equal("DECLINED".PadRight(30), newProcessing().createReceipts(receipt, 30, false).CustomerReceipt.Text);
    Assert.Equal(receipt, newProcessing().createReceipts(receipt, 30, true).CustomerReceipt.Text);
  }

  [Fact]
  public void MaskedCardBinAndDealerReceipt()
  {
    string receipt = fixedWidth(30, "CARD      411111......1111", "APPROVED");

    Receipts receipts = newProcessing("MaskCardBIN", "1", "DealerReceipt", "1").createReceipts(receipt, 30, true);

    // MaskCardBIN turns the first six card digits into asterisks, and DealerReceipt gives the
    // dealer the same text.
    string masked = fixedWidth(30, "CARD      ******......1111", "APPROVED");
    Assert.Equal(masked, receipts.CustomerReceipt.Text);
    Assert.Equal(masked, receipts.DealerReceipt.Text);
  }

  [Fact]
  public void MagneticTracksGetTheFixedExpiry()
  {
    // The two digits after the '=' or 'D' separator become 49. A track with no separator comes
    // back unchanged, and one that ends right after those two digits is still rewritten.
    Assert.Equal("4111111111111111=49121010000000000000", new SolrotiaMagneticTracks(null, "4111111111111111=29121010000000000000", null, null).Track2);
    Assert.Equal("4111111111111111D4912101", new SolrotiaMagneticTracks(null, "4111111111111111D2912101", null, null).Track2);
    Assert.Equal("4111111111111111", new SolrotiaMagneticTracks(null, "4111111111111111", null, "EK").Track2);
    Assert.Equal("4111111111111111=49", new SolrotiaMagneticTracks(null, "4111111111111111=29", null, null).Track2);
  }
}
