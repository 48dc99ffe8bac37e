namespace VRSketch4
{
    /* A byte stream both ways, under a GenericThreadConnection: a TCP socket to the desktop
     * (SocketBinaryConnection), the cloud model stream (CloudNetworking.LocalBinaryConn) or a
     * collaboration session (MultiPlayerNetworking). */
    public interface IBinaryConnection
    {
        /* Blocks until some bytes arrive, stores them in input[start..stop) and returns how many;
         * returns 0 at the end of the stream. */
        int Receive(byte[] input, int start, int stop);

        /* Sends all the bytes. */
        void SendAll(byte[] rawdata);

        void Shutdown();
    }
}
