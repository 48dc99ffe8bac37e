// Stand-in for the VR Sketch SketchUp extension hosting a collaboration session: Program's part, played for each
// player of session CODE over the cloud server's room (stubs/CloudServer, CollabSession.cs) instead of the local socket.
//
//     dotnet run --project stubs/SketchUp -- MODEL.qstream --host http://127.0.0.1:9004 CODE
//
// A player joins when its desktop sends {"cmd":"load_remote_model","name":"multiedit:CODE"}.  Prints the room's
// events; each player who joins gets MODEL.qstream and the setconfig; what a player sends is printed after its id;
// each line of standard input goes to every player.  The end of standard input ends the session.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using VRSketch4;
using WebSocketSharp;

namespace SketchUp
{
    static partial class Program
    {
        static int Host(string model_file, string cloud_url, string code)
        {
            var players = new ConcurrentDictionary<int, Action<byte[]>>();
            var ws = new WebSocket("ws://" + cloud_url.Substring(cloud_url.IndexOf("://", StringComparison.Ordinal) + 3).TrimEnd('/'));
            ws.OnMessage += (s, e) =>
            {
                if (e.IsBinary)     /* a player's id, then one packet of its link stream */
                {
                    int id = BitConverter.ToInt32(e.RawData, 0);
                    if (players.TryGetValue(id, out var send))
                        Received(Encoding.UTF8.GetString(e.RawData, 8, BitConverter.ToInt32(e.RawData, 4)), send, $"player {id}: ");
                    return;
                }
                Console.WriteLine(e.Data);
                var msg = JObject.Parse(e.Data);
                int player = (int?)msg["id"] ?? 0;
                if ((string)msg["cmd"] == "connected")
                    SendModel(model_file, players[player] = packet => ws.Send(BitConverter.GetBytes(player).Concat(packet).ToArray()));
                else if ((string)msg["cmd"] == "disconnected")
                    players.TryRemove(player, out _);
            };
            ws.Connect();
            if (ws.ReadyState != WebSocketState.Open)
            {
                Console.Error.WriteLine("no cloud server at " + cloud_url);
                return 1;
            }
            ws.Send(new JObject { ["cmd"] = "host_session", ["key"] = code }.ToString(Newtonsoft.Json.Formatting.None));
            Console.WriteLine($"hosting collaboration session {code} (players load multiedit:{code})");

            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim() != "")
                    foreach (var send in players.Values)
                        send(Packet(line));
            ws.Close();
            return 0;
        }
    }
}
