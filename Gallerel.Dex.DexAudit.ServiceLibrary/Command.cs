using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    /// <summary>
    /// A command due for one agent, as GetCommands returns it. StartTime and EndTime fall on
    /// today's date; LastRunTime is DateTime.MinValue for a command that never ran.
    /// </summary>
    public class Command
    {
        public String Name { get; set; }
        public String Script { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Int32 FrequencyInSeconds { get; set; }
        public DateTime LastRunTime { get; set; }
    }
}
