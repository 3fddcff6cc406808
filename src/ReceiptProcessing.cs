using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using SkiData.ElectronicPayment;

namespace Solrotia.SkidataTerminal
{
  /// <summary>
  /// Turns the EPS receipt text, a run of fixed-width lines without line breaks, into a customer
  /// receipt and an optional dealer receipt, trimmed and masked according to Config.
  /// </summary>
  public class ReceiptProcessing
  {
    // trunctate Solrotia receipt to 25 characters wide, following entries will be removed
    private const string _surchargeEntry = "SURCHARGE";   
    /// <summary>
    /// A SURCHARGE line is always kept, and a TOTAL line is kept only if a SURCHARGE line appeared
    /// before it.
    /// </summary>
    private const string _totalEntry = "TOTAL";   

    // SOLROTIA receipt entries of interest
    private List<string> _entriesOfInterest = new List<string> {
      "AID", "RID", "CARD", "AUTH",
      "PURCHASE", "APPROVED", "DECLINED", "RID", "PIX",
    };

    private const int _tgtReceiptWidth = 25;

    /// <summary>
    /// Replace this with the loaded Config; this instance holds only the built-in defaults (Locale
    /// "AU", no trimming, no masking).
    /// </summary>
    private Config _config = new Config();

    /// <summary>
    /// Define a delegate for passing trace methods into config support
    /// </summary>
    public delegate void TraceHandler(TraceLevel level, string format, params object[] args);
    /// <summary>
    /// createReceipts raises this without a null check, so a handler must be attached first.
    /// </summary>
    public event TraceHandler DoTrace;

    public Config Config { get { return _config; } set { _config = value; } }

    /// <summary>
    /// Creates the receipts from the receipt text as returned from the EPS.
    /// </summary>
    /// <value>
    /// The Receipts.
    /// </value>
    public Receipts createReceipts(string receiptText, int width, bool isAuthorized)
    {
      if (receiptText == null)
        return new Receipts();

      // Full trimming takes precedence over the declined-header trim, and BIN masking then runs on
      // whichever text results.
      if (_config.FullTrimReceipt)
      {
        receiptText = trimSolrotiaReceiptFull(receiptText, width);
      }
      else if (!isAuthorized)
      {
        // trim spaces at start
        receiptText = trimSolrotiaReceiptDeclinedHeader(receiptText);
      }

      if (_config.MaskCardBIN)
      {
        receiptText = maskCardBIN(receiptText);
      }

      DoTrace(TraceLevel.Verbose, "Solrotia.SkidataTerminal : truncated SOLROTIA receipt to '\r\n{0}'", receiptText);

      Receipts r = new Receipts();
      r.CustomerReceipt = new SkiData.ElectronicPayment.Receipt(receiptText, false);
      if (_config.DealerReceipt)
      {
        r.DealerReceipt = new SkiData.ElectronicPayment.Receipt(receiptText, true);
      }
      return r;
    }

    /// <summary>
    /// src is read as consecutive lines of exactly width characters, the last possibly shorter.
    /// width must be positive; with 0 the loop index never advances. Each kept line is trimmed and
    /// reformatted to 25 characters.
    /// </summary>
    private string trimSolrotiaReceiptFull(string src, int width)
    {
      if (src == null)
        return src;

      bool skipMode = false;
      StringBuilder sb = new StringBuilder();
      for (int n = 0; n < src.Length; n += width)
      {
        bool copy = false;
        string entry = "";
        string currLine = (n + width <= src.Length)
          ? src.Substring(n, width).Trim()
          : src.Substring(n).Trim();

        // trunctate surcharge details and total
        if (currLine.StartsWith(_surchargeEntry, StringComparison.OrdinalIgnoreCase))
        {
          skipMode = true;
          copy = true;
        }
        else if (currLine.StartsWith(_totalEntry, StringComparison.OrdinalIgnoreCase))
        {
          copy = skipMode;
        }
        else
        {
          // Find returns null when nothing matches, and the first listed prefix that matches wins.
          entry = _entriesOfInterest.Find(e => currLine.StartsWith(e, StringComparison.OrdinalIgnoreCase));
          if (!string.IsNullOrEmpty(entry))
            copy = true;
        }

        if (copy)
        {
          sb.AppendLine(formatReceiptLine(entry, currLine));
        }
      }

      return sb.ToString();
    }

