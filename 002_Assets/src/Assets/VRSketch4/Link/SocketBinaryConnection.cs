/*
 * Wraps an already connected Socket as an IBinaryConnection: each method calls straight into the
 * socket, and Shutdown ends both directions before closing.
 */
using System.Net.Sockets;

namespace VRSketch4
{
    /* IBinaryConnection over an accepted TCP socket (the desktop plug-in on 127.0.0.1:17352). */
    public class SocketBinaryConnection : IBinaryConnection
    {
        readonly Socket socket;

        public SocketBinaryConnection(Socket socket)
        {
            this.socket = socket;
            // Turns off Nagle's algorithm so small messages are sent at once.
            socket.NoDelay = true;
        }

        public int Receive(byte[] input, int start, int stop)
        {
            return socket.Receive(input, start, stop - start, SocketFlags.None);
        }

        public void SendAll(byte[] rawdata)
        {
            int sent = 0;
            // Send may take fewer bytes than asked, so the loop resends from 'sent'.
            while (sent < rawdata.Length)
                sent += socket.Send(rawdata, sent, rawdata.Length - sent, SocketFlags.None);
        }

        public void Shutdown()
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            socket.Close();
        }
    }
}
