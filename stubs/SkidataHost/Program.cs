// Stand-in for Skidata's parking host, the program that loads the terminal plug-in: it creates a Terminal,
// installs it, prints its trace and the controller's messages, and runs typed commands, one a line.
// Usage: SkidataHost [deviceId [deviceName]]
using System;
using System.Text;
using System.Threading;
using SkiData.ElectronicPayment;
using Solrotia.SkidataTerminal;
using Solrotia.SolrotiaEftX.Messages;

namespace SkidataHost
{
  public class Program
  {
    private const string _commands = "commands: status, readcard, token, debit AMOUNT, credit AMOUNT, lasttxn, lastreceipt, cutover, "
      + "idle LINE1 LINE2, button Ok|Cancel|Yes|No, set KEY VALUE, ees, quit";

    // width of the host's receipt printer
    private const int _printerWidth = 30;

    public static void Main(string[] args)
    {
      using (Terminal terminal = new Terminal())
      {
        terminal.DoTrace += (level, format, values) => Console.WriteLine("trace {0}: {1}", level, string.Format(format, values));
        terminal.MessageReceived += (sender, message) => printMessage(message);
        AutoResetEvent eesAnswered = new AutoResetEvent(false);
        terminal.EESResponseReceived += (sender, response) =>
        {
          Console.WriteLine("ees: request {0} cardFound {1} card {2}", response.requestID,
            response.cardFound, Encoding.ASCII.GetString(response.fakeCardNumber, 0, (int)Math.Min(response.fakeCardNumberLength, 20)));
          eesAnswered.Set();
        };
        terminal.Install(args.Length > 0 ? args[0] : "", args.Length > 1 ? args[1] : "");

        SolrotiaMagneticTracks tracks = null;
        SolrotiaEftposResponseGenCardToken token = null;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
          string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
          if (words.Length == 0)
            continue;
          if (words[0] == "quit")
            break;
          Console.WriteLine("> {0}", line);
          Receipts receipts;
          switch (words[0])
          {
            case "status":
              SolrotiaEftposResponseStatus status = terminal.GetStatus();
              Console.WriteLine(status == null ? "status: no answer" : "status: ready " + status.Ready);
              break;
            case "readcard":
              tracks = terminal.ReadCard();
              Console.WriteLine(tracks == null ? "readcard: no card read"
                : string.Format("readcard: track1 '{0}' track2 '{1}' track3 '{2}'", tracks.Track1, tracks.Track2, tracks.Track3));
              break;
            case "token":
              token = terminal.GenerateCardToken();
              Console.WriteLine(token == null ? "token: no answer" : string.Format("token: success {0} token {1} expiry {2} suffix {3} issuer {4}",
                token.Success, token.CardToken, token.CardTokenExpiry, token.CardSuffix, token.CardIssuer));
              break;
            case "debit":
            case "credit":
              int amount = words.Length > 1 ? int.Parse(words[1]) : 0;
              SolrotiaEftposResponseTransaction txn = words[0] == "debit"
                ? terminal.Debit(amount, tracks, out receipts)
                : terminal.Credit(amount, tracks, out receipts);
              Console.WriteLine(txn == null ? words[0] + ": no answer" : string.Format(
                "{0}: success {1} authorized {2} reco {3} '{4}' amount {5} card {6} auth {7} ref {8}", words[0], txn.Success, txn.Authorized,
                txn.ReCo, txn.ResponseText, txn.AmountPurchase ?? txn.AmountRefund, txn.CardNumber, txn.AuthCode, txn.TxnRef));
              printReceipts(receipts);
              break;
            case "lasttxn":
              SolrotiaEftposResponseLastTransaction last = terminal.GetLastTransaction();
              Console.WriteLine(last == null ? "lasttxn: no answer" : string.Format(
                "lasttxn: success {0} authorized {1} reco {2} '{3}' amount {4} card {5} auth {6} ref {7}", last.Success, last.Authorized,
                last.ReCo, last.ResponseText, last.AmountPurchase ?? last.AmountRefund, last.CardNumber, last.AuthCode, last.TxnRef));
              break;
            case "lastreceipt":
              receipts = terminal.RepeatReceipt();
              Console.WriteLine(receipts == null ? "lastreceipt: no answer" : "lastreceipt:");
              printReceipts(receipts);
              break;
            case "cutover":
              SolrotiaEftposResponseCutOver cutOver = terminal.CutOver();
              Console.WriteLine(cutOver == null ? "cutover: no answer"
                : string.Format("cutover: success {0} reco {1} '{2}'", cutOver.Success, cutOver.ReCo, cutOver.ResponseText));
              break;
            case "idle":
              Console.WriteLine("idle: sent {0}", terminal.SetIdlePrompt(words.Length > 1 ? words[1] : "", words.Length > 2 ? words[2] : ""));
              break;
            case "button":
              SolrotiaEftposRequestPressButton.ButtonType button;
              if (words.Length > 1 && Enum.TryParse(words[1], true, out button))
                Console.WriteLine("button: sent {0}", terminal.PressButton(button));
              else
                Console.WriteLine("button: Ok, Cancel, Yes or No");
              break;
            case "ees":
              if (token == null)
              {
                Console.WriteLine("ees: no card token, run token first");
                break;
              }
              eesAnswered.Reset();
              bool sent = terminal.LookUpCard(token);
              Console.WriteLine("ees: sent " + sent);
              if (sent && !eesAnswered.WaitOne(TimeSpan.FromSeconds(terminal.Config.XmlRespTimeoutSec)))
                Console.WriteLine("ees: no answer");
              break;
            case "set":
              terminal.SetParameter(new Parameter(words.Length > 1 ? words[1] : "", words.Length > 2 ? words[2] : ""));
              break;
            default:
              Console.WriteLine(_commands);
              break;
          }
        }
      }
    }

    private static void printMessage(SolrotiaEftposResponse message)
    {
      if (message is SolrotiaEftposResponseDisplay)
      {
        SolrotiaEftposResponseDisplay display = (SolrotiaEftposResponseDisplay)message;
        Console.WriteLine("display: '{0}' '{1}'", display.Line1Text, display.Line2Text);
      }
      else
        Console.WriteLine("message: {0} {1}", message.Type, message.MessageId);
    }

    // prints receipts as the host's printer does: line by line, wrapped at its width
    private static void printReceipts(Receipts receipts)
    {
      if (receipts == null)
        return;
      foreach (Receipt receipt in new Receipt[] { receipts.CustomerReceipt, receipts.DealerReceipt })
      {
        if (receipt == null)
          continue;
        Console.WriteLine(receipt == receipts.CustomerReceipt ? "customer receipt:" : "dealer receipt:");
        foreach (string line in receipt.Text.Replace("\r\n", "\n").Split('\n'))
        {
          for (int n = 0; n < line.Length; n += _printerWidth)
            Console.WriteLine("  |{0}|", line.Substring(n, Math.Min(_printerWidth, line.Length - n)));
        }
      }
    }
  }
}
