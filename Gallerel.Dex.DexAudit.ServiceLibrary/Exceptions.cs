/*
 * Defines the library's exception family: a base DexAuditException derived from
 * ApplicationException and four subclasses that SqlAdapter throws when a lookup returns no row.
 * Each class offers the three usual public constructors plus the protected serialization
 * constructor. Callers can catch DexAuditException to handle every one of them in one place.
 */
using System;
using System.Runtime.Serialization;

namespace Gallerel.Dex.DexAudit.ServiceLibrary
{
    [Serializable]
    public class DexAuditException : ApplicationException
    {
        public DexAuditException() { }
        public DexAuditException(string message) : base(message) { }
        public DexAuditException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Used with [Serializable] so a serialized exception can be rebuilt with its message and
        /// inner exception.
        /// </summary>
        protected DexAuditException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown by GetAgentByIpAddress, and so also by RegisterAgent, when no agent row matches the
    /// IP address; it carries no message.
    /// </summary>
    [Serializable]
    public class AgentNotRegisteredException : DexAuditException
    {
        public AgentNotRegisteredException() : base() { }
        public AgentNotRegisteredException(string message) : base(message) { }
        public AgentNotRegisteredException(string message, Exception inner) : base(message, inner) { }
        protected AgentNotRegisteredException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown by GetAdminSchedule when no schedule row exists; the message names the command.
    /// </summary>
    [Serializable]
    public class ScheduleNotFoundException : DexAuditException
    {
        public ScheduleNotFoundException() : base() { }
        public ScheduleNotFoundException(string message) : base(message) { }
        public ScheduleNotFoundException(string message, Exception inner) : base(message, inner) { }
        protected ScheduleNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown by GetAdminCommand when no row exists; the message names the command.
    /// </summary>
    [Serializable]
    public class CommandNotFoundException : DexAuditException
    {
        public CommandNotFoundException() : base() { }
        public CommandNotFoundException(string message) : base(message) { }
        public CommandNotFoundException(string message, Exception inner) : base(message, inner) { }
        protected CommandNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown by ReportActiveMailboxCount when the report query returns no rows; the message gives
    /// the account and device numbers.
    /// </summary>
    [Serializable]
    public class MissingReportException : DexAuditException
    {
        public MissingReportException() : base() { }
        public MissingReportException(string message) : base(message) { }
        public MissingReportException(string message, Exception inner) : base(message, inner) { }
        protected MissingReportException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
