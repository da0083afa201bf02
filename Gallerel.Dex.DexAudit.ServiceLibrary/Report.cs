/*
 * One command's output from one agent; SaveReport sends every field except Id.
 */
using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class Report
    {
        public Int32 Id { get; set; }
        public Int32 AgentId { get; set; }
        public String CommandName { get; set; }
        public String CommandOutput { get; set; }
    }
}
