/*
 * Runs a TCP server on loopback for the tests, listening on a port the system picks. Each accepted
 * connection is read on its own background thread, and the incoming bytes are cut into frames with
 * the supplied length function. Every frame is queued in Frames, and the packets Answer returns
 * for it are sent back. Scr frames the SCR controller's XML, Message and AnswerMessages build and
 * answer those messages, and Install writes a device file so a Terminal connects to one or two
 * peers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Solrotia.SkidataTerminal;

/// <summary>
/// A peer on loopback that the tests own: takes frames and answers each with the packets that Answer gives.
/// </summary>
public class LoopbackPeer : IDisposable
{
  /// <summary>
  /// Given the bytes buffered so far, returns the length of the first complete frame, or 0 when
  /// more bytes are needed.
  /// </summary>
  private Func<List<byte>, int> _frameLength;
  private TcpListener _listener;
  /// <summary>
  /// The most recently accepted connection, which Close shuts.
  /// </summary>
  private Socket _socket;

  /// <summary>
  /// 0 until the first Listen, where a port of 0 lets the system choose one; later Listen calls
  /// reuse the port stored here.
  /// </summary>
  public int Port;
  /// <summary>
  /// Can be replaced at any time, because receive reads it again for each frame.
  /// </summary>
  public Func<byte[], byte[][]> Answer = frame => new byte[0][];
  /// <summary>
  /// Every frame received, in arrival order, for NextFrame and NextRequest.
  /// </summary>
  public BlockingCollection<byte[]> Frames = new BlockingCollection<byte[]>();

  public LoopbackPeer(Func<List<byte>, int> frameLength)
  {
    _frameLength = frameLength;
    Listen();
  }

  // a peer of the SCR controller, framing on </Message>
  public static LoopbackPeer Scr()
  {
    return new LoopbackPeer(bytes =>
    {
      int end = Encoding.ASCII.GetString(bytes.ToArray()).IndexOf("</Message>");
      // For a buffer holding "...</Message><Mess", this returns the length up to and including the
      // close tag, leaving "<Mess" for the next frame.
      return end < 0 ? 0 : end + "</Message>".Length;
    });
  }

  public void Listen()
  {
    _listener = new TcpListener(IPAddress.Loopback, Port);
    _listener.Start();
    Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    // The thread keeps its own listener, so replacing _listener in a later Listen does not change
    // which listener it accepts on.
    TcpListener listener = _listener;
    new Thread(() => serve(listener)) { IsBackground = true }.Start();
  }

  private void serve(TcpListener listener)
  {
    try
    {
      while (true)
      {
        // AcceptSocket throws once the listener is stopped, which ends this loop through the empty
        // catch.
        Socket socket = _socket = listener.AcceptSocket();
        new Thread(() => receive(socket)) { IsBackground = true }.Start();
      }
    }
    catch (Exception)
    {
    }
  }

  private void receive(Socket socket)
  {
    // A closed socket makes Receive return 0 or throw, and either one ends this thread quietly.
    try
    {
      List<byte> received = new List<byte>();
      byte[] buffer = new byte[4096];
      int read, length;
      while ((read = socket.Receive(buffer)) > 0)
      {
        received.AddRange(new ArraySegment<byte>(buffer, 0, read));
        // Takes out every complete frame now buffered before reading again, so several frames that
        // arrive in one read are all answered.
        while ((length = _frameLength(received)) > 0)
        {
          byte[] frame = received.GetRange(0, length).ToArray();
          received.RemoveRange(0, length);
          Frames.Add(frame);
          foreach (byte[] packet in Answer(frame))
          {
            socket.Send(packet);
            // The pause between packets makes each one likely to reach the client as a separate
            // read, which the split-packet tests depend on.
            Thread.Sleep(50);
          }
        }
      }
    }
    catch (Exception)
    {
    }
  }

  public byte[] NextFrame()
  {
    byte[] frame;
    // Returns null if no frame arrives within 5 seconds.
    Frames.TryTake(out frame, 5000);
    return frame;
  }

  public string NextRequest()
  {
    byte[] frame = NextFrame();
    return frame == null ? null : Encoding.ASCII.GetString(frame);
  }

  public void Close()
  {
    _listener.Stop();
    if (_socket != null)
      _socket.Close();
  }

  public void Dispose()
  {
    Close();
  }

  public static string Attribute(string request, string name)
  {
    // Returns the value of the first name="..." attribute, or an empty string when there is none.
    return Regex.Match(request, name + "=\"([^\"]*)\"").Groups[1].Value;
  }

  // a message as the controller sends it, each element on its own line
  public static string Message(string type, string id, params string[] elements)
  {
    // Elements come as name and value pairs, so an odd count throws. For example,
    // Message("Status", "7", "Ready", "1") yields <Message type="Status" id="7">, CR LF,
    // <Ready>1</Ready>, CR LF, </Message>.
    StringBuilder sb = new StringBuilder("<Message type=\"" + type + "\" id=\"" + id + "\">\r\n");
    for (int n = 0; n < elements.Length; n += 2)
      sb.Append("<" + elements[n] + ">" + elements[n + 1] + "</" + elements[n] + ">\r\n");
    return sb.Append("</Message>").ToString();
  }

  // answers each request with the messages that answer gives for its type and id
  public void AnswerMessages(Func<string, string, string[]> answer)
  {
    Answer = frame =>
    {
      string request = Encoding.ASCII.GetString(frame);
      // Each message string is sent as its own packet.
      return Array.ConvertAll(answer(Attribute(request, "type"), Attribute(request, "id")), m => Encoding.ASCII.GetBytes(m));
    };
  }

  // a terminal installed with a device file that points it at the SCR peer and at an Entry/Exit Server peer, if any
  public static Terminal Install(LoopbackPeer scr, LoopbackPeer ees = null, string settings = "")
  {
    // A new GUID-based name gives every terminal its own config file. Both Install arguments use
    // it, so a lookup by either finds the file.
    string device = "T" + Guid.NewGuid().ToString("N");
    // The timeout is 5 seconds, and settings is appended inside config after the endpoints.
    File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(Terminal).Assembly.Location), device + "_cfg.xml"),
      "<config><UPTEndpoint>127.0.0.1:" + scr.Port + "</UPTEndpoint><XmlRespTimeoutSec>5</XmlRespTimeoutSec>"
      + (ees == null ? "" : "<EntryExitServerEndpoint>127.0.0.1:" + ees.Port + "</EntryExitServerEndpoint>") + settings + "</config>");
    Terminal terminal = new Terminal();
    terminal.Install(device, device);
    return terminal;
  }
}
