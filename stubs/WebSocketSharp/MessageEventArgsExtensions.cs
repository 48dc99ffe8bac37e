// Stand-in for the two members of websocket-sharp's MessageEventArgs that the callers use and that the served
// WebSocketSharp-netstandard package lacks: Type (a public Opcode; the package keeps its Opcode internal) and
// RawDataSize. Compiled into the app beside the package, which does the WebSocket work.
namespace WebSocketSharp
{
    /* the frame types of RFC 6455 that Type reports */
    public enum Opcode : byte
    {
        Cont = 0x0,
        Text = 0x1,
        Binary = 0x2,
        Ping = 0x9
    }

    internal static class MessageEventArgsExtensions
    {
        extension(MessageEventArgs e)
        {
            public Opcode Type { get { return e.IsText ? Opcode.Text : e.IsBinary ? Opcode.Binary : e.IsPing ? Opcode.Ping : Opcode.Cont; } }

            /* size in bytes of the message received */
            public int RawDataSize { get { return e.RawData == null ? 0 : e.RawData.Length; } }
        }
    }
}
