/*
 * Sends analytics events through the OafConnector and tracks the ones still awaiting an answer, so
 * shutdown can wait for them. LogEvent registers a completion task before sending, and the
 * connector's callback removes it and completes it. Shutdown returns a task that finishes when the
 * events pending at that moment have all been answered.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Daybreak.Core;
using Daybreak.IPC;

namespace Daybreak.Net
{
    /// <summary>
    /// Sends analytics events to the helper process, which posts them on.
    /// </summary>
    public class MarauderClient
    {
        private readonly OafConnector _connector;
        private readonly HashSet<Task> _unanswered = new HashSet<Task>();

        public MarauderClient(OafConnector connector)
        {
            _connector = connector;
        }

        public void LogEvent(string name, Func<Dictionary<string, object>> extra)
        {
            // The extra data is built only when an event is logged. A null factory or a null
            // result sends an empty dictionary.
            var extras = extra?.Invoke() ?? new Dictionary<string, object>();
            // Answers arrive on the IPC reader thread; continuations are kept off it.
            var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_unanswered)
            {
                // Registered before the request is sent, so an answer arriving at once still finds
                // it to remove.
                _unanswered.Add(answered.Task);
            }

            _connector.RequestMarauderEvent(name, extras, (sent, received, error) =>
            {
                if (error != null)
                {
                    Lumberjack.SafeLog(Lumberjack.Severity.Warning, $"Analytics event '{name}' failed: {error}");
                }
                lock (_unanswered)
                {
                    _unanswered.Remove(answered.Task);
                }
                // Failures complete the task with false instead of faulting it, so the task from
                // Shutdown never throws because of a failed event.
                answered.TrySetResult(error == null);
            });
        }

        public Task Shutdown()
        {
            lock (_unanswered)
            {
                return Task.WhenAll(_unanswered);
            }
        }
    }
}
