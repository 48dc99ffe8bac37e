/*
 * Connects the app to a cloud server over a WebSocket, sends client requests and player position
 * updates to it, and hands server commands to the main thread. LoadRemoteModel takes the model key
 * from the URL, prunes old cache files, opens this model's cache file, queues a visit request and
 * schedules StartWebSocket, which creates the LocalBinaryConn and connects on a background thread.
 * Ws_OnMessage builds SCommand objects from text and binary frames and puts them in a bounded
 * queue, and Update dispatches up to 25 of them per frame through CloudMessage. "zexec" blocks go
 * to LocalBinaryConn, which inflates them, or bytes already in the cache file, for NetworkConn and
 * writes new blocks to the cache. Outbound objects are queued, with one replaceable slot for
 * position packets, and a background thread sends them as JSON and binary frames while ws is not
 * null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using WebSocketSharp;
using ICSharpCode.SharpZipLib.Zip.Compression;
using VRSketch4;

namespace VRSketchCloud
{
    // This class is a variant of MonoNetworking that talks to Cloud instead.
    public class CloudNetworking : MonoBehaviour, IMultiPlayerNetworking
    {
        private string cloud_server = null;
        /// <summary>
        /// Shared with LocalBinaryConn through OpenLocalBinaryConn; null when the file could not be
        /// opened.
        /// </summary>
        private FileStream cache_file;
        /// <summary>
        /// Length of the cache file when it was opened; it is sent in the visit request and also
        /// tells LocalBinaryConn how many bytes to replay from disk.
        /// </summary>
        private long cache_file_size;

        /// <summary>
        /// Guards ws. Setting ws to null on close, shutdown or socket error is what tells the
        /// sender thread and OnOpen to stop.
        /// </summary>
        private readonly object ws_lock = new object();
        private WebSocket ws;

        // the Queue holding messages that are to be sent from the client to the cloud server ('out')
        private Queue<OutboundPacket> out_queue;
        /// <summary>
        /// Set after each enqueue and on close or shutdown, so the sender thread wakes to either
        /// send or exit.
        /// </summary>
        private AutoResetEvent out_queue_ready = new AutoResetEvent(false);

        /// <summary>
        /// Either part may be null: obj goes out as a JSON text frame, then rawdata as a binary
        /// frame.
        /// </summary>
        private class OutboundPacket
        {
            internal object obj;      // from an encodable 'opcode' class
            internal byte[] rawdata;  // from encoding an 'opcode_rawdata' along with 'obj'
        }

        /// <summary>
        /// Supplies decompressed model bytes, first from the cached compressed data on disk and
        /// then from "zexec" blocks, copying new blocks into the cache file.
        /// </summary>
        private class LocalBinaryConn : IBinaryConnection
        {
            public FileStream cache_file;
            public long cache_file_size;


            // inflater stuff
            // queue of compressed blocks from download
            class Incoming { public byte[] data; public bool done; }
            /// <summary>
            /// Filled by ZExec from the main thread and drained by the blocking reader in
            /// NextCompressedDataBlock.
            /// </summary>
            private TwoEndedQueue<Incoming> incoming = new TwoEndedQueue<Incoming>();

            // streaming inflater with compressed stream
            private ICSharpCode.SharpZipLib.Zip.Compression.Inflater inflater = new ICSharpCode.SharpZipLib.Zip.Compression.Inflater();

            public LocalBinaryConn()
            {
            }

            // callback from inflater stuff
            public void ZExec(byte[] data, bool done)
            {
                // A null data block marks the end of input; Shutdown uses this to unblock the
                // reader.
                incoming.Enqueue(new Incoming { data = data, done = done });
            }

            /// <summary>
            /// Returns the next compressed block, or null at end of input. Cached bytes come first,
            /// in pieces of at most 15000: with 40000 cached, reads of 15000, 15000 and 10000 bring
            /// cache_file_size to 0, and the following calls switch to the queue. The file position
            /// is then at the end, so downloaded blocks are appended after the cached ones.
            /// </summary>
            private byte[] NextCompressedDataBlock()
            {
                if (cache_file_size > 0)
                {
                    // we already have all this model in the local file system, from a previous
                    // time we downloaded it
                    int n = 15000;
                    if (cache_file_size < n)
                        n = (int)cache_file_size;
                    byte[] data1 = new byte[n];
                    cache_file_size -= cache_file.Read(data1, 0, n);
                    return data1;
                }

                var data = incoming.BlockDequeue();
                // Blocks are written to the cache only while the file is still open and the block
                // is real data, not the null end marker.
                if (cache_file != null && data.data != null)
                {
                    // 0 keeps the file open, 1 means the last block was written, -1 means a write
                    // or close failed.
                    int close_state = 0;
                    try {
                        cache_file.Write(data.data, 0, data.data.Length);
                        close_state = data.done ? 1 : 0;
                    }
                    catch{
                        close_state = -1;
                    }
                    if (close_state != 0)
                    {
                        Debug.Log("Cache file: " + cache_file.Length.ToString() + " bytes, " + (close_state == 1 ? "complete" : "WRITE ERROR"));
                        string fname = cache_file.Name;
                        try {
                            cache_file.Close();
                        }
                        catch{
                            close_state = -1;
                        }
                        cache_file = null;
                        // Only a fully written cache gets the marker; after a failure the file is
                        // closed without it.
                        if (close_state == 1)
                        {
                            // If all the data was downloaded, write the #/m/{key}.modelcache.complete file.
                            // Otherwise, next time we need to download all again.
                            try {
                                // Creates an empty marker file next to the cache file.
                                var compl = File.Open(fname + ".complete", FileMode.Create, FileAccess.Write);
                                compl.Close();
                            } catch{}
                        }
                        // No need to delete #/m/{key}.modelcache if CMD_SHUTDOWN said we were disconnected from
                        // the cloud server. There is room to improve this, because in this case we will usually
                        // *not* have received all the data at this point, so we will download it again later
                        // when we connect again.
                    }
                }
                return data.data;
            }

            /// <summary>
            /// Fills input[start..stop) with decompressed bytes and returns how many. It loops,
            /// feeding the inflater one block at a time, until output appears or there are no more
            /// blocks.
            /// </summary>
            public int Receive(byte[] input, int start, int stop)
            {
                while (true)
                {
                    int result = inflater.Inflate(input, start, stop - start);
                    if (result > 0)
                        return result;

                    // A finished deflate stream is reset so the next block can begin a new stream,
                    // letting several streams follow one another.
                    if (inflater.IsFinished)
                        inflater.Reset();
                    else if (!inflater.IsNeedingInput)
                        return 0; // shouldn't happen...
                    // SetInput() fput more compressed data into input buffer
                    var data = NextCompressedDataBlock();
                    // A null block (end marker) is returned to the caller as 0, meaning end of
                    // stream.
                    if (data == null)
                        return 0;
                    inflater.SetInput(data);
                }
                // because of the 'while (true)', we will only return when there is data to return
                // (> 0), for EOF (0), or for exceptions
            }

            public void SendAll(byte[] rawdata)
            {
                // no need for this, model positions are only sent to the cloud server
            }

            /// <summary>
            /// Unblocks a reader waiting in BlockDequeue, which then gets a null block and reports
            /// end of stream.
            /// </summary>
            public void Shutdown()
            {
                ZExec(null, false);
            }
        }

        /// <summary>
        /// Created by OpenLocalBinaryConn before connecting, so it exists before CloudMessage
        /// routes any "zexec" command to it.
        /// </summary>
        private LocalBinaryConn local_binary_conn;


        // the Queue holding incoming messages that come from the Cloud ('in')
        private BoundedSizeQueue<SCommand> in_queue = new BoundedSizeQueue<SCommand>(20 * 1024 * 1024);

        /// <summary>
        /// AcquireLock gives an id for each outgoing shared-data update; incoming updates and
        /// acknowledgements are passed to it from CloudMessage.
        /// </summary>
        private SharedDataManager shared_data_mgr = new SharedDataManager();


        /// <summary>
        /// Found among the children in Awake; its messages and position updates are driven from
        /// here.
        /// </summary>
        internal MultiPlayer multiplayer { get; private set; }

        // published MultiPlayer settings
        private MultiPlayer.PlayerSettings published_settings;


        // Use this for initialization
        void Awake()
        {
            // Awake creates out_queue, so nothing may enqueue before it runs.
            multiplayer = GetComponentInChildren<MultiPlayer>();

            // Snapshot of the settings sent in the hello; SendPositionUpdate compares it with the
            // current settings to detect changes.
            published_settings = MultiPlayer.MySettings.CopySettings();
            out_queue = new Queue<OutboundPacket>();
            var hello = new CHello();
            published_settings.ExportSettings(out hello.username, out hello.color, out hello.flags);
            // Queued first, so the hello goes out before the visit request from LoadRemoteModel.
            EnqueueOutboundObj(hello);
        }


        /// <summary>
        /// Hands a copy of the current cache state to NetworkConn as its cloud connection.
        /// </summary>
        internal void OpenLocalBinaryConn()
        {
            local_binary_conn = new LocalBinaryConn
            {
                cache_file = cache_file,
                cache_file_size = cache_file_size,
            };
            SceneLoader.Get<NetworkConn>().AcceptedCloudConnection(local_binary_conn, this, false);
        }

        private void StartWebSocket()
        {
            string cs = cloud_server;
            if (cs.StartsWith("http://"))
                cs = cs.Substring(7);
            else
                cs = cs.Substring(8);  // "https://"
            string domain;
            int domain_port_sep = cs.IndexOf(":");

            if (domain_port_sep == -1)
                domain = "ws://" + cs + ":9004";
            else
                domain = "ws://" + cs;

            Debug.Log(cs);

            // Done before connecting so incoming "zexec" blocks always have a LocalBinaryConn to
            // go to.
            OpenLocalBinaryConn();

            ws = new WebSocket(domain);
            ws.OnOpen += Ws_OnOpen;
            ws.OnMessage += Ws_OnMessage;
            ws.OnError += Ws_OnError;
            ws.OnClose += Ws_OnClose;
            // Connect runs on a background thread so the caller is not blocked.
            BkgndThread.Start(ws.Connect);
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
            // If Shutdown ran while connecting, ws is already null and no sender thread is
            // started.
            lock (ws_lock)
                if (ws == null)
                    return;
            BkgndThread.Start(Th_SendObjs);
        }

        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            lock (ws_lock)
                ws = null;
            // The sender thread wakes, finds ws null and returns.
            out_queue_ready.Set(); // (wake up the Th_SendObjs() thread)
        }

        private void Ws_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            Debug.LogWarning("WebSocket error: " + e.Message);
            NetworkConn.ReportGenericNetworkError();
        }

        /// <summary>
        /// Runs on the WebSocket's thread. A JSON text frame with rawlength above 0 is followed by
        /// binary frames totalling rawlength bytes; a binary frame with no pending text command is
        /// a position update.
        /// </summary>
        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            DownloadStats.main_download.Add(e.RawDataSize);

            switch (e.Type) {

            case Opcode.Text: {
                // A new text frame while binary data is still expected drops the incomplete
                // command.
                if (waiting_for_binary_followup != null)
                {
                    Debug.LogError("expected binary message after '" + waiting_for_binary_followup.cmd + "'");
                    waiting_for_binary_followup = null;
                }
                string data = e.Data;
                if (!data.StartsWith("{"))
                {
                    // may happen in random corruptions, and also for "start twitch chat client with wrong authorization key"
                    Debug.LogError("unexpected non-JSON message");
                }
                else
                {
                    SCommand cmd = new SCommand();
                    GenericThreadConnection.FromJsonOverwrite(data, cmd);
                    
                    // The command is held until its binary payload is complete and only then
                    // queued.
                    if (cmd.rawlength > 0)
                    {
                        incremental_binary_count = 0;
                        waiting_for_binary_followup = cmd;
                    }
                    else
                    {
                        // special case - no binary following this
                        cmd._rawdata = Array.Empty<byte>();
                        EnqueuePacketForMainThread(cmd);
                    }
                }
                break; }

            case Opcode.Binary: {
                if (waiting_for_binary_followup != null)
                {
                    var cmd = waiting_for_binary_followup;
                    // More bytes than announced drops the command; later binary frames are then
                    // taken as position updates.
                    if (incremental_binary_count + e.RawData.Length > cmd.rawlength)
                    {
                        Debug.LogError("too much data after '" + waiting_for_binary_followup.cmd + "'");
                        waiting_for_binary_followup = null;
                        break;
                    }
                    // Whole payload in one frame: the frame's array is used directly. This branch
                    // is reached only when nothing was collected yet, since otherwise the check
                    // above would have stopped it.
                    if (e.RawData.Length == cmd.rawlength)
                    {
                        waiting_for_binary_followup = null;
                        cmd._rawdata = e.RawData;
                        EnqueuePacketForMainThread(cmd);
                    }
                    else
                    {
                        // Example: rawlength 10, frames of 4 and 6 bytes. The first allocates 10
                        // bytes and copies at offset 0 (count 4); the second copies at offset 4,
                        // the count reaches 10 and the command is queued.
                        if (cmd._rawdata == null)
                            cmd._rawdata = new byte[cmd.rawlength];
                        Buffer.BlockCopy(e.RawData, 0, cmd._rawdata, incremental_binary_count, e.RawData.Length);
                        incremental_binary_count += e.RawData.Length;
                        if (incremental_binary_count == cmd.rawlength)
                        {
                            waiting_for_binary_followup = null;
                            EnqueuePacketForMainThread(cmd);
                        }
                    }
                }
                else
                {
                    // special case, always expected with no previous or following text message:
                    // on their own, binary messages are MultiPlayer position updates
                    if (e.RawData.Length != 0)
                    {
                        var cmd = new SCommand();
                        cmd.cmd = "_player_pos";
                        cmd._rawdata = e.RawData;
                        EnqueuePacketForMainThread(cmd);
                    }
                }
                break; }
            }
        }

        /// <summary>
        /// Partial-command state, used only inside Ws_OnMessage.
        /// </summary>
        private SCommand waiting_for_binary_followup = null;
        private int incremental_binary_count = 0;


        /// <summary>
        /// Ordinary packets keep FIFO order. A position packet replaces the single pending slot, so
        /// only the newest position waits to be sent.
        /// </summary>
        private void EnqueueOutboundObj(object obj, byte[] data = null, bool position_packet = false)
        {
            var pkt = new OutboundPacket { obj = obj, rawdata = data };
            lock(out_queue) {
                if (position_packet)
                    out_queue_position_packet = pkt;
                else
                    out_queue.Enqueue(pkt);
            }
            out_queue_ready.Set();
        }
        private OutboundPacket out_queue_position_packet = null;

        // Background thread that sends outbound object messages from the WebSocket
        // sending thread: all the Call'er and position update messages
        void _Th_SendObjs_Internal()
        {
            while (true) {

                while (out_queue.Count > 0 || out_queue_position_packet != null)
                {
                    OutboundPacket pkt;
                    lock (out_queue) {
                        if (out_queue.Count > 0)
                            pkt = out_queue.Dequeue();
                        else {
                            pkt = out_queue_position_packet;
                            if (pkt == null)  // can't remove this test for != null, because another thread can change out_queue_position_packet before we acquire the out_queue lock
                                break;
                            out_queue_position_packet = null;
                        }
                    }
                    string str = null;
                    if (pkt.obj != null)
                        str = JsonUtility.ToJson(pkt.obj);
                    byte[] rawdata = pkt.rawdata;
                    // Sending under ws_lock keeps Shutdown or OnClose from nulling ws in the
                    // middle of a text plus binary pair.
                    lock (ws_lock) {
                        if (ws == null)
                            break;
                        if (str != null)
                            ws.Send(str);
                        if (rawdata != null)
                            ws.Send(rawdata);
                    }
                }
                lock (ws_lock) {
                    if (ws == null)
                        return;
                }
                out_queue_ready.WaitOne();
            }
        }
        /// <summary>
        /// A SocketException clears ws, so IsDisconnected turns true, and closes the socket on
        /// another thread.
        /// </summary>
        void Th_SendObjs()
        {
            try {
                _Th_SendObjs_Internal();
            }
            catch (System.Net.Sockets.SocketException) {
                lock (ws_lock) {
                    var ws1 = ws;
                    ws = null;
                    if (ws1 != null) {
                        try {
                            BkgndThread.Start(ws1.Close);
                        }
                        catch {
                        }
                    }
                }
            }
        }

        // Following methods can be called from the main thread.  They communicate with the webSocket thread
        private SCommand GetCommand() { return in_queue.LockNonBlockingDequeue(); }

        // ------------------------------ Network interface ------------------------------

        public void Shutdown()
        {
            // Close runs on a background thread; clearing ws stops OnOpen and the sender thread,
            // which the Set below wakes.
            lock (ws_lock) {
                if (ws != null) {
                    BkgndThread.Start(ws.Close);
                    ws = null;
                }
            }
            out_queue_ready.Set();
            multiplayer.RemoveAllRemotePlayers();
        }

        // Called from the WebSocket message handler
        internal void EnqueuePacketForMainThread(SCommand command)
        {
            // Called on the WebSocket thread; the queue is read on the main thread by Update.
            in_queue.LockEnqueue(command);
        }

        public void SendObj(object obj, byte[] rawdata = null)
        {
        }

        /// <summary>
        /// Runs on the main thread, one command at a time from Update.
        /// </summary>
        private void CloudMessage(SCommand command)
        {
            switch (command.cmd)
            {
            case "_player_pos":
                multiplayer.CloudPlayerPosition(command._rawdata, false);
                break;
            case "zexec":
                // A done above 0 marks the last compressed block, which completes the cache file.
                local_binary_conn.ZExec(command._rawdata, command.done > 0);
                break;
            case "note":
            case "note_del":
                CloudNote.MessageNote(command);
                break;
            case "sound_server":
                multiplayer.MsgSoundServer(command.names, command.done);
                break;
            case "connected":
                multiplayer.MsgConnected(
                    command.id,
                    command.name,
                    command.col != 0 ? (Color?)VRSketch4.QCommand.ColRGB(command.col) : null,
                    command.done);
                break;
            case "disconnected":
                multiplayer.MsgDisconnected(command.id, command.count);
                break;
            case "rename_player":
                multiplayer.MsgRenamePlayer(
                    command.id,
                    command.name,
                    command.col != 0 ? (Color?)VRSketch4.QCommand.ColRGB(command.col) : null,
                    command.done);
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
                Model mod = SceneLoader.Get<Model>();
                mod.TeleportCommand(command.param, null);
                break;

            case "invalid_hash":
                // Uses the outer cache_file, which stays open here; a Length that throws counts as
                // no cached copy, and the text chosen for the message box depends on this.
                bool has_cached_replica;
                try {
                    has_cached_replica = (cache_file != null && cache_file.Length > 0);
                }
                catch {
                    has_cached_replica = false;
                }
                string message;
                if (!has_cached_replica)
                    message = "This model doesn't exist on the server. It may have been deleted or the URL is otherwise invalid.";
                else
                    message = "This model has been deleted on the server. It was previously cached on this device (at least partially), so for now you may still see it here.";
                SceneLoader.Get<NetworkConn>().ShowMessageBox(title: "Invalid or deleted model", is_red: true, text: message);
                break;

            default:
                Debug.LogWarning("'cloud' message with unknown cmd '" + command.cmd + "'");
                break;
            }
        }

        static public bool IsValidRemoteModel(string base_url, string url)
        {
            return (url != null) && url.StartsWith(base_url + "/m/");
        }

        public void LoadRemoteModel(string base_url, string url)
        {
            cloud_server = base_url;

            string token = "";

            if (url.StartsWith(base_url + "/m/"))
            {
                token = url.Substring(base_url.Length + 3);
            }
            else
            {
                throw new Exception("cannot parse URL, do something about it");
            }

            CleanCaches(token);
            OpenCacheFile(token);

            EnqueueOutboundObj(new CVisitModel {
                key = token,
                cached = cache_file_size,
            });

            SceneLoader.OneShotEvent(StartWebSocket);
        }

        private string cloud_token;

        /// <summary>
        /// Reopens an existing file and takes its length as the cached size; on any failure there
        /// is no cache and the size is 0, so the whole model is downloaded.
        /// </summary>
        private void OpenCacheFile(string token)
        {
            // open a local file as cache, so that potentially the later startup time is much smaller
            // if the same model is accessed multiple times
            try {
                string base_dir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(Application.persistentDataPath) ? "." : Application.persistentDataPath);
                var fname = System.IO.Path.GetFullPath(System.IO.Path.Combine(base_dir, token + ".modelcache"));
                // The separator is added only after fname is built, so the prefix check cannot
                // match a sibling directory whose name starts with the same text.
                if (!base_dir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    base_dir += System.IO.Path.DirectorySeparatorChar;
                // A token that resolves outside the data directory, for example through ".."
                // segments, is rejected, which leaves the model uncached.
                if (!fname.StartsWith(base_dir, StringComparison.Ordinal))
                    throw new IOException("cache file name outside of " + base_dir);
                cache_file = File.Open(fname, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                cache_file_size = cache_file.Length;
            }
            catch {
                cache_file = null;
                cache_file_size = 0;
            }
            Debug.Log("OpenCacheFile: " + cache_file_size + " bytes already for " + token);
        }

        /// <summary>
        /// Keeps keep_token's file, compared without case, plus the 9 most recently written others.
        /// With 12 others, they are sorted oldest first and the first 3 are deleted along with
        /// their ".complete" markers. All errors are ignored.
        /// </summary>
        private void CleanCaches(string keep_token)
        {
            try {
                List<FileInfo> info_list = new List<FileInfo>();
                foreach (string fname in Directory.GetFiles(Application.persistentDataPath, "*.modelcache"))
                {
                    if (string.Compare(Path.GetFileNameWithoutExtension(fname), keep_token, true) == 0) {
                        // don't delete the keep_token model in case we visit it (very) recent again
                        continue;
                    }
                    try {
                        info_list.Add(new FileInfo(fname));
                    }
                    catch {}
                }
                if (info_list.Count > 9) {   // number of allowed files in addition to keep_token: 9
                    info_list.Sort((fi1, fi2) => fi1.LastWriteTimeUtc.CompareTo(fi2.LastWriteTimeUtc));
                    for (int i = 0; i < info_list.Count - 9; i++) {
                        Debug.Log("Clear old cache file: " + info_list[i].Name);
                        try {
                            File.Delete(info_list[i].FullName + ".complete");
                        }
                        catch {}
                        try {
                            File.Delete(info_list[i].FullName);
                        }
                        catch {}
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Each operation is queued in list order as its own JSON text frame.
        /// </summary>
        public void CloudExecuteOperations(List<object> operations)
        {
            foreach (object op in operations)
                EnqueueOutboundObj(op);
        }

        // Update is called once per frame
        void Update()
        {
            // At most 25 commands per frame keep the work in each frame bounded; the rest wait for
            // later frames.
            for (int i=0; i < 25; i++) {
                SCommand command = GetCommand();
                if (command == null)
                    break;
                CloudMessage(command);
            }
        }

        /// <summary>
        /// True before StartWebSocket runs and after any close, shutdown or socket error.
        /// </summary>
        public bool IsDisconnected() { return ws == null; }
        public void SendPositionUpdate()
        {
            // Remote players are removed while disconnected.
            if (IsDisconnected())
            {
                multiplayer.RemoveAllRemotePlayers();   // supposed to be handled by NetworkConn.Socket_Disengage() at disengage time...
                return;
            }

            byte[] packet;
            if (multiplayer.TryGetPositionUpdate(out packet))
            {
                // A changed name, color or flags queues a rename first. Ordinary packets are sent
                // before the position slot, so the rename reaches the server before this position.
                if (!published_settings.SameSettings(MultiPlayer.MySettings))
                {
                    published_settings = MultiPlayer.MySettings.CopySettings();
                    var rename = new CRenamePlayer();
                    published_settings.ExportSettings(out rename.username, out rename.color, out rename.flags);
                    EnqueueOutboundObj(rename);
                }

                EnqueueOutboundObj(null, packet, true);
            }

        }

        MultiPlayer IMultiPlayerNetworking.GetMultiPlayer() { return multiplayer; }
        void IMultiPlayerNetworking.MuteButtonClicked(int id, bool change_to_muted)
        {
            // done is 1 to mute the player and 0 to unmute.
            var msg = new CForceMute { id = id, done = change_to_muted ? 1 : 0 };
            EnqueueOutboundObj(msg);
        }

        void IMultiPlayerNetworking.UpdateSharedData(string key, double[] parameters)
        {
            var msg = new CSharedData { name = key, param = parameters };
            // AcquireLock fills msg.id before the message is queued, for matching it to a later
            // "shared_data_ack".
            shared_data_mgr.AcquireLock(key, out msg.id);
            EnqueueOutboundObj(msg);
        }

        void IMultiPlayerNetworking.Rally(UnityEngine.Vector3 center, UnityEngine.Vector3 forward, UnityEngine.Vector3 right, float scale)
        {
            // Vectors are converted with KApplyGeometry.Vec3a before serialization.
            var msg = new CRally { center = KApplyGeometry.Vec3a(center), forward = KApplyGeometry.Vec3a(forward), right = KApplyGeometry.Vec3a(right), scale = scale };
            EnqueueOutboundObj(msg);
        }
    }

}
