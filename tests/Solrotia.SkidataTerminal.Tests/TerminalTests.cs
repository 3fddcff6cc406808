/*
 * Runs each Terminal operation against an SCR peer that answers with scripted controller messages.
 * Each test checks the value returned, the request the peer received and the unsolicited messages
 * passed on through MessageReceived. Every test installs a terminal with its own device file
 * pointing at the peer, and every answer is built for the request's id.
 */
using System;
using System.Collections.Concurrent;
using SkiData.ElectronicPayment;
using Solrotia.SkidataTerminal;
using Solrotia.SolrotiaEftX.Messages;
using Xunit;

public class TerminalTests
{
  /// <summary>
  /// Its two digits after '=' come back as 49 wherever the terminal returns or sends the track.
  /// </summary>
  const string Track2 = "4111111111111111=29121010000000000000";
  /// <summary>
  /// Three blank 30-character rows followed by DECLINED, which processing is expected to cut down
  /// to the DECLINED row alone.
  /// </summary>
  static readonly string Declined = "".PadRight(90) + "DECLINED".PadRight(30);

  static string msg(string type, string id, params string[] elements)
  {
    return LoopbackPeer.Message(type, id, elements);
  }

  [Fact]
  public void GetStatusReturnsTheStatusResponse()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      scr.AnswerMessages((type, id) => new[] { msg("Status", id, "Ready", "1") });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        Assert.True(terminal.GetStatus().Ready);
        // The request the terminal sent carries the type GetStatus.
        Assert.Equal("GetStatus", LoopbackPeer.Attribute(scr.NextRequest(), "type"));
      }
    }
  }

  [Fact]
  public void ReadCardReturnsTheTracksAndHandsOnTheUnsolicitedMessages()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      string success = "1";
      // One request draws four replies; the terminal must pass all four on as events and take the
      // tracks from the ReadCard reply.
      scr.AnswerMessages((type, id) => new[] { msg("Display", id, "Text1", "INSERT CARD", "DisplayPromptId", "1"), msg("CardIn", id),
        msg("ReadCard", id, "Success", success, "Track1", "B4111", "Track2", Track2, "EkTrack2", "EK"), msg("CardOut", id) });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        BlockingCollection<string> messages = new BlockingCollection<string>();
        terminal.MessageReceived += (sender, message) => messages.Add(message.Type);

        SolrotiaMagneticTracks tracks = terminal.ReadCard();

        Assert.Equal("B4111", tracks.Track1);
        // "29" after '=' comes back as "49", while Track1 and EkTrack2 pass through unchanged.
        Assert.Equal("4111111111111111=49121010000000000000", tracks.Track2);
        Assert.Equal("EK", tracks.EkTrack2);
        foreach (string type in new[] { "Display", "CardIn", "ReadCard", "CardOut" })
        {
          string received;
          // Each event is awaited for up to 2 seconds and checked against the order in which it
          // was sent.
          Assert.True(messages.TryTake(out received, 2000));
          Assert.Equal(type, received);
        }
        // The answer lambda captures success, so the next reply reports failure and ReadCard must
        // return null.
        success = "0";
        Assert.Null(terminal.ReadCard());
      }
    }
  }

  [Fact]
  public void GenerateCardTokenReturnsTheToken()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      scr.AnswerMessages((type, id) => new[] { msg("CardToken", id, "Success", "1", "CardToken", "ABC123", "CardTokenExpiry", "2912", "CardSuffix", "1111") });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        SolrotiaEftposResponseGenCardToken token = terminal.GenerateCardToken();

        Assert.Equal("ABC123", token.CardToken);
        // Expiry and suffix stay the strings the controller sent.
        Assert.Equal("2912", token.CardTokenExpiry);
        Assert.Equal("1111", token.CardSuffix);
        Assert.Equal("CardToken", LoopbackPeer.Attribute(scr.NextRequest(), "type"));
      }
    }
  }

  [Fact]
  public void DebitChargesTheCardReadBefore()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      string receipt = "CARD 411111......1111".PadRight(30) + "APPROVED".PadRight(30);
      // The Receipt message comes before Transaction, and with no receipt settings its 30-wide
      // text passes through unchanged.
      scr.AnswerMessages((type, id) => new[] { msg("Receipt", id, "Receipt", receipt, "ReceiptWidth", "30"),
        msg("Transaction", id, "Success", "1", "Authorized", "1", "AmountPurchase", "1250") });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        Receipts receipts;
        SolrotiaEftposResponseTransaction response = terminal.Debit(1250, new SolrotiaMagneticTracks("B4111", Track2, null, "EK"), out receipts);

        Assert.True(response.Authorized);
        Assert.Equal(receipt, receipts.CustomerReceipt.Text);
        string request = scr.NextRequest();
        Assert.Contains("<AmountPurchase>1250</AmountPurchase>", request);
        Assert.Contains("<TxnType>0</TxnType>", request);
        Assert.Contains("<Track2>4111111111111111=49121010000000000000</Track2>", request);
        Assert.Contains("<EkTrack2>EK</EkTrack2>", request);
        // The four digits after '=' in the rewritten track, 4912, are sent with their halves
        // swapped as 1249. TxnType 0 marks this as the Debit request.
        Assert.Contains("<ExpiryDate>1249</ExpiryDate>", request);
      }
    }
  }

  [Fact]
  public void CreditWithoutTracksLetsTheControllerReadTheCard()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      scr.AnswerMessages((type, id) => new[] { msg("Receipt", id, "Receipt", Declined, "ReceiptWidth", "30"),
        msg("Transaction", id, "Success", "1", "Authorized", "0", "ReCo", "05") });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        Receipts receipts;
        // Null tracks leave the card reading to the controller, so neither Track2 nor ExpiryDate
        // may appear in the request.
        SolrotiaEftposResponseTransaction response = terminal.Credit(300, null, out receipts);

        Assert.Equal("05", response.ReCo);
        // The declined receipt comes back without its three blank rows.
        Assert.Equal("DECLINED".PadRight(30), receipts.CustomerReceipt.Text);
        string request = scr.NextRequest();
        Assert.Contains("<AmountRefund>300</AmountRefund>", request);
        // A credit is sent as TxnType 2, with the amount in AmountRefund instead of
        // AmountPurchase.
        Assert.Contains("<TxnType>2</TxnType>", request);
        Assert.DoesNotContain("Track2", request);
        Assert.DoesNotContain("ExpiryDate", request);
      }
    }
  }

  [Fact]
  public void GetLastTransactionReturnsIt()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      // Replies with the request's own type, so the assertion on the request shows which type the
      // terminal used.
      scr.AnswerMessages((type, id) => new[] { msg(type, id, "Success", "1", "TxnRef", "TXN000007") });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        Assert.Equal("TXN000007", terminal.GetLastTransaction().TxnRef);
        Assert.Equal("LastTransaction", LoopbackPeer.Attribute(scr.NextRequest(), "type"));
      }
    }
  }

  [Fact]
  public void RepeatReceiptProcessesTheLastReceipt()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      scr.AnswerMessages((type, id) => new[] { msg(type, id, "Success", "0", "Receipt", Declined, "ReceiptWidth", "30") });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        // Even with Success 0, the receipt in the reply is processed and returned, losing its
        // blank rows.
        Assert.Equal("DECLINED".PadRight(30), terminal.RepeatReceipt().CustomerReceipt.Text);
        Assert.Equal("LastReceipt", LoopbackPeer.Attribute(scr.NextRequest(), "type"));
      }
    }
  }

  [Fact]
  public void SetParameterReachesTheReceipts()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      scr.AnswerMessages((type, id) => new[] { msg(type, id, "Success", "1", "Receipt", "CARD 411111......1111".PadRight(30)) });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        // A setting changed after Install must reach the receipt processing that RepeatReceipt
        // uses.
        terminal.SetParameter(new Parameter("MaskCardBIN", "1"));

        Assert.Equal("CARD ******......1111".PadRight(30), terminal.RepeatReceipt().CustomerReceipt.Text);
      }
    }
  }

  [Fact]
  public void CutOverReturnsItsResponse()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      scr.AnswerMessages((type, id) => new[] { msg(type, id, "Success", "1", "ResponseText", "CUTOVER 2 TXNS") });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        SolrotiaEftposResponseCutOver response = terminal.CutOver();

        // The reply echoes the request type, and its Success and ResponseText must come back in
        // the response.
        Assert.True(response.Success);
        Assert.Equal("CUTOVER 2 TXNS", response.ResponseText);
      }
    }
  }

  [Fact]
  public void SetIdlePromptSendsTheLines()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    using (Terminal terminal = LoopbackPeer.Install(scr))
    {
      // The peer's default Answer sends nothing, yet SetIdlePrompt returns true.
      Assert.True(terminal.SetIdlePrompt("HELLO", "THERE"));

      string request = scr.NextRequest();
      // Both lines must be sent as adjacent elements, with no whitespace between them.
      Assert.Contains("<DisplayLine1>HELLO</DisplayLine1><DisplayLine2>THERE</DisplayLine2>", request);
    }
  }

  [Fact]
  public void PressButtonSendsTheButton()
  {
    using (LoopbackPeer scr = LoopbackPeer.Scr())
    {
      scr.AnswerMessages((type, id) => new[] { msg("ClearDisplay", id) });
      using (Terminal terminal = LoopbackPeer.Install(scr))
      {
        BlockingCollection<string> messages = new BlockingCollection<string>();
        terminal.MessageReceived += (sender, message) => messages.Add(message.Type);

        // The peer's ClearDisplay reply must also be raised as a message event.
        Assert.True(terminal.PressButton(SolrotiaEftposRequestPressButton.ButtonType.Cancel));

        Assert.Contains("<Button>Cancel</Button>", scr.NextRequest());
        string received;
        Assert.True(messages.TryTake(out received, 2000));
        Assert.Equal("ClearDisplay", received);
      }
    }
  }
}
