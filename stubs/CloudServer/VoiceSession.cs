// Stand-in for the VR Sketch voice server: one app's voice connection (DSoundClient, ws://host:port/v2).
//
// in:  {"cmd":"join","room_key":K}; binary = a voice packet for the others of the room.
// out: {"cmd":"key","key":<base64>} (the prefix of this client's UDP packets), {"cmd":"udp_ready"}
//      once a UDP packet came with that key; binary = the others' voice packets.
using System;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    class VoiceSession : WsPeer
    {
        internal CloudServer server;
        internal readonly byte[] key = RandomNumberGenerator.GetBytes(8);
        internal string room_key;
        internal volatile IPEndPoint udp_endpoint;


        protected override void OnBinary(byte[] data)
        {
            server.RelayVoice(this, data);
        }

        protected override void OnText(string data)
        {
            JObject msg;
            try { msg = JObject.Parse(data); }
            catch (Newtonsoft.Json.JsonException) { return; }
            if ((string)msg["cmd"] == "join" && room_key == null)
            {
                room_key = (string)msg["room_key"] ?? "";
                server.JoinVoice(this);
                Post(new JObject { ["cmd"] = "key", ["key"] = Convert.ToBase64String(key) }.ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        protected override void OnClose()
        {
            server.LeaveVoice(this);
        }
    }
}
