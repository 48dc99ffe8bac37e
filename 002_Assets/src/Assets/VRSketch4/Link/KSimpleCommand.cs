using System;

namespace VRSketch4
{
    /* An operation to the desktop that is just a command name ("edit_delete", "edit_hide", ...). */
    [Serializable]
    public class KSimpleCommand
    {
        public string cmd;

        public KSimpleCommand(string cmd)
        {
            this.cmd = cmd;
        }
    }
}
