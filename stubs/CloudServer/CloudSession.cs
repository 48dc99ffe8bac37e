// Stand-in for the VR Sketch cloud server: one app visiting a cloud model (CloudNetworking's WebSocket).
//
// in:  hello, host_session (CollabSession.cs), visit_model, rename_player, force_mute, shared_data, rally, note, note_del (JSON text);
//      a binary message alone is our player position.
// out: zexec (+ binary), invalid_hash, sound_server, connected, disconnected, rename_player, force_mute,
//      shared_data, shared_data_ack, teleport, note, note_del; binary = another player's position,
//      prefixed with that player's id.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    partial class CloudSession : WsPeer
    {
        const int ZEXEC_BLOCK = 16384;

        internal CloudServer server;
        internal int id;
        string room_key;
        string user_name = "";
        uint color;
        int flags;

        /* the notes drawn in this room, sent again to who joins later */
        static readonly Dictionary<string, List<string>> notes = new Dictionary<string, List<string>>();

        static void Post(IEnumerable<CloudSession> players, string json) { foreach (var p in players) p.Post(json); }

        static string Json(object obj) { return JObject.FromObject(obj).ToString(Newtonsoft.Json.Formatting.None); }

        string PlayerMessage(string cmd)
        {
            return Json(new { cmd, id, name = user_name, col = color, done = flags });
        }

        protected override void OnBinary(byte[] data)
        {
            if (SessionBinary(data) || room_key == null)
                return;
            var packet = new byte[4 + data.Length];
            BitConverter.TryWriteBytes(packet.AsSpan(0, 4), id);
            Buffer.BlockCopy(data, 0, packet, 4, data.Length);
            foreach (var other in server.Others(this, room_key))
                other.Post(packet);
        }

        protected override void OnText(string data)
        {
            JObject msg;
            try { msg = JObject.Parse(data); }
            catch (Newtonsoft.Json.JsonException) { return; }
            switch ((string)msg["cmd"])
            {
                case "hello":
                    ReadSettings(msg);
                    break;
                case "host_session":
                    HostSession((string)msg["key"]);
                    break;
                case "visit_model":
                    Visit((string)msg["key"], (long?)msg["cached"] ?? 0);
                    break;
                case "rename_player":
                    ReadSettings(msg);
                    if (room_key != null)
                        Post(server.Others(this, room_key), PlayerMessage("rename_player"));
                    break;
                case "force_mute":
                    if (room_key != null)
                        foreach (var other in server.Others(this, room_key))
                            if (other.id == (int?)msg["id"])
                                other.Post(Json(new { cmd = "force_mute", done = (int?)msg["done"] ?? 0 }));
                    break;
                case "shared_data":
                    if (room_key == null)
                        break;
                    Post(server.Others(this, room_key), Json(new { cmd = "shared_data", name = (string)msg["name"], param = msg["param"] }));
                    Post(Json(new { cmd = "shared_data_ack", name = (string)msg["name"], id = (int?)msg["id"] ?? 0 }));
                    break;
                case "rally":
                    if (room_key == null)
                        break;
                    /* Model.TeleportCommand: center, direction, keep_elevation, skip_fadeout, scale */
                    var param = new List<double>();
                    param.AddRange(msg["center"]?.ToObject<double[]>() ?? new double[3]);
                    param.AddRange(msg["forward"]?.ToObject<double[]>() ?? new double[] { 0, 0, 1 });
                    param.AddRange(new[] { 0.0, 0.0, (double?)msg["scale"] ?? 0 });
                    Post(server.Others(this, room_key), Json(new { cmd = "teleport", param }));
                    break;
                case "note":
                case "note_del":
                    if (room_key == null)
                        break;
                    lock (notes)
                        notes[room_key].Add(data);
                    Post(server.Others(this, room_key), data);
                    break;
                default:
                    Console.WriteLine($"player {id}: unknown message '{(string)msg["cmd"]}'");
                    break;
            }
        }

        void ReadSettings(JObject msg)
        {
            user_name = (string)msg["username"] ?? "";
            color = (uint?)msg["color"] ?? 0;
            flags = (int?)msg["flags"] ?? 0;
        }

        void Visit(string key, long cached)
        {
            if (room_key != null)
                return;
            var model = SessionModel(key) ?? server.CompressedModel(key);
            if (model == null)
            {
                Post(Json(new { cmd = "invalid_hash" }));
                return;
            }
            room_key = key;
            var others = server.Join(this, key);
            Console.WriteLine($"player {id} ({user_name}) visits {key}, {others.Count} other(s)");

            var sound = server.SoundServer(key);
            if (sound != null)
                Post(Json(new { cmd = "sound_server", names = sound, done = 0 }));
            foreach (var other in others)
            {
                Post(other.PlayerMessage("connected"));
                other.Post(PlayerMessage("connected"));
            }
            List<string> room_notes;
            lock (notes)
            {
                if (!notes.TryGetValue(key, out room_notes) || others.Count == 0)
                    notes[key] = room_notes = new List<string>();
                room_notes = new List<string>(room_notes);
            }

            /* the client's cache already holds the first 'cached' bytes of the compressed stream */
            for (long pos = Math.Max(0, cached); pos < model.Length; pos += ZEXEC_BLOCK)
            {
                int n = (int)Math.Min(ZEXEC_BLOCK, model.Length - pos);
                Post(Json(new { cmd = "zexec", rawlength = n, done = pos + n == model.Length ? 1 : 0 }));
                Post(model.AsSpan((int)pos, n).ToArray());
            }
            foreach (var note in room_notes)
                Post(note);
            SessionChange("connected");
        }

        protected override void OnClose()
        {
            SessionChange("disconnected");
            if (room_key == null)
                return;
            var remaining = server.Leave(this, room_key);
            Console.WriteLine($"player {id} left {room_key}");
            Post(remaining, Json(new { cmd = "disconnected", id, count = remaining.Count }));
        }
    }
}
