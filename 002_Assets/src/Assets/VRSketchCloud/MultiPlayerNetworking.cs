using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using VRSketch4;
using WebSocketSharp;

namespace VRSketchCloud
{
    /* A collaboration session ("multiedit:<code>", started by CollabCode): the model comes from the
     * desktop of the session's host, relayed by the cloud server, and our edits go back to it.
     *
     * One WebSocket to the cloud server (the cloud_base_url setting, as CloudNetworking), carrying:
     *   - binary messages, both ways: the desktop link's byte stream (GenericThreadConnection framing),
     *     which NetworkConn reads and writes through this IBinaryConnection.  In that stream our
     *     position goes out as a packet with an empty cmd (SendPositionUpdate), and the other players'
     *     positions come in the same way, prefixed with the player id (ReceiveRemotePlayerPosition);
     *   - text messages (JSON): CHello and CVisitModel first, then the session's events as for a
     *     cloud model ("connected", "disconnected", "rename_player", "force_mute", "sound_server",
     *     "shared_data", "shared_data_ack", "teleport"; "invalid_hash" for a wrong code) and our CRenamePlayer,
     *     CForceMute, CSharedData, CRally.
     * The events are handled on the main thread, once the MultiPlayer exists (DoneStartingUp). */
    public class MultiPlayerNetworking : IBinaryConnection, IMultiPlayerNetworking
    {
        /// <summary>
        /// Derived from the session code; it only appears in the "invalid collaboration code"
        /// message.
        /// </summary>
        readonly string code;
        readonly object ws_lock = new object();
        WebSocket ws;
        bool ws_open, closed;
        readonly List<object> waiting_for_open = new List<object>();     /* strings and byte arrays */

        readonly BlockingCollection<byte[]> incoming = new BlockingCollection<byte[]>();
        byte[] current_block;
        int current_block_pos;

        readonly ConcurrentQueue<SCommand> events = new ConcurrentQueue<SCommand>();
        readonly SharedDataManager shared_data_mgr = new SharedDataManager();
        MultiPlayer multiplayer;
        MultiPlayer.PlayerSettings published_settings;

        public MultiPlayerNetworking(string cloud_base_url, string code)
        {
            this.code = code;
            // This copy is what SendPositionUpdate compares against MySettings, so a later change
            // of name, colour or flags is sent exactly once, as a CRenamePlayer.
            published_settings = MultiPlayer.MySettings.CopySettings();
            var hello = new CHello();
            published_settings.ExportSettings(out hello.username, out hello.color, out hello.flags);
            // The WebSocket isn't open yet, so CHello and then CVisitModel wait in
            // waiting_for_open and go out in this order once Connect() succeeds.
            SendJson(hello);
            SendJson(new CVisitModel { key = "multiedit:" + code });

            ws = new WebSocket(WebSocketUrl(cloud_base_url));
            ws.OnMessage += Ws_OnMessage;
            ws.OnError += Ws_OnError;
            ws.OnClose += Ws_OnClose;
            // Connect gets its own reference because Ws_OnClose or Shutdown may set 'ws' to null
            // before the background thread runs.
            var opening = ws;
            BkgndThread.Start(() => Connect(opening));
        }

        /* "http(s)://host" -> "ws://host:9004"; "http(s)://host:port" -> "ws://host:port" */
        static string WebSocketUrl(string base_url)
        {
            string hostport = base_url.Substring(base_url.IndexOf("://", StringComparison.Ordinal) + 3).TrimEnd('/');
            return "ws://" + hostport + (hostport.Contains(":") ? "" : ":9004");
        }

        /* The waiting messages go once Connect() returned, not from OnOpen: an answer arriving while WebSocketSharp
         * still runs OnOpen is handed on with Delegate.BeginInvoke, which .NET doesn't support (the answer is lost
         * and no later message comes through). */
        void Connect(WebSocket opening)
        {
            opening.Connect();
            lock (ws_lock)
            {
                // Shutdown may have run while Connect() was blocking, or the connection failed; in
                // both cases the waiting messages are never sent.
                if (closed || opening.ReadyState != WebSocketState.Open)
                    return;
                ws_open = true;
                // This runs under ws_lock, so a concurrent Send() can't slip a message in ahead of
                // the waiting ones.
                foreach (var data in waiting_for_open)
                    SendNow(data);
                waiting_for_open.Clear();
            }
        }

