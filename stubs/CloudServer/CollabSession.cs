// Stand-in for the VR Sketch cloud server: its collaboration sessions ("multiedit:<code>", MultiPlayerNetworking).
//
// A desktop hosts session <code> by sending {"cmd":"host_session","key":"<code>"} on its WebSocket.  Apps visiting
// "multiedit:<code>" join that room as the visitors of a cloud model do (same events), but the model comes from the
// host: the binary messages are the desktop link's byte stream (GenericThreadConnection framing, one packet a
// message from the app).
//   host -> server: id (4 bytes) + bytes for the player with that id;
//   server -> host: "connected" / "disconnected" for each player, and id (4 bytes) + each packet a player sends,
//                   except its position packets (empty cmd): those go to the room's other players, as a packet with
//                   an empty cmd whose raw block is the sender's id followed by the position.
// A code nobody hosts is answered "invalid_hash".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    partial class CloudSession
    {
        const string SESSION = "multiedit:";
        static readonly Dictionary<(CloudServer, string), CloudSession> hosts = new Dictionary<(CloudServer, string), CloudSession>();
        string hosted_key;

        static byte[] Prefixed(int id, ReadOnlySpan<byte> data)
        {
            var packet = new byte[4 + data.Length];
            BitConverter.TryWriteBytes(packet.AsSpan(0, 4), id);
            data.CopyTo(packet.AsSpan(4));
            return packet;
        }

        CloudSession SessionHost(string key)
        {
            lock (hosts)
                return key != null && hosts.TryGetValue((server, key), out var host) ? host : null;
        }

        void HostSession(string code)
        {
            lock (hosts)
            {
                if (room_key != null || hosted_key != null || code == null || hosts.ContainsKey((server, SESSION + code)))
                    return;
                hosts[(server, hosted_key = SESSION + code)] = this;
            }
            Console.WriteLine($"collaboration session {code} hosted");
        }

        /* the model the server sends for a hosted session: none (null for any other key: a cloud model, or a code nobody hosts) */
        byte[] SessionModel(string key)
        {
            return SessionHost(key) == null ? null : Array.Empty<byte>();
        }

        /* a binary message of the session's host or of one of its players; false if not in a session */
        bool SessionBinary(byte[] data)
        {
            if (hosted_key != null && data.Length >= 4)
            {
                int to = BitConverter.ToInt32(data, 0);
                server.Others(this, hosted_key).FirstOrDefault(p => p.id == to)?.Post(data.AsSpan(4).ToArray());
            }
            var host = SessionHost(room_key);
            if (host == null || data.Length < 4)
                return hosted_key != null;
            int n = BitConverter.ToInt32(data, 0);
            if (n < 0 || 4 + n > data.Length || (string)JObject.Parse(Encoding.UTF8.GetString(data, 4, n))["cmd"] != "")
            {
                host.Post(Prefixed(id, data));
                return true;
            }
            var position = Prefixed(id, data.AsSpan(4 + n));
            var json = Encoding.UTF8.GetBytes(Json(new { cmd = "", rawlength = position.Length }));
            var packet = Prefixed(json.Length, json).Concat(position).ToArray();
            foreach (var other in server.Others(this, room_key))
                other.Post(packet);
            return true;
        }

        /* tells the host that this player came or left */
        void SessionChange(string cmd)
        {
            if (hosted_key != null)
                lock (hosts)
                    hosts.Remove((server, hosted_key));
            SessionHost(room_key)?.Post(PlayerMessage(cmd));
        }
    }
}
