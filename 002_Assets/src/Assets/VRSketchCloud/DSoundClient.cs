/*
 * Carries Dissonance packets between the base client and one remote server over two channels. A
 * WebSocket handles the join handshake, control messages and reliable packets, and a UDP socket
 * handles unreliable packets. Connect opens the WebSocket on a background thread. Once it is open,
 * Th_Sends sends a join with the room key and then drains out_queue, which SendReliable fills.
 * Each packet sent has its first byte retagged and the latest received timestamp appended.
 * Incoming tagged packets are reverted before they reach the base class. UDP sends wait for a key
 * delivered by a "key" message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dissonance.Config;
using Dissonance.Networking;
using UnityEngine;
using VRSketch4;
using WebSocketSharp;

namespace VRSketchCloud
{
	public class DSoundClient
		: BaseClient<DSoundServer, DSoundClient, int>
	{
		/// <summary>
		/// The base client's packets start with FIRST_MAGIC_BYTE_V1. On the wire,
		/// FIRST_MAGIC_BYTE_V2 marks a packet followed by a two-byte timestamp. SECOND_MAGIC_BYTE
		/// follows V1 in the two-byte empty packet.
		/// </summary>
		const byte FIRST_MAGIC_BYTE_V1 = 139, FIRST_MAGIC_BYTE_V2 = 145, SECOND_MAGIC_BYTE = 199;
		readonly ClientConnectionDetails addr;
		WebSocket ws_client;
		readonly object ws_lock = new object();
		UdpClient udp_client;
		/// <summary>
		/// Set from the server's "key" message and placed before every UDP packet; while it is
		/// null, SendUnreliable drops packets.
		/// </summary>
		byte[] client_key;
		/// <summary>
		/// Filled by SendReliable under its own lock and drained by Th_Sends; out_queue_ready wakes
		/// that thread after each enqueue and on close.
		/// </summary>
		Queue<byte[]> out_queue = new Queue<byte[]>();
		AutoResetEvent out_queue_ready = new AutoResetEvent(false);
		/// <summary>
		/// Written by ReceivedPacket, including from the WebSocket message handler, and read by the
		/// sending paths, hence volatile.
		/// </summary>
		volatile ushort _v_timestamp;   // latest timestamp received
		/// <summary>
		/// Timestamp last echoed to the server, or -1 to force SendKeepaliveAfterTimeout to send an
		/// empty packet.
		/// </summary>
		int most_recently_sent_timestamp;
		float delay_before_empty_packet;
		float delay_before_keepalive_delay;
		/// <summary>
		/// Countdowns in seconds, reduced by frame time; the keepalive period is 3 s until the
		/// server reports "udp_ready", then 45 s.
		/// </summary>
		float out_keepalive_delay = 3;

		public DSoundClient(DSoundNetwork network, ClientConnectionDetails addr)
			: base(network)
		{
			this.addr = addr;
			// The socket is aimed at the server's UDP port at construction, before Connect, so
			// ReadMessages can poll it right away.
			udp_client = new UdpClient(addr.server_host, addr.server_udp_port);
		}

		public override void Connect()
		{
			ws_client = new WebSocket($"ws://{addr.server_host}:{addr.server_tcp_port}/v2");
			ws_client.OnOpen += Ws_OnOpen;
			ws_client.OnMessage += Ws_OnMessage;
			ws_client.OnError += Ws_OnError;
			ws_client.OnClose += Ws_OnClose;
			// WebSocket.Connect blocks, so it runs on a background thread; Ws_OnOpen runs once it
			// succeeds.
			BkgndThread.Start(ws_client.Connect);
		}

		private void Ws_OnOpen(object sender, EventArgs e)
		{
			// tell the base client that we are connected
			Connected();

			Debug.Log("DSound connected");

			// Start a new thread sending messages on the outgoing message
			BkgndThread.Start(Th_Sends);
		}

		[Serializable]
		public class SJoin
		{
			public string cmd = "join";
			public string room_key;
		}

		[Serializable]
		public class DSCommand
		{
			public string cmd;
			public byte[] key;
			public int id;
		}

		private void Ws_OnClose(object sender, CloseEventArgs e)
		{
			lock (ws_lock)
			{
				if (ws_client != null)
				{
					// Clearing ws_client under ws_lock is what makes Th_Sends stop, and the Set
					// below wakes that thread if it is waiting.
					BkgndThread.Start(ws_client.Close);
					ws_client = null;
				}
			}
			out_queue_ready.Set();
			Debug.Log("DSound disconnected");
		}

		private void Ws_OnError(object sender, ErrorEventArgs e)
		{
			Debug.LogWarning("DSound WebSocket error: " + e.Message);
			NetworkConn.ReportGenericNetworkError();
		}

		private void Ws_OnMessage(object sender, MessageEventArgs e)
		{
			switch (e.Type)
			{
				case Opcode.Binary:
					// voice(first tag byte, second tag byte, timestamp short (little-endian), payload)
					ReceivedPacket(e.RawData);
					break;
				case Opcode.Text:
					// expecting only requests to enable UDP on our end
					string json = e.Data;
					if (!json.StartsWith("{"))
					{
						Debug.LogError("DSound: unexpected non-JSON message");
						return;
					}
					DSCommand cmd = new DSCommand();
					GenericThreadConnection.FromJsonOverwrite(json, cmd);
					switch (cmd.cmd)
					{
                        case "key":
                            // Stored for SendUnreliable, which puts it first in each UDP packet.
                            client_key = cmd.key;
							break;
                        case "udp_ready":
                            // once UDP is ready, keepalives are needed less often
                            out_keepalive_delay = 45;
							break;
                        case "bad":
							// Ids come from the server's "bad" and "good" messages; the set is
							// shared with DSoundNetwork, so updates hold its lock.
							lock (DSoundNetwork.bad_connections)
							{
								DSoundNetwork.bad_connections.Add(cmd.id);
							}
							break;
                        case "good":
							lock (DSoundNetwork.bad_connections)
							{
								DSoundNetwork.bad_connections.Remove(cmd.id);
							}
							break;
                        default:
							Debug.LogWarning($"DSound message with unknown command '{cmd.cmd}'");
							break;
					}
					break;
			}
		}

		/// <summary>
		/// Runs on its own thread from Ws_OnOpen until ws_client is cleared. It sends the join
		/// before any queued packet, then loops: drain out_queue, then sleep on out_queue_ready.
		/// </summary>
		void Th_Sends()
		{
			// send join message
			object sj = new SJoin { room_key = addr.room_key };
			string msg = JsonUtility.ToJson(sj);
			lock (ws_lock)
			{
				if (ws_client != null)
					ws_client.Send(msg);
			}
			for (; ; )
			{
				byte[] packet;
				while (out_queue.Count > 0)
				{
					try
					{
						lock (out_queue)
						{
							packet = out_queue.Dequeue();
						}
					}
					catch (InvalidOperationException)
					{
						// someone else emptied the queue, we're done
						break;
					}
					lock (ws_lock)
					{
						if (ws_client == null)
						{
							// stopping
							break;
						}
						ws_client.Send(packet);
					}
				}
				lock (ws_lock)
				{
					if (ws_client == null)
						return;
				}
				// Blocks until SendReliable enqueues or Ws_OnClose fires; a Set made while
				// draining is remembered, so the wait then returns at once.
				out_queue_ready.WaitOne();
			}
		}

		/// <summary>
		/// Called each frame by DSoundNetwork.Update. Once every keepalive period, the sent
		/// timestamp is reset to -1 so that the current one counts as unsent. While it is unsent,
		/// an empty packet goes out over UDP at most every 0.2 s. Example: after an echo, the else
		/// branch holds the countdown at 0.2. At the next reset it counts down 0.2 s and sends,
		/// which records the timestamp again. Without a client key nothing is sent, so it retries
		/// every 0.2 s.
		/// </summary>
		public void SendKeepaliveAfterTimeout()
		{
			delay_before_keepalive_delay -= Time.deltaTime;
			if (delay_before_keepalive_delay <= 0)
			{
				delay_before_keepalive_delay = out_keepalive_delay;
				most_recently_sent_timestamp = -1;
			}

			int new_ts = _v_timestamp;
			if (new_ts != most_recently_sent_timestamp)
			{
				delay_before_empty_packet -= Time.deltaTime;
				if (delay_before_empty_packet <= 0)
				{
					SendUnreliable(new ArraySegment<byte>(new[] { FIRST_MAGIC_BYTE_V1, SECOND_MAGIC_BYTE }));
					delay_before_empty_packet = 0.2f; // 200 ms
				}
			}
			else
			{
				delay_before_empty_packet = 0.2f;
			}
		}

		protected override void ReadMessages()
		{
			// Reads only datagrams already waiting on the socket, so the frame never blocks here.
			while (udp_client.Available > 0)
			{
				// A remote endpoint used to originate the information received
				IPEndPoint remote_end_point = new IPEndPoint(IPAddress.Any, 0);
				byte[] packet = udp_client.Receive(ref remote_end_point);
				ReceivedPacket(packet);
			}
		}

		/// <summary>
		/// Example: a 10-byte packet starting with V2 and ending 0x34 0x12 sets _v_timestamp to
		/// 0x1234. It passes on the first 8 bytes, with the first byte set to V1. Shorter packets,
		/// or those with another first byte, pass through unchanged.
		/// </summary>
		private void ReceivedPacket(byte[] data)
		{
			int length = data.Length;
			if (data.Length >= 4 && data[0] == FIRST_MAGIC_BYTE_V2)
			{
				// cut off trailing timestamp and fix up magic byte
				length -= 2;
				_v_timestamp =(ushort)(data[data.Length - 2] | (data[data.Length - 1] << 8));
				data[0] = FIRST_MAGIC_BYTE_V1;
			}
			NetworkReceivedPacket(new ArraySegment<byte>(data, 0, length));
		}

		private void AddPacketAndTimestamp(byte[] outgoing_packet, int offset, ArraySegment<byte> packet)
		{
			Debug.Assert(packet.Count >= 2);
			Array.Copy(packet.Array, packet.Offset, outgoing_packet, offset, packet.Count);
			Debug.Assert(outgoing_packet[offset] == FIRST_MAGIC_BYTE_V1);
			outgoing_packet[offset] = FIRST_MAGIC_BYTE_V2;
			int ts = _v_timestamp;
			// Low byte first, matching how ReceivedPacket reads it; callers size outgoing_packet
			// with two spare bytes for this.
			outgoing_packet[outgoing_packet.Length - 2] = (byte)ts;
			outgoing_packet[outgoing_packet.Length - 1] = (byte)(ts >> 8);
			most_recently_sent_timestamp = ts;
		}

		protected override void SendReliable(ArraySegment<byte> packet)
		{
			// A new array with two extra bytes for the timestamp, held in the queue until the send
			// thread runs.
			byte[] outgoing_packet = new byte[packet.Count + 2];
			AddPacketAndTimestamp(outgoing_packet, 0, packet);
			// queue a message to be sent later by the queue-draining thread
			lock (out_queue)
			{
				out_queue.Enqueue(outgoing_packet);
			}
			out_queue_ready.Set();
		}

		protected override void SendUnreliable(ArraySegment<byte> packet)
		{
			if (client_key == null)
				return;

			// Layout: client key, then the retagged packet, then the two-byte timestamp.
			byte[] outgoing_packet = new byte[client_key.Length + packet.Count + 2];
			Array.Copy(client_key, outgoing_packet, client_key.Length);
			AddPacketAndTimestamp(outgoing_packet, client_key.Length, packet);
			try
			{
				// sending is probably threadsafe (not receiving!), but this detail is not well-documented
				udp_client.Send(outgoing_packet, outgoing_packet.Length);
			}
			catch
			{
				// UDP delivery is best effort: send failures are ignored
			}
		}
	}
}
