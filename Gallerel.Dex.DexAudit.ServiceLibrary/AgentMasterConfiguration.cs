/*
 * Holds two agent settings read from the database, both in seconds: check-in interval and
 * staleness time.
 */
using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class AgentMasterConfiguration
    {
        public Int32 AgentCheckInFrequencySeconds { get; set; }
        public Int32 StaleAgentTimeSeconds { get; set; }
    }
}
