using System;
using System.Text;
using SkiData.ElectronicPayment;

namespace Solrotia.SkidataTerminal
{
  /// <summary>
  /// Magnetic tracks whose track 2 expiry field is overwritten with a fixed value, plus a separate
  /// EkTrack2 value that is stored unchanged.
  /// </summary>
  public class SolrotiaMagneticTracks : MagneticTracks
  {

    private const string _expDateOverrideMMYY = "1249"; // hardcoded expiry date MMYY (yyMM)

    /// <summary>
    /// Must hold the same date as _expDateOverrideMMYY in the other digit order; only this one is
    /// written into track 2.
    /// </summary>
    private const string _expDateOverrideYYMM = "4912"; // hardcoded expiry date YYMM (MMyy)

    private string _ekTrack2;
    public static string ExpDateOverrideAsMMYY
    {
      get { return _expDateOverrideMMYY; }
    }

    public string EkTrack2
    {
      get { return _ekTrack2; }
      set { _ekTrack2 = value; }
    }

    public SolrotiaMagneticTracks()
      : base()
    {
    }

    public SolrotiaMagneticTracks(string track1, string track2, string track3, string ekTrack2)
      : base(track1, track2, track3)
    {
      EkTrack2 = ekTrack2;

      // truncate card expiry date fields with hardcoded expiry date
      int sep = track2 != null
        ? track2.IndexOf('=')
        : -1;
      // Falls back to the first 'D' as separator when track 2 has no '='.
      if (sep == -1 && track2 != null)
        sep = track2.IndexOf('D'); // special case - don't have full information on track2 data fields
      if (sep == -1)
        return;

      // Up to four characters after the separator are overwritten, so "<pan>=xxxx<rest>" becomes
      // "<pan>=4912<rest>". Near the end of the string only the characters present are replaced.
      // Without any separator, Track2 stays as the base constructor set it.
      StringBuilder sb = new StringBuilder(track2);
      for (int n = 0; n < 4 && sep + 1 + n < sb.Length; n++)
        sb[sep + 1 + n] = _expDateOverrideYYMM[n];
      Track2 = sb.ToString();
    }

  }
}
