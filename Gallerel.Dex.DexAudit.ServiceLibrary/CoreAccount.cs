/*
 * An account known by its number and name, as read from the database.
 */
using System;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    public class CoreAccount
    {
        public Int32 AccountNumber { get; set; }
        public String AccountName { get; set; }
    }
}
