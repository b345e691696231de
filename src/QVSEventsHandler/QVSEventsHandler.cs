using System.Diagnostics;

namespace QVSEventsHandler
{
    /// <summary>
    /// Entry types of the service's event log entries, with the values of EventLogEntryType.
    /// </summary>
    public enum QVSLogEntryType
    {
        Warning = EventLogEntryType.Warning,
        Information = EventLogEntryType.Information
    }

    /// <summary>
    /// Writes the service's entries to the Application event log under the service's own source.
    /// </summary>
    public class QVSEventsHandler
    {
        private EventLog eventLog;

        public void InitialiseEventLog(string source)
        {
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, "Application");
            }
            eventLog = new EventLog("Application");
            eventLog.Source = source;
        }

        public void WriteLogEntry(string message, QVSLogEntryType type, int eventID)
        {
            eventLog.WriteEntry(message, (EventLogEntryType)type, eventID);
        }
    }
}
