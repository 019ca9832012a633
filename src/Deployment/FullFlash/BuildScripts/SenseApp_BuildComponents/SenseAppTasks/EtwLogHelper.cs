/*
 * Sends informational, warning and error messages as ETW events named Log, all through one shared
 * EventSource. Initialize must run before Instance is used, because Instance returns null until
 * then.
 */
using System.Diagnostics.Tracing;

namespace SenseSettingsBackgroundTask
{
    /*
     * ETW logging for the background tasks, through an EventSource under the provider name given to Initialize.
     * */
    public sealed class EtwLogHelper
    {
        /// <summary>
        /// This is null until Initialize runs, and it is shared by every caller in the process.
        /// </summary>
        private static EtwLogHelper instance;
        private readonly EventSource eventSource;

        private EtwLogHelper(string providerName)
        {
            eventSource = new EventSource(providerName);
        }

        // Creates the logger once; later calls keep it
        public static void Initialize(string providerName)
        {
            if (instance == null)
            {
                instance = new EtwLogHelper(providerName);
            }
        }

        public static EtwLogHelper Instance()
        {
            return instance;
        }

        public void LogInfo(string message)
        {
            Write(EventLevel.Informational, message);
        }

        public void LogWarning(string message)
        {
            Write(EventLevel.Warning, message);
        }

        public void LogError(string message)
        {
            Write(EventLevel.Error, message);
        }

        private void Write(EventLevel level, string message)
        {
            // Writing an anonymous type gives a self-describing event with a single Message field.
            // The level in the options lets listeners filter by severity.
            eventSource.Write("Log", new EventSourceOptions { Level = level }, new { Message = message });
        }
    }
}
