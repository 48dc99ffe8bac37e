/*
 * Holds a server host, its TCP and UDP ports, and a room key.
 */
namespace VRSketchCloud
{
    public class ClientConnectionDetails 
    {
        public string server_host;
        public int server_tcp_port;
        public int server_udp_port;
        public string room_key;
    }
}
