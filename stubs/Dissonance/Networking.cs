// Stand-in for Dissonance.Networking (the Dissonance voice-chat asset): the base classes of a custom network
// (comms network, client and server). RunAsClient creates the client and connects it; Update lets it read its
// messages; packets received are dropped (no voice is played).
using System;
using UnityEngine;

namespace Dissonance.Networking
{
    public struct Unit
    {
    }

    public interface ICommsNetworkState
    {
    }

    public abstract class BaseCommsNetwork<TServer, TClient, TPeer, TClientParam, TServerParam>
        : MonoBehaviour, ICommsNetworkState
        where TServer : BaseServer<TServer, TClient, TPeer>
        where TClient : BaseClient<TServer, TClient, TPeer>
    {
        protected TServer Server { get; private set; }
        protected TClient Client { get; private set; }

        protected abstract TClient CreateClient(TClientParam connectionParameters);
        protected abstract TServer CreateServer(TServerParam connectionParameters);

        public void RunAsClient(TClientParam connectionParameters)
        {
            Stop();
            Client = CreateClient(connectionParameters);
            Client.Connect();
        }

        public void Stop()
        {
            if (Client != null)
                Client.Disconnect();
            Client = null;
            Server = null;
        }

        protected virtual void Update()
        {
            if (Client != null)
                Client.Update();
        }

        protected virtual void OnDisable()
        {
            Stop();
        }
    }

    public abstract class BaseClient<TServer, TClient, TPeer>
        where TServer : BaseServer<TServer, TClient, TPeer>
        where TClient : BaseClient<TServer, TClient, TPeer>
    {
        protected BaseClient(ICommsNetworkState network) { Network = network; }

        protected ICommsNetworkState Network { get; }
        public bool IsConnected { get; private set; }

        public abstract void Connect();
        public virtual void Disconnect() { IsConnected = false; }

        internal void Update()
        {
            if (IsConnected)
                ReadMessages();
        }

        /* the transport tells it is connected */
        protected void Connected() { IsConnected = true; }

        /* a packet received from the transport: dropped by the stand-in (no voice is played) */
        protected void NetworkReceivedPacket(ArraySegment<byte> data) { }

        protected abstract void ReadMessages();
        protected abstract void SendReliable(ArraySegment<byte> packet);
        protected abstract void SendUnreliable(ArraySegment<byte> packet);
    }

    public abstract class BaseServer<TServer, TClient, TPeer>
        where TServer : BaseServer<TServer, TClient, TPeer>
        where TClient : BaseClient<TServer, TClient, TPeer>
    {
        protected abstract void ReadMessages();
        protected abstract void SendReliable(TPeer connection, ArraySegment<byte> packet);
        protected abstract void SendUnreliable(TPeer connection, ArraySegment<byte> packet);
    }
}
