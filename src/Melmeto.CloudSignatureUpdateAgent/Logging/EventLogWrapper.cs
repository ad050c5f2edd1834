namespace Melmeto.CloudSignatureUpdateAgent.Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Writes to the Windows event log (Application) under the agent's event source.
    /// </summary>
    internal sealed class EventLogWrapper : IEventLog
    {
        private readonly string _source;

        public EventLogWrapper(string source)
        {
            _source = source;
        }

        public void WriteEntry(EventId eventId, LogLevel level, string message)
        {
            // The LogLevel value is passed on as an EventLogEntryType number, so its members must
            // use the same numbers.
            EventLog.WriteEntry(_source, message, (EventLogEntryType)level, (int)eventId);
        }

        public void WriteEntry(EventId eventId, LogLevel level, Exception ex, string message)
        {
            // The exception's text goes on a new line after the message.
            WriteEntry(eventId, level, message + Environment.NewLine + ex);
        }
    }
}
