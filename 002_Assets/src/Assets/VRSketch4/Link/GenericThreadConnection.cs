/* The framing of the desktop link, used by both ends (this class in the app, LocalConnection in the
 * Rhino plug-in) through EncodePacket() and ReadPacket():
 *
 *     one packet = int32 N, little-endian (4 bytes)
 *                  N bytes: UTF-8 JSON of the object (a QCommand / Q* / K* object, public fields)
 *                  R bytes: the raw block, where R is the JSON's "rawlength" field
 *                           (0 or absent when there is no raw block)
 *
 * The same stream of packets goes both ways: Q* commands from the desktop, K* operations to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace VRSketch4
{
    public class GenericThreadConnection
    {
        IBinaryConnection binary_conn;
        Thread reader_thread, writer_thread;
        volatile bool disconnected, shut_down;

        /* commands received, waiting for the main thread; the reader thread waits while it is full */
        readonly BoundedSizeQueue<QCommand> in_queue = new BoundedSizeQueue<QCommand>(256);
        /* in early message mode (a connection that is not the desktop's socket), the "cache" messages
         * are answered from the local cache until StopEarlyMessageMode(); only the reader thread uses
         * it, so it is stopped there, before the next command (never while the main thread waits) */
        EarlyCache early_cache;
        volatile bool early_stop_requested;
        readonly Queue<byte[]> out_queue = new Queue<byte[]>();
        byte[] out_position_packet;       /* the latest position update not sent yet: a newer one replaces it */
        readonly AutoResetEvent out_queue_ready = new AutoResetEvent(false);

        protected void Start(IBinaryConnection binary_conn, bool early_message_mode)
        {
            this.binary_conn = binary_conn;
            if (early_message_mode)
                early_cache = new EarlyCache(obj => SendObj(obj, null));
            reader_thread = new Thread(Th_Reader) { IsBackground = true, Name = "GenericThreadConnection reader" };
            writer_thread = new Thread(Th_Writer) { IsBackground = true, Name = "GenericThreadConnection writer" };
            reader_thread.Start();
            writer_thread.Start();
        }

        /* Main thread: the next command received, or null if none is waiting. */
        public QCommand GetCommand()
        {
            return in_queue.LockNonBlockingDequeue();
        }

        /* Sends 'obj' as JSON, followed by 'rawdata' if not null.  Any thread.  'log' = false for the
         * frequent messages (position updates); a 'position_packet' replaces the previous position
         * packet if that one is not sent yet. */
        public void SendObj(object obj, byte[] rawdata, bool log = true, bool position_packet = false)
        {
            var packet = EncodePacket(obj, rawdata, out string json);
            if (log)
                LogOutboundPacket(rawdata != null && rawdata.Length > 0 ? $"{json} + {rawdata.Length} bytes" : json);
            lock (out_queue)
            {
                if (position_packet)
                    out_position_packet = packet;
                else
                    out_queue.Enqueue(packet);
            }
            out_queue_ready.Set();
        }

        public void SendObjs(List<object> objs)
        {
            foreach (var obj in objs)
                SendObj(obj, null);
        }

        public void Shutdown()
        {
            if (shut_down)
                return;
            shut_down = true;
            disconnected = true;
            out_queue_ready.Set();
            binary_conn.Shutdown();
        }

        public bool IsDisconnected()
        {
            return disconnected;
        }

        public void StopEarlyMessageMode()
        {
            early_stop_requested = true;
        }

        void Th_StopEarlyCache()
        {
            var cache = early_cache;
            early_cache = null;
            try
            {
                cache.Done();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("early cache: " + e.Message);
            }
        }

        protected virtual void LogOutboundPacket(string s)
        {
        }

        void Th_Reader()
        {
            try
            {
                var stream = new ReceiveStream(binary_conn);
                while (!shut_down)
                {
                    var command = ReadPacket(stream);
                    if (command == null)
                        break;
                    if (early_cache != null && early_stop_requested)
                        Th_StopEarlyCache();
                    if (early_cache != null)
                        early_cache.Th_Enqueue(command, in_queue);
                    else
                        in_queue.LockEnqueue(command);
                }
            }
            catch (Exception e)      /* a socket error, or a stream that doesn't follow the framing */
            {
                if (!shut_down)
                    UnityEngine.Debug.LogWarning("connection lost: " + e.Message);
            }
            if (early_cache != null && early_stop_requested)
                Th_StopEarlyCache();
            disconnected = true;
            out_queue_ready.Set();
            if (!shut_down)
                in_queue.LockEnqueue(new QCommand { cmd = "disconnected", _rawdata = Array.Empty<byte>() });
        }

        void Th_Writer()
        {
            try
            {
                while (!disconnected)
                {
                    byte[] packet;
                    lock (out_queue)
                    {
                        if (out_queue.Count > 0)
                            packet = out_queue.Dequeue();
                        else
                        {
                            packet = out_position_packet;
                            out_position_packet = null;
                        }
                    }
                    if (packet != null)
                        binary_conn.SendAll(packet);
                    else
                        out_queue_ready.WaitOne();
                }
            }
            catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException ||
                                      e is ObjectDisposedException)
            {
                disconnected = true;
                out_queue_ready.Set();
            }
        }


        /* ---------------------------------- JSON and framing ---------------------------------- */

        /* As the engine's JsonUtility: public instance fields only, no properties; nulls left out. */
        class FieldsOnlyResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var result = new List<MemberInfo>();
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if ((field.Attributes & FieldAttributes.NotSerialized) == 0 && !field.IsDefined(typeof(JsonIgnoreAttribute)))
                        result.Add(field);
                return result;
            }
        }

        static readonly JsonSerializerSettings json_settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnlyResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };
        static readonly JsonSerializer json_serializer = JsonSerializer.Create(json_settings);

        /* Overwrites the fields of 'obj' that appear in 'json'; the others keep their values. */
        public static void FromJsonOverwrite(string json, object obj)
        {
            JsonConvert.PopulateObject(json, obj, json_settings);
        }

        public static byte[] EncodePacket(object obj, byte[] rawdata)
        {
            return EncodePacket(obj, rawdata, out string json);
        }

        static byte[] EncodePacket(object obj, byte[] rawdata, out string json)
        {
            int rawlength = rawdata?.Length ?? 0;
            var field = obj.GetType().GetField("rawlength", BindingFlags.Public | BindingFlags.Instance);
            if (field != null && field.FieldType == typeof(int))
                field.SetValue(obj, rawlength);

            var jobj = JObject.FromObject(obj, json_serializer);
            if (rawlength > 0)
                jobj["rawlength"] = rawlength;
            json = jobj.ToString(Formatting.None);

            int n = Encoding.UTF8.GetByteCount(json);
            var packet = new byte[4 + n + rawlength];
            BitConverter.TryWriteBytes(packet.AsSpan(0, 4), n);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(packet, 0, 4);
            Encoding.UTF8.GetBytes(json, 0, json.Length, packet, 4);
            if (rawlength > 0)
                Buffer.BlockCopy(rawdata, 0, packet, 4 + n, rawlength);
            return packet;
        }

        /* Reads one packet; returns null at the end of the stream (before a packet starts). */
        public static QCommand ReadPacket(Stream stream)
        {
            var header = new byte[4];
            int got = ReadFully(stream, header, 0, 4);
            if (got == 0)
                return null;
            if (got < 4)
                throw new EndOfStreamException("truncated packet header");
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(header);
            int n = BitConverter.ToInt32(header, 0);
            if (n < 0)
                throw new IOException($"bad packet length {n}");

            var json = new byte[n];
            if (ReadFully(stream, json, 0, n) < n)
                throw new EndOfStreamException("truncated packet");
            var command = new QCommand();
            FromJsonOverwrite(Encoding.UTF8.GetString(json), command);

            if (command.rawlength < 0)
                throw new IOException($"bad rawlength {command.rawlength}");
            command._rawdata = command.rawlength == 0 ? Array.Empty<byte>() : new byte[command.rawlength];
            if (ReadFully(stream, command._rawdata, 0, command.rawlength) < command.rawlength)
                throw new EndOfStreamException("truncated raw block");
            return command;
        }

        static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int got = stream.Read(buffer, offset + total, count - total);
                if (got <= 0)
                    break;
                total += got;
            }
            return total;
        }

        /* The receiving side of an IBinaryConnection as a read-only Stream, for ReadPacket(). */
        class ReceiveStream : Stream
        {
            readonly IBinaryConnection conn;
            public ReceiveStream(IBinaryConnection conn) { this.conn = conn; }

            public override int Read(byte[] buffer, int offset, int count) => conn.Receive(buffer, offset, offset + count);

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
