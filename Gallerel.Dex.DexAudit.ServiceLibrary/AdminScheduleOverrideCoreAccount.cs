/*
 * Holds one command's schedule for a single core account, with its own start and end times and
 * interval in seconds.
 */
using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class AdminScheduleOverrideCoreAccount
    {
        public String CommandName { get; set; }
        public CoreAccount CoreAccount { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Int32 FrequencySeconds { get; set; }
    }
}
