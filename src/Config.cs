using System;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Net;
using SkiData.ElectronicPayment;

namespace Solrotia.SkidataTerminal
{
  /// <summary>
  /// Provides Skidata View Terminal with configurable parameters
  /// 
  /// Default operational state is achieved when no parameters are loaded (separate config file is no longer needed).
  /// Each Skidata Terminal can have its own embedded (within assembly) configuration file to override default settings.
  /// This facility is provided to ease transition from previous Skidata Terminal DLL version.
  /// To access embedded configuration file set appropriate '{DeviceName}_cfg.xml' as Embedded Resource in project properties Build section.
  /// {DeviceName}* = A-Z,a-z,0-9,_,-
  /// 
  /// Example of embedded file 'SkiCarPark_cfg.xml', which also serves as version 2.1.3 default config file and which can be used 
  /// with both overhead (flow motor) and boom (vertical gate) barriers (while in boom mode should be accompanied by additional SET command):
  /// 
  /// &lt;?xml version="1.0" encoding="utf-8" ?&gt;
  /// &lt;config&gt;
  ///   &lt;EntryExitServerEndpoint&gt;&lt;/EntryExitServerEndpoint&gt;
  ///   &lt;UPTEndpoint&gt;&lt;/UPTEndpoint&gt;
  ///   &lt;XmlRespTimeoutSec&gt;&lt;/XmlRespTimeoutSec&gt;
  ///   &lt;DoRepeatTimedOutCardRead&gt;&lt;/DoRepeatTimedOutCardRead&gt;
  ///   &lt;DoRepeatCardReadWhenInactive&gt;&lt;/DoRepeatCardReadWhenInactive&gt;
  ///   &lt;DisplayAmountAtExit&gt;&lt;/DisplayAmountAtExit&gt;
  ///   &lt;AmountToPayPrompt&gt;&lt;/AmountToPayPrompt&gt; &lt;!-- {0} in this string represents amount to pay --&gt;
  ///   &lt;RemoveCardPrompt&gt;&lt;/RemoveCardPrompt&gt;
  ///   &lt;PreserveCardSuffix&gt;&lt;/PreserveCardSuffix&gt;
  ///   &lt;TrimSolrotiaReceipt&gt;&lt;/TrimSolrotiaReceipt&gt;
  ///   &lt;DealerReceipt&gt;&lt;/DealerReceipt&gt;
  ///   &lt;MaskCardBIN&gt;&lt;/MaskCardBIN&gt;
  ///   &lt;AlwaysChargeLastCard&gt;&lt;/AlwaysChargeLastCard&gt;
  ///   &lt;AppendZeroToCardNumber&gt;&lt;/AppendZeroToCardNumber&gt;
  ///   &lt;SupportsContactless&gt;&lt;/SupportsContactless&gt;
  ///   &lt;Locale&gt;&lt;/Locale&gt;
  ///   &lt;CheckCommsPeriodSec&gt;&lt;/CheckCommsPeriodSec&gt;
  ///   &lt;CardTokenLength&gt;&lt;/CardTokenLength&gt;
  ///   &lt;DecimalCardToken&gt;&lt;/DecimalCardToken&gt;
  ///   &lt;SkipCardReadIfTicket&gt;&lt;/SkipCardReadIfTicket&gt;
  /// &lt;/config&gt;
  /// </summary>
  public class Config
  {
    /// <summary>
    /// Define a delegate for passing trace methods into config support
    /// </summary>
    public delegate void TraceHandler(TraceLevel level, string format, params object[] args);
    /// <summary>
    /// Raised without a null check in LoadParameters and SetParameter, so a handler must be
    /// attached before either is called, or they throw NullReferenceException.
    /// </summary>
    public event TraceHandler DoTrace;

    // Default SOLROTIA TCP server communication port
    public const int UPT_PORT_DEFAULT = 63;

    // Default SOLROTIA TCP EES communication port
    public const int EES_PORT_DEFAULT = 2017;

    SkiData.ElectronicPayment.DeviceType _deviceType = SkiData.ElectronicPayment.DeviceType.Undefined;

