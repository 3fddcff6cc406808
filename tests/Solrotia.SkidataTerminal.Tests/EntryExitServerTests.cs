/*
 * Tests the Entry/Exit Server link: decoding the binary response frame, the fixed-size request
 * that LookUpCard sends for a card token, and delivery of responses however TCP splits them. A
 * terminal is installed against two peers: an SCR peer that supplies the card token and an EES
 * peer that frames requests at 308 bytes. responseFrame builds response frames with BinaryWriter,
 * which writes little-endian.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Solrotia.EntryExitServer;
using Solrotia.SkidataTerminal;
using Solrotia.SolrotiaEftX.Messages;
using Xunit;

public class EntryExitServerTests
{
  static byte[] responseFrame(ulong requestID, int cardFound, string fakeCardNumber)
  {
    MemoryStream frame = new MemoryStream();
    BinaryWriter writer = new BinaryWriter(frame);
    // Field order: int32 version, uint64 request id, int32 response code, uint32 fake card number
    // length, uint32 token length 5, int64 created, int64 expiry and int32 cardFound. These are
    // followed by a 20-byte number and a 128-byte token, both zero-padded, for 192 bytes in all.
    writer.Write(3); writer.Write(requestID); writer.Write(-4); writer.Write((uint)fakeCardNumber.Length); writer.Write(5u);
    writer.Write(1700000000L); writer.Write(2912L); writer.Write(cardFound);
    writer.Write(Encoding.ASCII.GetBytes(fakeCardNumber.PadRight(20, '\0')));
    writer.Write(Encoding.ASCII.GetBytes("TOKEN".PadRight(128, '\0')));
    return frame.ToArray();
  }

  static LoopbackPeer eesPeer()
  {
    // Each request is 308 bytes, so this returns 308 once that many bytes are buffered and 0 to
    // wait for more.
    return new LoopbackPeer(bytes => bytes.Count >= 308 ? 308 : 0);
  }

  // a card token from the controller, through the terminal
  static SolrotiaEftposResponseGenCardToken cardToken(Terminal terminal, LoopbackPeer scr, params string[] elements)
  {
    // The SCR peer echoes back the request's own type and id with the given elements, so any
    // request type gets a matching reply.
    scr.AnswerMessages((type, id) => new[] { LoopbackPeer.Message(type, id, elements) });
    return terminal.GenerateCardToken();
  }

  [Fact]
  public void DecodeResponseReadsTheFrame()
  {
    // The 100 zero bytes after the 192-byte frame must be ignored by decodeResponse.
    byte[] frame = responseFrame(0x0102030405060708UL, 1, "9990000000000001").Concat(new byte[100]).ToArray();

    CPOSCommServiceResponse response = EntryExitServerComm.decodeResponse(frame);

    Assert.Equal(3, response.version);
    Assert.Equal(0x0102030405060708UL, response.requestID);
    Assert.Equal(-4, response.responseCode);
    Assert.Equal(1700000000L, response.created);
    Assert.Equal(2912L, response.expiry);
    Assert.Equal(1, response.cardFound);
    // Only the first fakeCardNumberLength bytes, 16 here, hold the number; the rest of the 20-byte
    // field is padding.
    Assert.Equal("9990000000000001", Encoding.ASCII.GetString(response.fakeCardNumber, 0, (int)response.fakeCardNumberLength));
    Assert.Equal("TOKEN", Encoding.ASCII.GetString(response.token, 0, (int)response.tokenLength));
  }

  [Fact]
  public void LookUpCardSendsTheTokensFields()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    using (LoopbackPeer ees = eesPeer())
    using (Terminal terminal = LoopbackPeer.Install(scr, ees))
    {
      SolrotiaEftposResponseGenCardToken token = cardToken(terminal, scr, "Success", "1", "CardToken", "TOKEN1", "CardTokenExpiry", "2912",
        "PrevCardToken", "TOKEN0", "CardSuffix", "1111");

      // Both calls return true even though the EES peer, with its default Answer, never responds.
      Assert.True(terminal.LookUpCard(token));
      Assert.True(terminal.LookUpCard(token));

      // Request layout: 4 bytes, an 8-byte request id, 12 skipped bytes, the card suffix 1111 as a
      // uint32, the expiry 2912 as an int64, an int64 of 0, then both token lengths (6 and 6). The
      // token and previous token follow in 128-byte zero-padded fields, 308 bytes in all.
      BinaryReader request = new BinaryReader(new MemoryStream(ees.NextFrame()));
      Assert.Equal(308, request.BaseStream.Length);
      request.ReadInt32();
      ulong requestID = request.ReadUInt64();
      request.ReadBytes(12);
      Assert.Equal(1111u, request.ReadUInt32());
      Assert.Equal(2912L, request.ReadInt64());
      Assert.Equal(0L, request.ReadInt64());
      Assert.Equal(6u, request.ReadUInt32());
      Assert.Equal(6u, request.ReadUInt32());
      Assert.Equal("TOKEN1", Encoding.ASCII.GetString(request.ReadBytes(128)).TrimEnd('\0'));
      Assert.Equal("TOKEN0", Encoding.ASCII.GetString(request.ReadBytes(128)).TrimEnd('\0'));
      // Reads only the request id at offset 4 of the second frame; each lookup must use a new id.
      Assert.NotEqual(requestID, new BinaryReader(new MemoryStream(ees.NextFrame(), 4, 8)).ReadUInt64());
    }
  }

  [Fact]
  public void ResponsesReachTheTerminalHoweverTheyArrive()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    using (LoopbackPeer ees = eesPeer())
    using (Terminal terminal = LoopbackPeer.Install(scr, ees))
    {
      BlockingCollection<CPOSCommServiceResponse> responses = new BlockingCollection<CPOSCommServiceResponse>();
      terminal.EESResponseReceived += (sender, response) => responses.Add(response);
      byte[] frames = responseFrame(1, 0, "9990000000000001").Concat(responseFrame(2, 1, "9990000000000001"))
        .Concat(responseFrame(3, 1, "9990000000000002")).ToArray();
      // Three 192-byte frames make 576 bytes. Cutting at 500 splits the third frame, which starts
      // at 384, into 116 bytes in the first packet and 76 in the second.
      ees.Answer = request => new[] { frames.Take(500).ToArray(), frames.Skip(500).ToArray() };

      Assert.True(terminal.LookUpCard(cardToken(terminal, scr, "Success", "1", "CardToken", "TOKEN1")));

      foreach (ulong requestID in new ulong[] { 1, 2, 3 })
      {
        CPOSCommServiceResponse response;
        // Each response must be raised exactly once, in order, within 5 seconds.
        Assert.True(responses.TryTake(out response, 5000));
        Assert.Equal(requestID, response.requestID);
        Assert.Equal(requestID == 1 ? 0 : 1, response.cardFound);
        Assert.Equal(requestID == 3 ? "9990000000000002" : "9990000000000001", Encoding.ASCII.GetString(response.fakeCardNumber, 0, 16));
      }
    }
  }

  [Fact]
  public void LookUpCardWithoutAnEntryExitServerIsNotSent()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    using (Terminal terminal = LoopbackPeer.Install(scr))
    {
      // With no EntryExitServerEndpoint in the device file, LookUpCard returns false.
      Assert.False(terminal.LookUpCard(cardToken(terminal, scr, "Success", "1", "CardToken", "TOKEN1")));
    }
  }
}
