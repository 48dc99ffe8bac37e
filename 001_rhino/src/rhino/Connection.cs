using System;

namespace VRSketchRhino
{
  /// <summary>
  /// Where the plug-in sends its Q* commands: each command with its optional raw block, buffered until Flush.
  /// </summary>
  public abstract class Connection
  {
    /// <summary>Sends one command, followed by 'rawdata' when there is some.</summary>
    public abstract void Send(QCommand command, byte[] rawdata = null);

    /// <summary>Sends everything buffered so far.</summary>
    public abstract void Flush();

    /// <summary>Closes the connection; the commands are flushed first.</summary>
    public abstract void Close();
  }
}