    private string formatReceiptLine(string entry, string currLine)
    {
      switch (entry)
      {
        case "AUTH":
          // Both spellings have the same length, so the 25-character layout is unaffected.
          if (_config.Locale.Equals("US"))
            currLine = currLine.Replace("AUTHORISATION", "AUTHORIZATION"); // special case
          return removeExtraSpaces(currLine, _tgtReceiptWidth);
        case "AID":
          return splitAID(currLine, _tgtReceiptWidth);
        case "APPROVED":
        case "DECLINED":
          // Keeps only the status word, in the receipt's own casing, and centres it.
          return padToCenter(currLine.Substring(0, entry.Length), _tgtReceiptWidth);
        default:
          return removeExtraSpaces(currLine, _tgtReceiptWidth);
      }
    }

    private static string padToCenter(string srcTrimmed, int targetWidth)
    {
      if (srcTrimmed == null
        || targetWidth < srcTrimmed.Length)
        return srcTrimmed;
      // The left padding counts the text too. For "APPROVED" (8 characters) in 25, (25 + 8) / 2 =
      // 16, giving 8 spaces before and 9 after.
      int padding = (targetWidth + srcTrimmed.Length) / 2;
      return srcTrimmed.PadLeft(padding).PadRight(targetWidth);
    }

    /// <summary>
    /// Expects at least 10 hex characters after the AID prefix. The search starts at 3 because the
    /// 'A' of "AID" is itself a hex digit. The first 10 become RID and the rest becomes PIX, so
    /// "AID A0000000031010" gives RID "A000000003" and PIX "1010". No hex characters, or fewer than
    /// 10, makes Substring throw.
    /// </summary>
    private static string splitAID(string src, int targetWidth)
    {
      if (src == null)
        return src;
      // special case, remove & split prefixes
      // AIDA0000000031100AIDA0000000041010
      int idx = 3; // skip AID prefix
      // find first hex char
      idx = src.IndexOfAny("0123456789ABCDEFabcdef".ToCharArray(), idx);
      string rid = src.Substring(idx, 10);
      string pix = src.Substring(idx + 10);
      // Each half is 3 + 22 = 25 characters, and the pair is joined with CRLF inside one returned
      // line.
      return ("RID" + rid.PadLeft(targetWidth - 3))
        + "\r\nPIX" + pix.PadLeft(targetWidth - 3);
    }

    /// <summary>
    /// For non-null input the result is exactly targetWidth characters. Longer input loses its
    /// first run of `extra` spaces. If no such run exists, `extra` characters starting at
    /// targetWidth / 2 are removed, so a 28-character line without three adjacent spaces loses
    /// characters 12 to 14.
    /// </summary>
    private static string removeExtraSpaces(string src, int targetWidth)
    {
      if (src == null || src.Length == targetWidth)
        return src;

      if (src.Length < targetWidth)
        return src.PadRight(targetWidth);

      int extra = src.Length - targetWidth;
      string spaces = new string(' ', extra);
      int cutPos = src.IndexOf(spaces); // find extra spaces
      if (cutPos < 0)
        cutPos = targetWidth / 2; // cut from the middle
      string secondChunk = cutPos + extra < src.Length
        ? src.Substring(cutPos + extra)
        : "";
      return src.Substring(0, cutPos) + secondChunk;
    }

    // normal receipt has all the info (25 wide) on first line, followed by 5 more empty lines
    //
    // DECLINED            
    // 
    // 
    // 
    // 
    private static string trimSolrotiaReceiptDeclinedHeader(string src)
    {
      // The line width is the first of 25–29 that divides the length, or 30 if none does; 156
      // characters gives 26. Three leading all-space lines of that width are then removed.
      if (src == null)
        return src;
      // check wrap for receipt width of 25 to 29
      int width = _tgtReceiptWidth;
      while (src.Length % width != 0 && width < 30) width++;
      string empty_lines = new string(' ', 3 * width);
      if (src.Length >= 3 * width && src.Substring(0, 3 * width) == empty_lines)
        src = src.Substring(3 * width);
      return src;
    }

    // mask card BIN and leave 4 last digits
    private static string maskCardBIN(string receiptText)
    {
      int cardOffset = receiptText.IndexOf("CARD");
      if (cardOffset < 0)
        return receiptText;

      cardOffset += "CARD".Length; // skip CARD header
      while (cardOffset < receiptText.Length && receiptText[cardOffset] == ' ')
        cardOffset++; // skip spaces

      StringBuilder sb = new StringBuilder();
      sb.Append(receiptText.Substring(0, cardOffset)); // preserve beginning of receipt

      // substitute characters incrementally with * while are digits, preserve the rest of the text
      while (cardOffset < receiptText.Length && Char.IsDigit(receiptText[cardOffset]))
      {
        sb.Append('*');
        cardOffset++;
      }
      if (cardOffset < receiptText.Length)
      {
        sb.Append(receiptText.Substring(cardOffset, receiptText.Length - cardOffset));
      }
      return sb.ToString();
    }

  }
}
