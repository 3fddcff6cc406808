/*
 * Drives SolrotiaEftXClient against a LoopbackPeer acting as the SCR controller. The tests check
 * how replies are framed into messages when they are split across TCP packets, mixed with noise or
 * unknown types, or cut short, and how call results follow the state of the connection. newClient
 * connects to the peer's port and records every trace and the type of every message event.
 * answerStatus makes the peer answer each request with optional leading text plus a Status message
 * that echoes the request id, cut into two packets at a chosen offset.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Solrotia.SolrotiaEftX;
using Solrotia.SolrotiaEftX.Messages;
using Xunit;

public class ClientTests
{
  /// <summary>
  /// Collects every trace line the client emits, already formatted; CallResultsFollowTheConnection
  /// reads it to learn when the client has noticed a dropped connection. xUnit creates a new
  /// instance for each test, so this starts empty every time.
  /// </summary>
  BlockingCollection<string> traces = new BlockingCollection<string>();

  SolrotiaEftXClient newClient(LoopbackPeer peer, BlockingCollection<string> messages)
  {
    SolrotiaEftXClient client = new SolrotiaEftXClient(new IPEndPoint(IPAddress.Loopback, peer.Port), 3);
    client.DoTrace += (level, format, args) => traces.Add(string.Format(format, args));
    // With a null collection no handler is attached, which CallsFinishWithoutAMessageHandler
    // relies on.
    if (messages != null)
      client.EventMessageReceived += (sender, message) => messages.Add(message.Type);
    return client;
  }

  static EftposCallGetStatus getStatus()
  {
    return new EftposCallGetStatus(new SolrotiaEftposRequestGetStatus(SolrotiaEftXClient.getNextId()));
  }

  static void answerStatus(LoopbackPeer peer, string before, int split)
  {
    peer.AnswerMessages((type, id) =>
    {
      // The Status message carries the id parsed from the request, so the client can match the
      // reply to the call that is waiting.
      string packets = before + LoopbackPeer.Message("Status", id, "Ready", "1");
      // split must not exceed the text's length, or Substring throws inside the peer's receive
      // thread and nothing is sent. For example, with before 60 characters long and split 80, the
      // first packet holds all of before and the first 20 characters of Status.
      return new[] { packets.Substring(0, split), packets.Substring(split) };
    });
  }

  [Fact]
  public void MessagesAreFramedAcrossPackets()
  {
    BlockingCollection<string> messages = new BlockingCollection<string>();
    using (LoopbackPeer peer = LoopbackPeer.Scr())
    using (SolrotiaEftXClient client = newClient(peer, messages))
    {
      string display = LoopbackPeer.Message("Display", "1", "Text1", "INSERT CARD");
      // Splitting 20 characters past the end of Display puts the whole Display and the start of
      // Status in the first packet, so Status has to be rebuilt across two reads.
      answerStatus(peer, display, display.Length + 20);
      EftposCallGetStatus call = getStatus();

      Assert.Equal(SolrotiaEftXClient.CallResult.OK, client.doCall(call));

      Assert.True(((SolrotiaEftposResponseStatus)call.Response).Ready);
      // Display arrives unsolicited ahead of the reply and is still raised as an event, in order,
      // before Status.
      Assert.Equal(new[] { "Display", "Status" }, messages.ToArray());
    }
  }

  [Fact]
  public void NoiseAndUnknownTypesAreSkipped()
  {
    BlockingCollection<string> messages = new BlockingCollection<string>();
    using (LoopbackPeer peer = LoopbackPeer.Scr())
    using (SolrotiaEftXClient client = newClient(peer, messages))
    {
      string noise = "\0\r\nnoise" + LoopbackPeer.Message("Bogus", "1", "Ready", "1") + "more noise";
      // The split falls inside the Status message, and neither the Bogus message nor the noise
      // around it may be raised as an event.
      answerStatus(peer, noise, noise.Length + 5);

      Assert.Equal(SolrotiaEftXClient.CallResult.OK, client.doCall(getStatus()));

      Assert.Equal(new[] { "Status" }, messages.ToArray());

      // an XML declaration and a comment before the message
      answerStatus(peer, "<?xml version=\"1.0\"?>\r\n<!-- SCR -->\r\n", 1);
      // A split of 1 sends the first character of the declaration alone, ahead of the rest of the
      // text.
      Assert.Equal(SolrotiaEftXClient.CallResult.OK, client.doCall(getStatus()));

      // a message that breaks on its last line, its lines ended by \n alone
      string broken = LoopbackPeer.Message("Transaction", "1", "Success", "1", "ReCo", "00", "ResponseText", "APPROVED", "Authorized", "1",
        "TxnType", "0", "AmountPurchase", "1250", "AuthCode", "100001", "TxnRef", "TXN000001").Replace("</TxnRef>", "").Replace("\r\n", "\n");
      // The broken Transaction message goes in one packet and Status in the next, so the client
      // must get past the missing close tag and the bare \n line ends to find Status.
      answerStatus(peer, broken, broken.Length);
      Assert.Equal(SolrotiaEftXClient.CallResult.OK, client.doCall(getStatus()));
      // A second call on the same connection must still succeed after the broken message.
      Assert.Equal(SolrotiaEftXClient.CallResult.OK, client.doCall(getStatus()));
    }
  }

  [Fact]
  public void CallsFinishWithoutAMessageHandler()
  {
    using (LoopbackPeer peer = LoopbackPeer.Scr())
    using (SolrotiaEftXClient client = newClient(peer, null))
    {
      answerStatus(peer, "", 1);

      Assert.Equal(SolrotiaEftXClient.CallResult.OK, client.doCall(getStatus()));
    }
  }

  [Fact]
  public void CallResultsFollowTheConnection()
  {
    BlockingCollection<string> messages = new BlockingCollection<string>();
    using (LoopbackPeer peer = LoopbackPeer.Scr())
    using (SolrotiaEftXClient client = newClient(peer, messages))
    {
      // The peer's default Answer sends nothing, so this call ends without a reply.
      Assert.Equal(SolrotiaEftXClient.CallResult.ReceiveFailed, client.doCall(getStatus()));

      peer.Close();
      string trace;
      // Drains traces until the client reports a failed start, or until no trace arrives within 5
      // seconds, so the next call is made only after the client has seen the connection drop.
      while (traces.TryTake(out trace, 5000) && !trace.Contains("Start() Failed"))
      {
      }
      Assert.Equal(SolrotiaEftXClient.CallResult.SendFailed, client.doCall(getStatus()));

      // Listen reuses the port stored from the first start, so the client can reconnect to the
      // same endpoint.
      peer.Listen();
      answerStatus(peer, "", 1);
      Assert.Equal(SolrotiaEftXClient.CallResult.OK, client.doCall(getStatus()));
    }
  }
}