    IPEndPoint _eesEndpoint; // SOLROTIA Entry Exit Server IP address and port for TCP communication
    IPEndPoint _UPTEndpoint; // SOLROTIA Server IP address and port for TCP communication
    int _xmlRespTimeoutSec = 60; // SOLROTIA Server response timeout for XML messages over TCP/IP in seconds
    bool _doRepeatTimedOutCardRead = true; // if true repeat card read (CRT message) after card read timeout
    bool _doRepeatCardReadWhenInactive = true; // if true repeat card read (CRT message) when in "inactive state" (timeout, withdraw card)
    bool _displayAmountAtExit = false; // if true display amount to be paid on exit LCD (call SetAL and ZI messages)
    string _amountToPayPrompt = "Amount to pay:\r\n{0}"; // text to display on LCD at exit; prompt with amount to pay converted inside SetAL command (optional)
    string _removeCardPrompt; // text to display on LCD after authorized payment; remove card from CRT reader prompt (optional)

    bool _preserveCardSuffix = true; // controls for gate barrier response 
    bool _fullTrimReceipt = false; // return full card auth ("trimmed") receipt to Skidata Terminal
    bool _dealerReceipt = false; // when true will ask for dealer receipt, with secondary receipt for vehicle owner (example: member car parking)
    bool _maskCardBIN = false; // if true all card auth ("trimmed") receipt digits starting from position 4 will be masked (replaced with *)
    bool _alwaysChargeLastCard = true; // if true and the same card is with parking charge since last read, it's processed as fresh card read
    bool _appendZeroToCardNumber = false; // if true will append 0 to card number (legacy support, for backward card token compatibility)
    bool _supportsContactless = false; // if true Skidata Terminal will check for possible combined card reader contactless interface support and related card error indications
    string _locale = "AU";
    int _checkCommsPeriodSec = 15; // period in seconds to check for comms at idle state
    /// <summary>
    /// With -1 no token is generated unless an Entry Exit Server endpoint is set. Any
    /// CardTokenLength element in the loaded file, even an empty one, replaces it with a value from
    /// 15 to 68.
    /// </summary>
    int _cardTokenLength = -1; // 0 no token, 18 (default) won't lose precision when token value converted to double; between 15 and 68
    bool _decimalCardToken = false; // if true it will treat card token as decimal value instead of default hex
    bool _skipCardReadIfTicket = false; // skip reading card reader if recent valid ticket was read.
    int _skipCardReadIfTicketDelaySec = 300; // period in seconds from last ticket read when card read can be skipped.

    /// <summary>
    /// Gets the selected <see cref="SkiData.ElectronicPayment.DeviceType"/>.
    /// </summary>
    public DeviceType DeviceType { get { return _deviceType; } set { _deviceType = value; } }

    /// <summary>
    /// Gets a value indicating whether the Solrotia Entry Exit Server should be used not.
    /// </summary>
    /// <value>
    ///     <c>true</c> if the Endtry Exit Server is supposed to be used; otherwise, <c>false</c>.
    /// </value>
    public bool UseEntryExitServer
    {
      // parseEndPoint never returns null, so once an EntryExitServerEndpoint element is loaded,
      // even an empty one, this becomes true and the server is the loopback address on port 2017.
      get { return _eesEndpoint != null; }
    }

    /// <summary>
    /// Gets or sets the Solrotia Entry Exit Server (EES) endpoint.
    /// </summary>
    /// <value>
    /// The EES endpoint.
    /// </value>
    public IPEndPoint EESEndpoint { get { return _eesEndpoint; } set { _eesEndpoint = value; } }

    /// <summary>
    /// Gets or sets the Solrotia Unified Parking Transaction (UPT) endpoint.
    /// </summary>
    /// <value>
    /// The UPT endpoint.
    /// </value>
    public IPEndPoint UPTEndpoint { get { return _UPTEndpoint; } set { _UPTEndpoint = value; } }

    /// <summary>
    /// Gets or sets the XML response timeout in seconds.
    /// </summary>
    /// <value>
    /// The XML response timeout in seconds.
    /// </value>
    public int XmlRespTimeoutSec { get { return _xmlRespTimeoutSec; } set { _xmlRespTimeoutSec = value; } }
    public bool DoRepeatTimedOutCardRead { get { return _doRepeatTimedOutCardRead; } set { _doRepeatTimedOutCardRead = value; } }
    public bool DoRepeatCardReadWhenInactive { get { return _doRepeatCardReadWhenInactive; } set { _doRepeatCardReadWhenInactive = value; } }
    /// <summary>
    /// Gets or sets a value indicating whether the amount should be displayed at exit.
    /// </summary>
    /// <value>
    ///   <c>true</c> parking charge is displayed at exit; otherwise, <c>false</c>.
    /// </value>
    public bool DisplayAmountAtExit { get { return _displayAmountAtExit; } set { _displayAmountAtExit = value; } }
    public string AmountToPayPrompt { get { return _amountToPayPrompt; } set { _amountToPayPrompt = value; } }
    public string RemoveCardPrompt { get { return _removeCardPrompt; } set { _removeCardPrompt = value; } }

