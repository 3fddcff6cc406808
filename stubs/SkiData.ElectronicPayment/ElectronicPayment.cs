// Stand-in for Skidata's SkiData.ElectronicPayment.dll, the API of Skidata's parking host
// that the terminal plug-in is built against. It holds only the members that the terminal calls.
namespace SkiData.ElectronicPayment
{
  /// <summary>
  /// Kind of device the terminal runs on
  /// </summary>
  public enum DeviceType
  {
    Undefined
  }

  /// <summary>
  /// A configuration parameter handed to the terminal by the host
  /// </summary>
  public class Parameter
  {
    private string _key;
    private string _value;

    public Parameter(string key, string value)
    {
      _key = key;
      _value = value;
    }

    public string Key { get { return _key; } }
    public string Value { get { return _value; } }
  }

  /// <summary>
  /// A receipt for the host to print
  /// </summary>
  public class Receipt
  {
    private string _text;

    // the host tells the dealer's receipt by its place in Receipts
    public Receipt(string text, bool isDealerReceipt)
    {
      _text = text;
    }

    public string Text { get { return _text; } }
  }

  /// <summary>
  /// The customer's and the dealer's receipt of a payment
  /// </summary>
  public class Receipts
  {
    private Receipt _customerReceipt;
    private Receipt _dealerReceipt;

    public Receipt CustomerReceipt { get { return _customerReceipt; } set { _customerReceipt = value; } }
    public Receipt DealerReceipt { get { return _dealerReceipt; } set { _dealerReceipt = value; } }
  }

  /// <summary>
  /// The tracks of a magnetic card
  /// </summary>
  public class MagneticTracks
  {
    private string _track1;
    private string _track2;
    private string _track3;

    public MagneticTracks()
    {
    }

    public MagneticTracks(string track1, string track2, string track3)
    {
      _track1 = track1;
      _track2 = track2;
      _track3 = track3;
    }

    public string Track1 { get { return _track1; } set { _track1 = value; } }
    public string Track2 { get { return _track2; } set { _track2 = value; } }
    public string Track3 { get { return _track3; } set { _track3 = value; } }
  }
}
