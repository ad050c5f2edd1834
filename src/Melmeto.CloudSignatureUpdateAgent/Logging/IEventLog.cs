/*
 * Logging contract in which each entry carries an event id, a severity and a message, with an
 * optional exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Melmeto.CloudSignatureUpdateAgent.Logging
{
    internal interface IEventLog
    {
        void WriteEntry(EventId eventId, LogLevel level, string message);
        void WriteEntry(EventId eventId, LogLevel level, Exception ex, string message);
    }

    /// <summary>
    /// Each level equals the matching EventLogEntryType value, so a level can be cast directly to
    /// that type when writing a Windows event log entry.
    /// </summary>
    internal enum LogLevel
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        Error = global::System.Diagnostics.EventLogEntryType.Error,

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        Warning = global::System.Diagnostics.EventLogEntryType.Warning,

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        Information = global::System.Diagnostics.EventLogEntryType.Information
    }
}