    // effective only with successfull card auth, successfull dealer auth, dealer auth bypass and with CheckWithdrawnCard false at exit
    public bool PreserveCardSuffix { get { return _preserveCardSuffix; } set { _preserveCardSuffix = value; } }

    // true - SOLROTIA removes card auth receipt header(s) and returns only required details (Exit LCD and IP Audio Remote will display concise card auth result)
    public bool FullTrimReceipt { get { return _fullTrimReceipt; } set { _fullTrimReceipt = value; } }

    // true - SOLROTIA adds dealer receipt to primary receipt (in cases when dealer check occurs) and the full receipt is provided to Skidata Terminal
    // false - the terminal follows SOLROTIA instructions (prints dealer receipt ontop of primary receipt)
    public bool DealerReceipt { get { return _dealerReceipt; } set { _dealerReceipt = value; } }

    // true - SOLROTIA masks card BIN. Example: 1234********1234
    public bool MaskCardBIN { get { return _maskCardBIN; } set { _maskCardBIN = value; } }
    public bool AlwaysChargeLastCard { get { return _alwaysChargeLastCard; } set { _alwaysChargeLastCard = value; } }
    public bool AppendZeroToCardNumber { get { return _appendZeroToCardNumber; } set { _appendZeroToCardNumber = value; } }
    public bool SupportsContactless { get { return _supportsContactless; } set { _supportsContactless = value; } }
    public string Locale { get { return _locale; } set { _locale = value; } }
    public int CheckCommsPeriodSec { get { return _checkCommsPeriodSec; } set { _checkCommsPeriodSec = value; } }
    public int CardTokenLength { get { return _cardTokenLength; } set { _cardTokenLength = value; } }
    /// <summary>
    /// True when a token length was configured or the Entry Exit Server is in use; in the second
    /// case CardTokenLength can still be -1.
    /// </summary>
    public bool GenerateCardToken { get { return _cardTokenLength > 0 || UseEntryExitServer; } }
    public bool DecimalCardToken { get { return _decimalCardToken; } set { _decimalCardToken = value; } }
    /// <summary>
    /// Read-only: these two change only through SetParameter.
    /// </summary>
    public bool SkipCardReadIfTicket { get { return _skipCardReadIfTicket; } }
    public int SkipCardReadIfTicketDelaySec { get { return _skipCardReadIfTicketDelaySec; } }

    /// <summary>
    /// The file named after deviceId wins over the one named after deviceName. Both names pass
    /// through buildConfigFileName, so an empty name resolves to default_cfg.xml in the assembly
    /// directory. Only the first file's existence is checked, so doc.Load throws when the fallback
    /// file is missing too.
    /// </summary>
    public void LoadParameters(string deviceId, string deviceName)
    {
      DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.LoadParameters({0})", deviceName);

      // build file path
      string directoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      string path = Path.Combine(directoryPath, buildConfigFileName(deviceId));

      // if a custom file is not found then load the one that matches DeviceName, if it exists.
      if (!File.Exists(path))
      {
        DoTrace(TraceLevel.Warning, "SkidataTerminal:Config.LoadParameters(): Can't find '{0}' configuration file", path);
        path = Path.Combine(directoryPath, buildConfigFileName(deviceName));
        DoTrace(TraceLevel.Warning, "SkidataTerminal:Config.LoadParameters(): Falling back to '{0}' configuration file", path);
      }

      DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.LoadParameters(): loading '{0}'", path);

      // load Xml & set config params

      XmlDocument doc = new XmlDocument();
      doc.Load(path);
      // FirstChild is normally the XML declaration, so one non-element node is skipped to reach
      // the root, whose children become the parameters. If two non-element nodes precede the root,
      // node lands on the second, which has no children, and nothing is loaded.
      XmlNode node = doc.FirstChild;

      if (node != null && node.NodeType != XmlNodeType.Element)
        node = node.NextSibling;
      if (node != null)
        node = node.FirstChild;

      // Every child node is passed on, comments included. A comment arrives as key "#comment" and
      // is ignored with a warning. Whitespace-only nodes are dropped under XmlDocument's default
      // settings.
      while (node != null)
      {
        DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.LoadParameters(): '{0}' = '{1}'", node.Name, escapeString(node.InnerXml));
        // InnerXml, not InnerText, so entity references and nested markup reach SetParameter
        // unexpanded; "&amp;" stays five characters.
        SetParameter(new Parameter(node.Name, node.InnerXml));
        node = node.NextSibling;
      }
    }

