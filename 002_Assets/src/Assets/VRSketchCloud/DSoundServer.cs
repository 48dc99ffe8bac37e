using System;
using Dissonance.Networking;

namespace VRSketchCloud
{
    // This class is not really a server and does not really act as much like
    // one as we would expect: the expectation is that the connections to the
    // remote server occur from within the local process and therefore the
    // logic intended for Dissonance to be used when VRSketch has been
    // configured as a server is not applicable in this case.
    public class DSoundServer 
        : BaseServer<DSoundServer, DSoundClient, int>
    {
        /// <summary>
        /// DSoundNetwork.CreateServer throws, so no instance exists through it and every transport
        /// method here throws if ever reached.
        /// </summary>
        protected override void ReadMessages()
        {
            throw new NotSupportedException();
        }

        protected override void SendReliable(int connection, ArraySegment<byte> packet)
        {
            throw new NotSupportedException();
        }

        protected override void SendUnreliable(int connection, ArraySegment<byte> packet)
        {
            throw new NotSupportedException();
        }
    }
}
