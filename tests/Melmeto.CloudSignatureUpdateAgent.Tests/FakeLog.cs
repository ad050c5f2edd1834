/*
 * Records every log entry in memory, dropping level and exception, so tests can read the last
 * message written for an event id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmeto.CloudSignatureUpdateAgent.Logging;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    internal sealed class FakeLog : IEventLog
    {
        private readonly List<(EventId Id, string Message)> _entries = new List<(EventId, string)>();

        public IReadOnlyList<(EventId Id, string Message)> Entries
        {
            get { lock (_entries) return _entries.ToArray(); }
        }

        /// <summary>
        /// Returns null when no entry has that id, because the default tuple's message is null.
        /// </summary>
        public string Message(EventId id) => Entries.LastOrDefault(e => e.Id == id).Message;

        public void WriteEntry(EventId eventId, LogLevel level, string message)
        {
            lock (_entries) _entries.Add((eventId, message));
        }

        public void WriteEntry(EventId eventId, LogLevel level, Exception ex, string message) => WriteEntry(eventId, level, message);
    }
}
