using System;
using System.Diagnostics;
using System.Text;
using SkiData.ElectronicPayment;
using Solrotia.EntryExitServer;
using Solrotia.SolrotiaEftX;
using Solrotia.SolrotiaEftX.Messages;

namespace Solrotia.SkidataTerminal
{
  /// <summary>
  /// The terminal that Skidata's host creates: joins the settings, the receipt processing and the clients
  /// of the Solrotia SCR controller and Entry/Exit Server, and gives the host one call per job.
  /// </summary>
  public class Terminal : IDisposable
  {
    /// <summary>
    /// Define a delegate for passing trace methods into the terminal
    /// </summary>
    public delegate void TraceHandler(TraceLevel level, string format, params object[] args);
    public event TraceHandler DoTrace;

    /// <summary>
    /// Raised for every message from the SCR controller, the unsolicited Display, ClearDisplay, CardIn and CardOut among them
    /// </summary>
    public event SolrotiaEftXClient.SolrotiaEftposResponseHandler MessageReceived;

    /// <summary>
    /// Raised for every response from the Entry/Exit Server
    /// </summary>
    public event SolrotiaEESClient.SolrotiaEESResponseHandler EESResponseReceived;

    private Config _config = new Config();
    private ReceiptProcessing _receiptProcessing = new ReceiptProcessing();
    private SolrotiaEftXClient _eftXClient;
    private SolrotiaEESClient _eesClient;
    private ulong _eesRequestId;

    /// <summary>
    /// Gets the terminal's settings.
    /// </summary>
    public Config Config { get { return _config; } }

    /// <summary>
    /// Loads the device's settings and starts the clients.
    /// </summary>
    /// <param name="deviceId">Device id, names the device's configuration file.</param>
    /// <param name="deviceName">Device name, names the configuration file when the id's file is missing.</param>
    public void Install(string deviceId, string deviceName)
    {
      // Handlers are attached before LoadParameters, so the trace written while loading the
      // settings reaches DoTrace.
      _config.DoTrace += onTrace;
      _receiptProcessing.DoTrace += onTrace;
      _config.LoadParameters(deviceId, deviceName);
      // The receipt processing gets the settings only after they are loaded.
      _receiptProcessing.Config = _config;

      // The client reads its endpoint and timeout from the loaded settings. Every call to the SCR
      // controller goes through this client, so Install must run before any of them.
      _eftXClient = new SolrotiaEftXClient(_config.UPTEndpoint, _config.XmlRespTimeoutSec);
      _eftXClient.DoTrace += onTrace;
      _eftXClient.EventMessageReceived += onMessageReceived;
      _eftXClient.Start();

      // Without the Entry/Exit Server, _eesClient stays null. LookUpCard and Dispose check for
      // that.
      if (_config.UseEntryExitServer)
      {
        _eesClient = new SolrotiaEESClient(_config.EESEndpoint);
        _eesClient.EventEESResponseReceived += onEESResponseReceived;
        _eesClient.Start();
      }
    }

    /// <summary>
    /// Hands a parameter from the host to the settings.
    /// </summary>
    public void SetParameter(Parameter parameter)
    {
      _config.SetParameter(parameter);
    }

    /// <summary>
    /// Gets the SCR controller's status.
    /// </summary>
    /// <returns>The status, or null when the controller doesn't answer.</returns>
    public SolrotiaEftposResponseStatus GetStatus()
    {
      // The cast through "as" gives null both when no response came and when the response is of
      // another type.
      return doCall(new EftposCallGetStatus(new SolrotiaEftposRequestGetStatus(SolrotiaEftXClient.getNextId()))) as SolrotiaEftposResponseStatus;
    }

    /// <summary>
    /// Reads a card.
    /// </summary>
    /// <returns>The card's tracks, or null when no card was read.</returns>
    public SolrotiaMagneticTracks ReadCard()
    {
      // A response that is missing, of another type, or not successful all give null, so the
      // caller can't tell these apart.
      SolrotiaEftposResponseReadCard response = doCall(new SolrotiaEftposRequestReadCard(SolrotiaEftXClient.getNextId())) as SolrotiaEftposResponseReadCard;
      if (response == null || !response.Success)
        return null;
      return new SolrotiaMagneticTracks(response.Track1, response.Track2, response.Track3, response.EkTrack2);
    }

