/*
 * A Dissonance comms network that runs only as a client of a remote server. InitializeAsClient
 * builds the connection details and starts a DSoundClient, and CreateServer refuses. Static state
 * shared with other code tracks the local player's voice state, connection ids that the server
 * flagged as bad, and whether the network is active. Update drives the client's keepalive each
 * frame.
 */
using System.Collections.Generic;
using Dissonance;
using Dissonance.Networking;
using UnityEngine;

namespace VRSketchCloud
{
    public class DSoundNetwork 
        : BaseCommsNetwork<DSoundServer, DSoundClient, int, ClientConnectionDetails, Unit>
    {
        private static VoicePlayerState local_state;
        /// <summary>
        /// DSoundClient adds and removes ids from its WebSocket thread; the accesses here and there
        /// lock the set itself.
        /// </summary>
        internal static HashSet<int> bad_connections = new HashSet<int>();
        internal static bool dsoundnetwork_active;

        public void InitializeAsClient(string server_host, int server_tcp_port, int server_udp_port, string room_key)
        {
            RunAsClient(new ClientConnectionDetails { server_host = server_host, server_tcp_port = server_tcp_port, server_udp_port = server_udp_port, room_key = room_key });
            DissonanceComms comms = GetComponent<DissonanceComms>();
            local_state = comms.FindPlayer(comms.LocalPlayerName);
            lock (bad_connections)
            {
                bad_connections.Clear();
            }
            dsoundnetwork_active = true;
        }

        protected override DSoundClient CreateClient(ClientConnectionDetails connectionParameters)
        {
            return new DSoundClient(this, connectionParameters);
        }

        protected override DSoundServer CreateServer(Unit connectionParameters)
        {
            throw new System.NotSupportedException();
        }

        protected override void Update()
        {
            base.Update();
            if (Client != null)
                Client.SendKeepaliveAfterTimeout();
        }

        protected override void OnDisable()
        {
            // clean up
            local_state = null;
            dsoundnetwork_active = false;
            base.OnDisable();
        }

        public static float GetEmittedSoundAmplitude()
        {
            if (local_state != null && local_state.IsSpeaking)
            {
                // Example: an amplitude of 0.01 gives 0.01^0.175 ≈ 0.447, so the small power lifts
                // quiet speech toward 1, and Clamp01 caps the result.
                return Mathf.Clamp01(Mathf.Pow(local_state.Amplitude, 0.175f));
            }
            else
            {
                return 0;
            }
        }
    }
}
