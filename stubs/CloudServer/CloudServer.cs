// Stand-in for the VR Sketch cloud server, which can't be had: the messages of CloudNetworking and
// DSoundClient (002_Assets/src/Assets/VRSketchCloud), on 127.0.0.1.
//
//  "/"   cloud models and their multiplayer rooms (CloudSession): a model is the file
//        <models>/<key>.qstream holding desktop-link packets (GenericThreadConnection framing), sent
//        zlib-compressed in "zexec" messages; everybody visiting the same key is in one room.
//  "/v2" the voice relay (VoiceSession) and its UDP port, announced by "sound_server" when voice is on.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CloudServer
{
    public class CloudServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string models_dir;
        readonly UdpClient voice_udp;
        readonly Thread voice_thread;
        readonly Dictionary<string, List<CloudSession>> rooms = new Dictionary<string, List<CloudSession>>();
        readonly Dictionary<string, List<VoiceSession>> voice_rooms = new Dictionary<string, List<VoiceSession>>();
        int last_player_id;

        public int Port { get; }
        public Warehouse Warehouse { get; set; }      /* the 3D warehouse's "/wh/" requests, if set */
        public int VoiceUdpPort => voice_udp == null ? 0 : ((IPEndPoint)voice_udp.Client.LocalEndPoint).Port;

        public CloudServer(int port, string models_dir, bool voice)
        {
            Port = port;
            this.models_dir = models_dir;
            listener = new TcpListener(IPAddress.Loopback, port);
            if (voice)
            {
                voice_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                voice_thread = new Thread(Th_VoiceUdp) { IsBackground = true, Name = "voice UDP" };
                voice_thread.Start();
            }
            listener.Start();
            new Thread(Th_Accept) { IsBackground = true, Name = "cloud server" }.Start();
        }

        /* "/": a CloudSession, "/v2": a VoiceSession, each on its own thread */
        void Th_Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        /* the WebSocket handshake (RFC 6455 section 4.2), then the session until the connection closes */
        void Serve(TcpClient client)
        {
            using (client)
            try
            {
                var stream = client.GetStream();
                var request = new StringBuilder();
                int b;
                while (!request.ToString().EndsWith("\r\n\r\n") && request.Length < 16384 && (b = stream.ReadByte()) >= 0)
                    request.Append((char)b);
                var lines = request.ToString().Split("\r\n");
                string path = lines[0].Split(' ').Length == 3 ? lines[0].Split(' ')[1] : null;
                string key = lines.Select(l => Regex.Match(l, @"^Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase))
                                  .FirstOrDefault(m => m.Success)?.Groups[1].Value;
                if (key == null && Warehouse != null && Warehouse.Serve(stream, path, "http://127.0.0.1:" + Port))
                    return;
                WsPeer peer = key == null ? null
                            : path == "/" ? new CloudSession { server = this }
                            : path == "/v2" && voice_udp != null ? new VoiceSession { server = this } : null;
                if (peer == null)
                {
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                                     "Sec-WebSocket-Accept: " + accept + "\r\n\r\n"));
                peer.Run(WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)));
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
            }
        }

        public void Dispose()
        {
            listener.Stop();
            voice_udp?.Close();
        }

        /* ------------------------------ models and rooms ------------------------------ */

        /* the compressed model stream, or null if there is no such model */
        internal byte[] CompressedModel(string key)
        {
            if (key == null || !Regex.IsMatch(key, "^[A-Za-z0-9_-]+$"))
                return null;
            string path = Path.Combine(models_dir, key + ".qstream");
            if (!File.Exists(path))
                return null;
            var output = new MemoryStream();
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
                zlib.Write(File.ReadAllBytes(path));
            return output.ToArray();
        }

        /* the voice room key and connection details, or null when voice is off */
        internal string[] SoundServer(string room_key)
        {
            return voice_udp == null ? null : new[] { "127.0.0.1", Port.ToString(), VoiceUdpPort.ToString(), room_key };
        }

        /* puts 'player' in the room 'key'; returns the players already there */
        internal List<CloudSession> Join(CloudSession player, string key)
        {
            lock (rooms)
            {
                player.id = ++last_player_id;
                if (!rooms.TryGetValue(key, out var room))
                    rooms[key] = room = new List<CloudSession>();
                var others = room.ToList();
                room.Add(player);
                return others;
            }
        }

        /* removes 'player'; returns the players still there */
        internal List<CloudSession> Leave(CloudSession player, string key)
        {
            lock (rooms)
            {
                if (!rooms.TryGetValue(key, out var room))
                    return new List<CloudSession>();
                room.Remove(player);
                if (room.Count == 0)
                    rooms.Remove(key);
                return room.ToList();
            }
        }

        internal List<CloudSession> Others(CloudSession player, string key)
        {
            lock (rooms)
                return rooms.TryGetValue(key, out var room) ? room.Where(p => p != player).ToList() : new List<CloudSession>();
        }

        /* ------------------------------ voice ------------------------------ */

        internal void JoinVoice(VoiceSession member)
        {
            lock (voice_rooms)
            {
                if (!voice_rooms.TryGetValue(member.room_key, out var room))
                    voice_rooms[member.room_key] = room = new List<VoiceSession>();
                room.Add(member);
            }
        }

        internal void LeaveVoice(VoiceSession member)
        {
            lock (voice_rooms)
                if (member.room_key != null && voice_rooms.TryGetValue(member.room_key, out var room))
                    room.Remove(member);
        }

        /* a voice packet from 'member' to the others of its room: by UDP to those whose UDP address is
         * known, else by their WebSocket */
        internal void RelayVoice(VoiceSession member, byte[] packet)
        {
            List<VoiceSession> others;
            lock (voice_rooms)
            {
                if (member.room_key == null || !voice_rooms.TryGetValue(member.room_key, out var room))
                    return;
                others = room.Where(m => m != member).ToList();
            }
            foreach (var other in others)
            {
                var udp_endpoint = other.udp_endpoint;
                if (udp_endpoint != null)
                    voice_udp.Send(packet, packet.Length, udp_endpoint);
                else
                    other.Post(packet);
            }
        }

        /* UDP packets are the sender's key followed by a voice packet (4 bytes: only a keep-alive) */
        void Th_VoiceUdp()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = voice_udp.Receive(ref from);
                    VoiceSession sender;
                    lock (voice_rooms)
                        sender = voice_rooms.Values.SelectMany(r => r)
                                            .FirstOrDefault(m => data.Length >= m.key.Length && data.AsSpan(0, m.key.Length).SequenceEqual(m.key));
                    if (sender == null)
                        continue;
                    if (sender.udp_endpoint == null)
                    {
                        sender.udp_endpoint = from;
                        sender.Post("{\"cmd\":\"udp_ready\"}");
                    }
                    if (data.Length - sender.key.Length > 4)
                        RelayVoice(sender, data.AsSpan(sender.key.Length).ToArray());
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }
    }
}