        void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            if (e.IsBinary)
            {
                // Empty binary messages are dropped, because Receive() returning 0 means the link
                // is disconnected.
                if (e.RawData.Length > 0)
                {
                    // Add throws once CompleteAdding was called by Shutdown or Ws_OnClose.
                    try { incoming.Add(e.RawData); }
                    catch (InvalidOperationException) { }    /* shut down meanwhile */
                }
            }
            else if (e.IsText)
            {
                if (!e.Data.StartsWith("{"))
                {
                    Debug.LogError("collaboration session: unexpected non-JSON message");
                    return;
                }
                var cmd = new SCommand();
                GenericThreadConnection.FromJsonOverwrite(e.Data, cmd);
                if (cmd.cmd == "invalid_hash")      /* before any model: not for the MultiPlayer */
                    SceneLoader.OneShotEvent(() => SceneLoader.Get<NetworkConn>().ShowMessageBox(
                        "Invalid collaboration code", true,
                        "There is no collaboration session with the code " + code + ". It may have ended."));
                else
                    events.Enqueue(cmd);
            }
        }

        void Ws_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            Debug.LogWarning("WebSocket error: " + e.Message);
            NetworkConn.ReportGenericNetworkError();
        }

        void Ws_OnClose(object sender, CloseEventArgs e)
        {
            lock (ws_lock)
            {
                closed = true;
                // With 'ws' null, Shutdown doesn't try to close the socket again.
                ws = null;
            }
            incoming.CompleteAdding();      /* Receive() returns 0: the link is disconnected */
        }

        void SendJson(object obj)
        {
            Send(JsonUtility.ToJson(obj));
        }

        /* 'data' is a string (text message) or a byte array (binary message); false if closed.
         * Before the WebSocket is open, the messages wait, in order. */
        bool Send(object data)
        {
            lock (ws_lock)
            {
                // A send after close is refused; SendAll turns this into an IOException.
                if (closed)
                    return false;
                if (!ws_open)
                    waiting_for_open.Add(data);
                else
                    SendNow(data);
                return true;
            }
        }

        void SendNow(object data)
        {
            if (data is string str)
                ws.Send(str);
            else
                ws.Send((byte[])data);
        }


        /* ------------------------------ IBinaryConnection ------------------------------ */

        public int Receive(byte[] input, int start, int stop)
        {
            // Blocks until a non-empty block arrives or adding is complete. Each call returns at
            // most the rest of one block, so callers loop: a 10-byte block read 4 bytes at a time
            // gives 4, 4, 2.
            while (current_block == null || current_block_pos == current_block.Length)
            {
                if (!incoming.TryTake(out current_block, Timeout.Infinite))
                {
                    // Adding is complete, so every later call also lands here and returns 0.
                    current_block = null;
                    return 0;
                }
                current_block_pos = 0;
            }
            int n = Math.Min(stop - start, current_block.Length - current_block_pos);
            Buffer.BlockCopy(current_block, current_block_pos, input, start, n);
            current_block_pos += n;
            return n;
        }

        public void SendAll(byte[] rawdata)
        {
            if (!Send(rawdata))
                throw new IOException("collaboration session closed");
        }

        public void Shutdown()
        {
            lock (ws_lock)
            {
                closed = true;
                waiting_for_open.Clear();
                if (ws != null)
                {
                    // Close runs on a background thread, so the caller doesn't wait for the
                    // closing handshake.
                    BkgndThread.Start(ws.Close);
                    ws = null;
                }
            }
            incoming.CompleteAdding();
            // The MultiPlayer is cleared at once, so HandleEvents and position updates stop using
            // it. Its destruction is deferred through OneShotEvent; 'if (mp)' skips it if Unity
            // has already destroyed the object.
            var mp = multiplayer;
            multiplayer = null;
            if (mp != null)
                SceneLoader.OneShotEvent(() => { if (mp) mp.gameObject.DestroyGameObject(); });
        }


        /* ------------------------------ from NetworkConn (main thread) ------------------------------ */

        /* the session's first model started loading (SplashScreen.ShowSplashScreen) */
        public void DoneStartingUp()
        {
            // The !closed check means a session that was shut down before its model loaded never
            // creates a MultiPlayer.
            if (multiplayer == null && !closed)
                multiplayer = UnityEngine.Object.Instantiate(SceneLoader.Get<NetworkConn>().multiPlayerPrefab);
            // Events that arrived before the MultiPlayer existed are handled now.
            HandleEvents();
        }

        public void ReceiveRemotePlayerPosition(byte[] rawdata)
        {
            // Queued events are applied before the position, on the main thread.
            HandleEvents();
            if (multiplayer != null)
                multiplayer.CloudPlayerPosition(rawdata, true);
        }

        public void SendPositionUpdate(GenericThreadConnection conn)
        {
            HandleEvents();
            if (multiplayer == null || conn.IsDisconnected())
                return;

            if (multiplayer.TryGetPositionUpdate(out byte[] packet, true, false, out bool required_packet))
            {
                // Settings changes ride along with position updates and are sent only when they
                // differ from the last published ones.
                if (!published_settings.SameSettings(MultiPlayer.MySettings))
                {
                    published_settings = MultiPlayer.MySettings.CopySettings();
                    var rename = new CRenamePlayer();
                    published_settings.ExportSettings(out rename.username, out rename.color, out rename.flags);
                    SendJson(rename);
                }
                /* a required packet (new selection overlays) is never replaced by a later one */
                conn.SendObj(new KSimpleCommand(""), packet, false, !required_packet);
            }
        }

        void HandleEvents()
        {
            // While there is no MultiPlayer the events stay queued; "shared_data" and "teleport"
            // wait too.
            while (multiplayer != null && events.TryDequeue(out var command))
            {
                switch (command.cmd)
                {
                    case "sound_server":
                        multiplayer.MsgSoundServer(command.names, command.done);
                        break;
                    case "connected":
                        // A col of 0 means no colour was given.
                        multiplayer.MsgConnected(command.id, command.name,
                            command.col != 0 ? (Color?)QCommand.ColRGB(command.col) : null, command.done);
                        break;
                    case "disconnected":
                        multiplayer.MsgDisconnected(command.id, command.count);
                        break;
                    case "rename_player":
                        multiplayer.MsgRenamePlayer(command.id, command.name,
                            command.col != 0 ? (Color?)QCommand.ColRGB(command.col) : null, command.done);
                        break;
                    case "force_mute":
                        multiplayer.MsgForceMute(command.done);
                        break;
                    case "shared_data":
                        shared_data_mgr.HandleIncomingMsg(command.name, command.param);
                        break;
                    case "shared_data_ack":
                        shared_data_mgr.ReceiveAcknowledgement(command.name, command.id);
                        break;
                    case "teleport":
                        SceneLoader.Get<Model>().TeleportCommand(command.param, null);
                        break;
                    default:
                        Debug.LogWarning("collaboration session: message with unknown cmd '" + command.cmd + "'");
                        break;
                }
            }
        }


        /* ------------------------------ IMultiPlayerNetworking ------------------------------ */

        public MultiPlayer GetMultiPlayer() { return multiplayer; }

        public void MuteButtonClicked(int id, bool change_to_muted)
        {
            SendJson(new CForceMute { id = id, done = change_to_muted ? 1 : 0 });
        }

        public void UpdateSharedData(string key, double[] parameters)
        {
            var msg = new CSharedData { name = key, param = parameters };
            // The lock is taken before sending, so the id in the message is the one a later
            // "shared_data_ack" must match.
            shared_data_mgr.AcquireLock(key, out msg.id);
            SendJson(msg);
        }

        public void Rally(Vector3 center, Vector3 forward, Vector3 right, float scale)
        {
            SendJson(new CRally { center = KApplyGeometry.Vec3a(center), forward = KApplyGeometry.Vec3a(forward),
                                  right = KApplyGeometry.Vec3a(right), scale = scale });
        }
    }
}
