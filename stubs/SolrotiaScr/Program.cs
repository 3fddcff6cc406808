// Stand-in for the Solrotia SCR payment controller, a device: it listens on TCP for the terminal's XML requests
// and answers them as the controller does, each element on its own line, for one presented card.
// Usage: SolrotiaScr [port [track1 [track2 [track3]]]]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Solrotia.SkidataTerminal;

namespace SolrotiaScr
{
  public class Program
  {
    private const int _receiptWidth = 30;

    private string _track1;
    private string _track2;
    private string _track3;
    private int _txnCount;
    private string[] _lastTransaction;
    private string _lastReceipt;
    private int _cutOverCount;
    private long _cutOverTotal;

    public Program(string track1, string track2, string track3)
    {
      _track1 = track1;
      _track2 = track2;
      _track3 = track3;
    }

    public static void Main(string[] args)
    {
      int port = args.Length > 0 ? int.Parse(args[0]) : Config.UPT_PORT_DEFAULT;
      Program controller = new Program(
        args.Length > 1 ? args[1] : "B4111111111111111^SOLROTIA/TEST CARD^2912101000000000000",
        args.Length > 2 ? args[2] : "4111111111111111=29121010000000000000",
        args.Length > 3 ? args[3] : "");
      TcpListener listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Console.WriteLine("SolrotiaScr: listening on {0}", listener.LocalEndpoint);
      while (true)
      {
        TcpClient client = listener.AcceptTcpClient();
        Thread thread = new Thread(() => controller.serve(client));
        thread.IsBackground = true;
        thread.Start();
      }
    }

