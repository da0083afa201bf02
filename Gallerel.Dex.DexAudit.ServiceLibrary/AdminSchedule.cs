/*
 * Holds the global schedule of one named command: start and end times, repeat interval in seconds,
 * and an enabled flag.
 */
using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class AdminSchedule
    {
        public String CommandName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Int32 FrequencySeconds { get; set; }
        public Boolean Enabled { get; set; }
    }
}