    /// <summary>
    /// Reads a card and generates its card token.
    /// </summary>
    public SolrotiaEftposResponseGenCardToken GenerateCardToken()
    {
      return doCall(new SolrotiaEftposRequestGenCardToken(SolrotiaEftXClient.getNextId())) as SolrotiaEftposResponseGenCardToken;
    }

    /// <summary>
    /// Charges an amount to a card.
    /// </summary>
    /// <param name="amount">Amount in cents.</param>
    /// <param name="tracks">Tracks of a card read before, or null for the controller to read the card.</param>
    /// <param name="receipts">The receipts of the transaction.</param>
    /// <returns>The transaction response, or null when the controller doesn't answer.</returns>
    public SolrotiaEftposResponseTransaction Debit(int amount, SolrotiaMagneticTracks tracks, out Receipts receipts)
    {
      SolrotiaEftposRequestTransaction request = new SolrotiaEftposRequestTransaction(SolrotiaEftXClient.getNextId());
      request.TxnType = "0";
      // The amount is sent as plain decimal digits of cents, for example 1250 for 12.50.
      request.AmountPurchase = amount.ToString();
      return doTransaction(request, tracks, out receipts);
    }

    /// <summary>
    /// Refunds an amount to a card.
    /// </summary>
    /// <param name="amount">Amount in cents.</param>
    /// <param name="tracks">Tracks of a card read before, or null for the controller to read the card.</param>
    /// <param name="receipts">The receipts of the transaction.</param>
    /// <returns>The transaction response, or null when the controller doesn't answer.</returns>
    public SolrotiaEftposResponseTransaction Credit(int amount, SolrotiaMagneticTracks tracks, out Receipts receipts)
    {
      SolrotiaEftposRequestTransaction request = new SolrotiaEftposRequestTransaction(SolrotiaEftXClient.getNextId());
      request.TxnType = "2";
      // A refund fills AmountRefund, while Debit fills AmountPurchase; only one of the two is set
      // per request.
      request.AmountRefund = amount.ToString();
      return doTransaction(request, tracks, out receipts);
    }

    /// <summary>
    /// Gets the last transaction.
    /// </summary>
    public SolrotiaEftposResponseLastTransaction GetLastTransaction()
    {
      return doCall(new SolrotiaEftposRequestLastTransaction(SolrotiaEftXClient.getNextId())) as SolrotiaEftposResponseLastTransaction;
    }

    /// <summary>
    /// Gets the receipts of the last transaction again.
    /// </summary>
    /// <returns>The receipts, or null when the controller doesn't answer.</returns>
    public Receipts RepeatReceipt()
    {
      SolrotiaEftposResponseLastReceipt response = doCall(new SolrotiaEftposRequestLastReceipt(SolrotiaEftXClient.getNextId())) as SolrotiaEftposResponseLastReceipt;
      if (response == null)
        return null;
      return _receiptProcessing.createReceipts(response.Receipt, response.Width, response.Success);
    }

    /// <summary>
    /// Cuts over the controller's settlement.
    /// </summary>
    public SolrotiaEftposResponseCutOver CutOver()
    {
      return doCall(new SolrotiaEftposRequestCutOver(SolrotiaEftXClient.getNextId())) as SolrotiaEftposResponseCutOver;
    }

    /// <summary>
    /// Sets the idle prompt of the pin pad; the controller doesn't answer it.
    /// </summary>
    public bool SetIdlePrompt(string line1, string line2)
    {
      SolrotiaEftposRequestSetIdlePrompt request = new SolrotiaEftposRequestSetIdlePrompt(SolrotiaEftXClient.getNextId());
      request.DisplayLine1 = line1;
      request.DisplayLine2 = line2;
      // This is sent without doCall, so no response is awaited.
      return _eftXClient.Send(request);
    }

    /// <summary>
    /// Presses a button of the pin pad; the controller doesn't answer it.
    /// </summary>
    public bool PressButton(SolrotiaEftposRequestPressButton.ButtonType button)
    {
      SolrotiaEftposRequestPressButton request = new SolrotiaEftposRequestPressButton(SolrotiaEftXClient.getNextId());
      request.Button = button;
      return _eftXClient.Send(request);
    }

