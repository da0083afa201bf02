/*
 * Links one registered agent id to its core account and core device, with the time its record last
 * changed.
 */
using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class Agent
    {
        public Int32 Id { get; set; }
        public CoreAccount CoreAccount { get; set; }
        public CoreDevice CoreDevice { get; set; }
        public DateTime LastModified { get; set; }
    }
}
