/*
 * Holds one stored admin command: its name, script text, last change time and disabled flag.
 */
using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class AdminCommand
    {
        public String Name { get; set; }
        public String Script { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsDisabled { get; set; }
    }
}