    /// <summary>
    /// Looks a card up at the Entry/Exit Server by its card tokens; the response comes through EESResponseReceived.
    /// </summary>
    /// <returns>false when no Entry/Exit Server is configured or the request can't be sent.</returns>
    public bool LookUpCard(SolrotiaEftposResponseGenCardToken token)
    {
      if (_eesClient == null)
        return false;
      CPOSCommServiceRequest request = new CPOSCommServiceRequest();
      // Ids are counted per Terminal instance, and the first request gets 1.
      request.requestID = ++_eesRequestId;
      // A null token is sent as 128 zero bytes with length 0.
      request.token1 = tokenBytes(token.CardToken, out request.token1Length);
      request.token2 = tokenBytes(token.PrevCardToken, out request.token2Length);
      // TryParse leaves 0 in the field when the text is null or not a number, so such an expiry or
      // suffix is sent as 0.
      long.TryParse(token.CardTokenExpiry, out request.expiry1);
      long.TryParse(token.PrevCardTokenExpiry, out request.expiry2);
      uint.TryParse(token.CardSuffix, out request.actualCardSuffix);
      return _eesClient.Send(EntryExitServerComm.encodeRequest(request));
    }

    /// <summary>
    /// Both clients may be null, because Install may not have run and the Entry/Exit Server may not
    /// be in use.
    /// </summary>
    public void Dispose()
    {
      if (_eftXClient != null)
        _eftXClient.Dispose();
      if (_eesClient != null)
        _eesClient.Dispose();
    }

    private SolrotiaEftposResponse doCall(SolrotiaEftposRequest request)
    {
      return doCall(new EftposCallSimple(request));
    }

    private SolrotiaEftposResponse doCall(EftposCallSimple call)
    {
      doCall((EftposCall)call);
      return call.Response;
    }

    private void doCall(EftposCall call)
    {
      SolrotiaEftXClient.CallResult result = _eftXClient.doCall(call);
      // The call result is only traced. Callers see a failure only as a null response.
      onTrace(TraceLevel.Info, "Solrotia.SkidataTerminal : {0} call result {1}", call.RequestMessageType, result);
    }

    private SolrotiaEftposResponseTransaction doTransaction(SolrotiaEftposRequestTransaction request, SolrotiaMagneticTracks tracks, out Receipts receipts)
    {
      if (tracks != null)
      {
        request.Track1 = tracks.Track1;
        request.Track2 = tracks.Track2;
        request.Track3 = tracks.Track3;
        request.EkTrack2 = tracks.EkTrack2;
        // When the tracks were read before, the expiry sent is always ExpDateOverrideAsMMYY, not
        // one taken from the tracks.
        request.ExpiryDate = SolrotiaMagneticTracks.ExpDateOverrideAsMMYY;
      }
      EftposCallTransaction call = new EftposCallTransaction(request);
      doCall(call);

      // A transaction may end without a receipt message. The receipts are then built from null
      // text with width 0.
      SolrotiaEftposResponseReceipt receipt = call.Receipt;
      receipts = _receiptProcessing.createReceipts(receipt == null ? null : receipt.Receipt, receipt == null ? 0 : receipt.Width,
        call.Response != null && call.Response.Authorized);
      return call.Response;
    }

    private void onMessageReceived(SolrotiaEftXClient sender, SolrotiaEftposResponse response)
    {
      if (MessageReceived != null)
        MessageReceived(sender, response);
    }

    private void onEESResponseReceived(SolrotiaEESClient sender, CPOSCommServiceResponse response)
    {
      if (EESResponseReceived != null)
        EESResponseReceived(sender, response);
    }

    // a token as the request's field: its ASCII bytes in the field's 128 bytes, and their count
    private static byte[] tokenBytes(string token, out uint length)
    {
      // Encoding.ASCII turns characters outside ASCII into '?'. The count is taken before the
      // resize, so it is the token's own length.
      byte[] bytes = Encoding.ASCII.GetBytes(token ?? "");
      length = (uint)bytes.Length;
      // Array.Resize pads with zero bytes: a 40-character token gives 40 bytes followed by 88
      // zeros. A token longer than 128 bytes is cut to 128.
      Array.Resize(ref bytes, 128);
      return bytes;
    }

    private void onTrace(TraceLevel level, string format, params object[] args)
    {
      // Trace from the settings, the receipts and the client is dropped when the host attaches no
      // handler.
      if (DoTrace != null)
        DoTrace(level, format, args);
    }
  }
}
