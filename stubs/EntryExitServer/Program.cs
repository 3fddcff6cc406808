// Stand-in for Solrotia's Entry/Exit Server: it listens on TCP for the terminal's 308-byte request frames and
// answers each with a 192-byte response frame. A card token that it has not seen is a car's entry: it gets the
// next fake card number and is remembered; a token seen before is its exit, with the same fake card number.
// Usage: EntryExitServer [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Solrotia.SkidataTerminal;

namespace EntryExitServer
{
  public class Program
  {
    private const int _requestSize = 308;

    // fake card number and first time seen, by card token
    private Dictionary<string, Tuple<string, long>> _cards = new Dictionary<string, Tuple<string, long>>();
    private long _nextFakeCardNumber = 9990000000000001;

    public static void Main(string[] args)
    {
      int port = args.Length > 0 ? int.Parse(args[0]) : Config.EES_PORT_DEFAULT;
      Program server = new Program();
      TcpListener listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Console.WriteLine("EntryExitServer: listening on {0}", listener.LocalEndpoint);
      while (true)
      {
        TcpClient client = listener.AcceptTcpClient();
        Thread thread = new Thread(() => server.serve(client));
        thread.IsBackground = true;
        thread.Start();
      }
    }

    private void serve(TcpClient client)
    {
      using (client)
      {
        NetworkStream stream = client.GetStream();
        byte[] request = new byte[_requestSize];
        try
        {
          while (true)
          {
            // whole frames, however they arrive
            for (int count = 0, read; count < _requestSize; count += read)
            {
              read = stream.Read(request, count, _requestSize - count);
              if (read == 0)
                return;
            }
            byte[] response = answer(request);
            stream.Write(response, 0, response.Length);
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine("EntryExitServer: connection ended: {0}", ex.Message);
        }
      }
    }

    private byte[] answer(byte[] request)
    {
      BinaryReader reader = new BinaryReader(new MemoryStream(request));
      int version = reader.ReadInt32();
      ulong requestID = reader.ReadUInt64();
      reader.ReadBytes(16); // requestCode, cardListType, actualCardPrefix, actualCardSuffix
      long expiry1 = reader.ReadInt64();
      reader.ReadInt64(); // expiry2
      uint token1Length = reader.ReadUInt32();
      reader.ReadUInt32(); // token2Length
      byte[] token1 = reader.ReadBytes(128);
      string token = Encoding.ASCII.GetString(token1, 0, (int)Math.Min(token1Length, 128));

      Tuple<string, long> card;
      bool found;
      lock (_cards)
      {
        found = _cards.TryGetValue(token, out card);
        if (!found)
        {
          card = Tuple.Create((_nextFakeCardNumber++).ToString(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
          _cards[token] = card;
        }
      }
      Console.WriteLine("EntryExitServer: request {0} token {1}: {2} {3}", requestID, token, found ? "exit of" : "entry of", card.Item1);

      MemoryStream frame = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(frame);
      writer.Write(version);
      writer.Write(requestID);
      writer.Write(0); // responseCode
      writer.Write((uint)card.Item1.Length);
      writer.Write(token1Length);
      writer.Write(card.Item2);
      writer.Write(expiry1);
      writer.Write(found ? 1 : 0);
      byte[] fakeCardNumber = new byte[20];
      Encoding.ASCII.GetBytes(card.Item1, 0, card.Item1.Length, fakeCardNumber, 0);
      writer.Write(fakeCardNumber);
      writer.Write(token1);
      return frame.ToArray();
    }
  }
}
