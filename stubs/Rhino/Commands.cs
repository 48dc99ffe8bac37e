// Stand-in for RhinoCommon's Rhino.Commands (Command, Result, RunMode) and Rhino.PlugIns.PlugIn: a plug-in's
// command registers itself with Rhino's command table when it is created, and RhinoApp.RunScript runs it by name.
using System;
using System.Collections.Generic;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        static readonly List<Command> command_table = new List<Command>();

        protected Command()
        {
            lock (command_table)
                command_table.Add(this);
        }

        /// <summary>The command name as typed on the command line.</summary>
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>The latest-loaded command with this English name (case-insensitive), or null.</summary>
        internal static Command Find(string englishName)
        {
            lock (command_table)
                return command_table.FindLast(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        }

        internal Result ExecuteCommand(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}
