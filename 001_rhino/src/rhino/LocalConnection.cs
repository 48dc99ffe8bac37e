using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VRSketch4;

namespace VRSketchRhino
{
  /// <summary>
  /// The connection to VR Sketch running on this computer: a TCP connection to 127.0.0.1 on the port where the app's
  /// NetworkConn listens, carrying the packets of GenericThreadConnection.EncodePacket (the app's own framing).
  /// </summary>
  public class LocalConnection : Connection
  {
    TcpClient client;
    Stream stream;

    /// <summary>Connects at once; throws a SocketException when VR Sketch is not listening.</summary>
    public LocalConnection()
    {
      client = new TcpClient();
      client.Connect(IPAddress.Loopback, 17352);
      client.NoDelay = true;
      stream = new BufferedStream(client.GetStream(), 1 << 16);
    }

    public override void Send(QCommand command, byte[] rawdata = null)
    {
      var packet = GenericThreadConnection.EncodePacket(command, rawdata);
      stream.Write(packet, 0, packet.Length);
    }

    public override void Flush()
    {
      stream.Flush();
    }

    public override void Close()
    {
      try
      {
        stream.Flush();
      }
      catch (IOException) { }  // the app went away: nothing more to send
      finally
      {
        client.Close();
      }
    }
  }
}
