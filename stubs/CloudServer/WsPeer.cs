// Stand-in for the VR Sketch cloud server: one WebSocket connection (.NET's WebSocket on the accepted TCP stream).
// (WebSocketSharp's server is not used: on .NET it drops a connection whose first message arrives while the
// connection is still opening, as it hands that message on with Delegate.BeginInvoke.)
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace CloudServer
{
    abstract class WsPeer
    {
        WebSocket ws;
        readonly object send_lock = new object();

        protected abstract void OnText(string data);
        protected abstract void OnBinary(byte[] data);
        protected virtual void OnClose() { }

        internal void Post(string json) { Send(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text); }
        internal void Post(byte[] data) { Send(data, WebSocketMessageType.Binary); }

        void Send(byte[] data, WebSocketMessageType type)
        {
            lock (send_lock)
            {
                try
                {
                    if (ws.State == WebSocketState.Open)
                        ws.SendAsync(data, type, true, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException)
                {
                }
            }
        }

        /* the receive loop, until the connection closes */
        internal void Run(WebSocket ws)
        {
            this.ws = ws;
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = ws.ReceiveAsync(buffer, CancellationToken.None).GetAwaiter().GetResult();
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        lock (send_lock)
                            ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                        break;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage)
                        continue;
                    byte[] data = message.ToArray();
                    message.SetLength(0);
                    if (r.MessageType == WebSocketMessageType.Text)
                        OnText(Encoding.UTF8.GetString(data));
                    else
                        OnBinary(data);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException)
            {
            }
            finally
            {
                OnClose();
                ws.Dispose();
            }
        }
    }
}