    private void serve(TcpClient client)
    {
      using (client)
      {
        NetworkStream stream = client.GetStream();
        StringBuilder received = new StringBuilder();
        byte[] buffer = new byte[4096];
        int read;
        try
        {
          while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
          {
            received.Append(Encoding.ASCII.GetString(buffer, 0, read));
            string text = received.ToString();
            int end;
            while ((end = text.IndexOf("</Message>")) >= 0)
            {
              end += "</Message>".Length;
              int start = text.IndexOf("<Message");
              XmlDocument request = new XmlDocument();
              request.LoadXml(text.Substring(start, end - start));
              text = text.Substring(end);
              foreach (string response in answer(request.DocumentElement))
              {
                byte[] bytes = Encoding.ASCII.GetBytes(response);
                stream.Write(bytes, 0, bytes.Length);
              }
            }
            received.Clear().Append(text);
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine("SolrotiaScr: connection ended: {0}", ex.Message);
        }
      }
    }

    private List<string> answer(XmlElement request)
    {
      lock (this)
      {
        string type = request.GetAttribute("type");
        string id = request.GetAttribute("id");
        Console.WriteLine("SolrotiaScr: {0} {1}", type, id);
        List<string> responses = new List<string>();
        switch (type)
        {
          case "GetStatus":
            responses.Add(message("Status", id, "Ready", "1"));
            break;
          case "ReadCard":
            responses.Add(message("Display", id, "Text1", element(request, "Text1") ?? "INSERT CARD", "Text2", element(request, "Text2"), "DisplayPromptId", "1"));
            responses.Add(message("CardIn", id, "CardType", issuer(cardNumber(_track2))));
            responses.Add(message("ReadCard", id, "Success", "1", "ReCo", "00", "Track1", _track1, "Track2", _track2, "Track3", _track3,
              "CardBin", cardNumber(_track2).Substring(0, 6)));
            responses.Add(message("CardOut", id));
            break;
          case "CardToken":
            {
              string number = cardNumber(_track2);
              byte[] hash = SHA256.HashData(Encoding.ASCII.GetBytes(number));
              responses.Add(message("CardToken", id, "Success", "1", "ReCo", "00", "CardToken", Convert.ToHexString(hash).Substring(0, 32),
                "CardTokenExpiry", expiry(_track2), "CardSuffix", number.Substring(number.Length - 4), "CardIssuer", issuer(number)));
            }
            break;
          case "Transaction":
            responses.AddRange(transaction(request, id));
            break;
          case "LastTransaction":
            responses.Add(_lastTransaction == null ? message(type, id, "Success", "0") : message(type, id, _lastTransaction));
            break;
          case "LastReceipt":
            responses.Add(_lastReceipt == null ? message(type, id, "Success", "0")
              : message(type, id, "Success", "1", "Receipt", _lastReceipt, "ReceiptWidth", _receiptWidth.ToString()));
            break;
          case "CutOver":
            responses.Add(message(type, id, "Success", "1", "ReCo", "00",
              "ResponseText", string.Format(CultureInfo.InvariantCulture, "CUTOVER {0} TXNS TOTAL {1}", _cutOverCount, amountText(_cutOverTotal))));
            _cutOverCount = 0;
            _cutOverTotal = 0;
            break;
          case "IdlePrompt":
            responses.Add(message("Display", id, "Text1", element(request, "DisplayLine1"), "Text2", element(request, "DisplayLine2")));
            break;
          case "Button":
            responses.Add(message("ClearDisplay", id));
            break;
          default:
            Console.WriteLine("SolrotiaScr: no answer to {0}", type);
            break;
        }
        return responses;
      }
    }

    private List<string> transaction(XmlElement request, string id)
    {
      bool refund = element(request, "TxnType") == "2";
      string amountElement = refund ? "AmountRefund" : "AmountPurchase";
      long amount;
      long.TryParse(element(request, amountElement), out amount);
      bool approved = amount > 0;
      string number = cardNumber(element(request, "Track2") ?? _track2);
      string masked = number.Substring(0, 6) + new string('.', number.Length - 10) + number.Substring(number.Length - 4);
      string txnRef = (++_txnCount).ToString("TXN000000");

      StringBuilder receipt = new StringBuilder();
      foreach (string line in new string[] {
        "SOLROTIA PARKING",
        receiptLine("CARD", masked),
        receiptLine("AID", number[0] == '5' ? "A0000000041010" : "A0000000031010"),
        receiptLine(refund ? "REFUND" : "PURCHASE", amountText(amount)),
        receiptLine("TOTAL", amountText(amount)),
        approved ? "APPROVED" : "DECLINED" })
        receipt.Append(line.PadRight(_receiptWidth));
      _lastReceipt = receipt.ToString();

      _lastTransaction = new string[] { "Success", "1", "Authorized", approved ? "1" : "0", "ReCo", approved ? "00" : "05",
        "ResponseText", approved ? "APPROVED" : "DECLINED", "TxnType", refund ? "2" : "0", amountElement, amount.ToString(),
        "CardNumber", masked, "AuthCode", approved ? (100000 + _txnCount).ToString() : null, "TxnRef", txnRef };
      if (approved)
      {
        _cutOverCount++;
        _cutOverTotal += refund ? -amount : amount;
      }
      return new List<string> {
        message("Receipt", id, "Receipt", _lastReceipt, "ReceiptWidth", _receiptWidth.ToString()),
        message("Transaction", id, _lastTransaction) };
    }

    private static string receiptLine(string label, string value)
    {
      return label + value.PadLeft(_receiptWidth - label.Length);
    }

    private static string amountText(long cents)
    {
      return string.Format(CultureInfo.InvariantCulture, "AUD{0:0.00}", cents / 100m);
    }

    // the card number: the digits of track 2 before the field separator
    private static string cardNumber(string track2)
    {
      int sep = track2.IndexOfAny(new char[] { '=', 'D' });
      return (sep < 0 ? track2 : track2.Substring(0, sep)).TrimStart(';');
    }

    // the card's expiry, YYMM after the field separator
    private static string expiry(string track2)
    {
      int sep = track2.IndexOfAny(new char[] { '=', 'D' });
      return sep < 0 || sep + 5 > track2.Length ? null : track2.Substring(sep + 1, 4);
    }

    private static string issuer(string number)
    {
      switch (number[0])
      {
        case '3': return "AMEX";
        case '4': return "VISA";
        case '5': return "MASTERCARD";
        default: return "UNKNOWN";
      }
    }

    private static string element(XmlElement request, string name)
    {
      XmlNode node = request.SelectSingleNode(name);
      return node == null ? null : node.InnerText;
    }

    // a message as the controller sends it: each element on its own line, empty ones left out
    private static string message(string type, string id, params string[] elements)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("<Message type=\"{0}\" id=\"{1}\">\r\n", type, id);
      for (int n = 0; n < elements.Length; n += 2)
      {
        if (!string.IsNullOrEmpty(elements[n + 1]))
          sb.AppendFormat("<{0}>{1}</{0}>\r\n", elements[n], SecurityElement.Escape(elements[n + 1]));
      }
      sb.Append("</Message>");
      return sb.ToString();
    }
  }
}