    /// <summary>
    /// Doubles every brace so the text can sit inside a composite format string: "Pay {0}" becomes
    /// "Pay {{0}}". Throws on null.
    /// </summary>
    public static string escapeString(string val)
    {
      return val.Replace("{", "{{").Replace("}", "}}");
    }

    /// <summary>
    /// Unknown keys are traced and ignored. For the flag keys any integer is accepted and non-zero
    /// means true, so "-1" is true. An empty or non-numeric value such as "true" leaves the current
    /// setting unchanged.
    /// </summary>
    public void SetParameter(Parameter parameter)
    {
      switch (parameter.Key)
      {
        case "EntryExitServerEndpoint":
          _eesEndpoint = parseEndPoint(parameter.Value, EES_PORT_DEFAULT);
          DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter EntryExitServerEndpoint to {0}", _eesEndpoint);
          break;
        case "UPTEndpoint":
          _UPTEndpoint = parseEndPoint(parameter.Value, UPT_PORT_DEFAULT);
          DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter UPTEndpoint to {0}", _UPTEndpoint);
          break;
        case "XmlRespTimeoutSec":
          // No range check: zero or negative timeouts are stored as given.
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = _xmlRespTimeoutSec;
            if (int.TryParse(parameter.Value, out val))
            {
              _xmlRespTimeoutSec = val;
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter XmlRespTimeoutSec to {0}", _xmlRespTimeoutSec);
            }
          }
          break;
        case "DoRepeatTimedOutCardRead":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _doRepeatTimedOutCardRead = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter DoRepeatTimedOutCardRead to {0}", _doRepeatTimedOutCardRead);
            }
          }
          break;
        case "DoRepeatCardReadWhenInactive":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _doRepeatCardReadWhenInactive = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter DoRepeatCardReadWhenInactive to {0}", _doRepeatCardReadWhenInactive);
            }
          }
          break;
        case "PreserveCardSuffix":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _preserveCardSuffix = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter PreserveCardSuffix to {0}", _preserveCardSuffix);
            }
          }
          break;
        // This key sets FullTrimReceipt; the XML name and the property name differ.
        case "TrimSolrotiaReceipt":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _fullTrimReceipt = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter TrimSolrotiaReceipt to {0}", _fullTrimReceipt);
            }
          }
          break;
        case "DealerReceipt":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _dealerReceipt = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter DealerReceipt to {0}", _dealerReceipt);
            }
          }
          break;
        case "MaskCardBIN":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _maskCardBIN = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter MaskCardBIN to {0}", _maskCardBIN);
            }
          }
          break;
        case "DisplayAmountAtExit":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _displayAmountAtExit = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter DisplayAmountAtExit to {0}", _displayAmountAtExit);
            }
          }
          break;
        case "RemoveCardPrompt":
          // Literal backslash-r and backslash-n sequences in the XML become CR and LF, so
          // "Remove\ncard" splits into two lines. Unlike the flags, an empty value is stored and
          // replaces the previous prompt.
          _removeCardPrompt = parameter.Value.Replace("\\r", "\r").Replace("\\n", "\n");
          DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter RemoveCardPrompt to {0}", escapeString(_removeCardPrompt));
          break;
        case "AmountToPayPrompt":
          // The {0} placeholder is kept for the amount. An empty element overwrites the default
          // prompt with an empty string.
          _amountToPayPrompt = parameter.Value.Replace("\\r", "\r").Replace("\\n", "\n");
          DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter AmountToPayPrompt to {0}", escapeString(_amountToPayPrompt));
          break;
        case "AlwaysChargeLastCard":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _alwaysChargeLastCard = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter AlwaysChargeLastCard to {0}", _alwaysChargeLastCard);
            }
          }
          break;
        case "AppendZeroToCardNumber":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _appendZeroToCardNumber = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter AppendZeroToCardNumber to {0}", _appendZeroToCardNumber);
            }
          }
          break;
        case "SupportsContactless":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _supportsContactless = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter SupportsContactless to {0}", _supportsContactless);
            }
          }
          break;
        case "Locale":
          // Upper-cased because ReceiptProcessing compares Locale to "US" case-sensitively, so
          // "us" in the file still matches.
          _locale = parameter.Value.ToUpper();
          DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter Locale to {0}", _locale);
          break;
        case "CheckCommsPeriodSec":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = _checkCommsPeriodSec;
            // 2147483 is int.MaxValue / 1000 rounded down, so the period times 1000 still fits in
            // an int (2,147,483,000 ≤ 2,147,483,647). Zero and negative values keep the previous
            // period.
            if (int.TryParse(parameter.Value, out val) && val > 0 && val <= 2147483)
            {
              _checkCommsPeriodSec = val;
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter CheckCommsPeriodSec to {0}", _checkCommsPeriodSec);
            }
          }
          break;
        case "CardTokenLength":
          {
            int val = _cardTokenLength;
            // Unlike the other keys, a missing, empty or out-of-range value does not keep the old
            // length. The mere presence of this element sets at least 18, as the empty element in
            // the example file does.
            if (!(int.TryParse(parameter.Value, out val) && val >= 15 && val <= 68))
            {
              DoTrace(TraceLevel.Warning, "SkidataTerminal:Config.SetParameter CardTokenLenght should be within [15 - 68] range, defaulting to 18");
              val = 18; // defaults to 18 since 18-digit decimal token won't lose precision when converted to double
            }
            _cardTokenLength = val;
            DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter CardTokenLenght to {0}", _cardTokenLength);
          }
          break;
        case "DecimalCardToken":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _decimalCardToken = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter DecimalCardToken to {0}", _decimalCardToken);
            }
          }
          break;
        case "SkipCardReadIfTicket":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            if (int.TryParse(parameter.Value, out val))
            {
              _skipCardReadIfTicket = (val != 0);
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter SkipCardReadIfTicket to {0}", _skipCardReadIfTicket);
            }
          }
          break;
        case "SkipCardReadIfTicketDelaySec":
          if (!string.IsNullOrEmpty(parameter.Value))
          {
            int val = 0;
            // No range check: a zero or negative delay is stored as given.
            if (int.TryParse(parameter.Value, out val))
            {
              _skipCardReadIfTicketDelaySec = val;
              DoTrace(TraceLevel.Verbose, "SkidataTerminal:Config.SetParameter SkipCardReadIfTicketDelaySec to {0}", _skipCardReadIfTicketDelaySec);
            }
          }
          break;
        default:
          DoTrace(TraceLevel.Warning, "SkidataTerminal:Config.SetParameter - Ignoring Unknown Parameter: Key: '{0}', Value: '{1}'", parameter.Key, parameter.Value);
          break;
      }
    }

    /// <summary>
    /// Parses the endpoint string.
    /// </summary>
    /// <param name="endpointString">Endpoint string.</param>
    /// <param name="defaultPort">Default port.</param>
    /// <returns>IP endpoint</returns>
    public static IPEndPoint parseEndPoint(string endpointString, int defaultPort)
    {
      // Empty or null input gives the loopback address with defaultPort. Otherwise the input is
      // "address" or "address:port", split at the first colon; a colon at the very start or end is
      // not split off and reaches IPAddress.Parse. The address must be an IP literal: a host name
      // makes IPAddress.Parse throw FormatException, a non-numeric port makes int.Parse throw, and
      // a port outside 0–65535 makes the IPEndPoint constructor throw.
      int port = defaultPort;
      if (endpointString == null || endpointString.Length == 0)
      {
        // localhost
        return new IPEndPoint(IPAddress.Loopback, port);
      }

      int idx = endpointString.IndexOf(':');
      if (idx > 0 && idx < endpointString.Length - 1)
      {
        port = int.Parse(endpointString.Substring(idx + 1));
        endpointString = endpointString.Substring(0, idx);
      }
      return new IPEndPoint(IPAddress.Parse(endpointString), port);
    }

    /// <summary>
    /// Keeps only letters, digits, '_' and '-', and char.IsLetterOrDigit also admits non-ASCII
    /// letters. For example, "Exit Lane 2" gives "ExitLane2_cfg.xml". A null, empty or fully
    /// filtered name gives default_cfg.xml.
    /// </summary>
    private string buildConfigFileName(string deviceName)
    {
      string configFilePath = "default_cfg.xml";
      if (string.IsNullOrEmpty(deviceName))
        return configFilePath;

      StringBuilder sb = new StringBuilder();
      var chars = deviceName.ToCharArray();
      for (int i = 0; i < chars.Length; i++)
      {
        char c = chars[i];
        if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
          sb.Append(c);
      }

      if (sb.Length == 0)
        return configFilePath;

      sb.Append("_cfg.xml");

      return sb.ToString();
    }
  }
}
