/*
 * Renders each Serilog event, wraps it in a colour tag chosen by level, and queues it for a
 * TextFieldController. At most one background pass runs at a time; `_waiting` is checked and set
 * under `_lock` to enforce this. Each pass dequeues one message, hands it to the field, and may
 * pause. It then clears the flag and calls ProcessQueue again, so the chain continues until the
 * queue is empty.
 */
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Serilog.Sinks
{
    public sealed class TextFieldLogEventSink : ILogEventSink
    {
        private readonly ITextFormatter _formatter;
        private readonly TextFieldController _field;
        private Queue<string> _queuedMessages;
        /// <summary>
        /// Guards the queue and the waiting flag: events arrive on any thread, and the pass runs on
        /// a pool thread.
        /// </summary>
        private readonly object _lock = new object();
        private bool _waiting = false;
        /// <summary>
        /// Pause after each message, in milliseconds; skipped when the backlog is large.
        /// </summary>
        private int delayTimeMs = 50;
        /// <summary>
        /// If 10 or more messages are still queued after a dequeue, the pause is skipped so the
        /// backlog drains faster.
        /// </summary>
        private int maxQueueSize = 10;

        public TextFieldLogEventSink(ITextFormatter formatter, TextFieldController field)
        {
            _formatter = formatter;
            _field = field;
            _queuedMessages = new Queue<string>();
        }

        public void Emit(LogEvent logEvent)
        {
            using (var renderSpace = new StringWriter())
            {
                _formatter.Format(logEvent, renderSpace);
                // Verbose, Debug and Information are shown white, Warning amber, and Error and
                // Fatal red. Trim removes surrounding whitespace, such as the newline the default
                // template ends with.
                switch (logEvent.Level)
                {
                    case LogEventLevel.Verbose:
                    case LogEventLevel.Debug:
                    case LogEventLevel.Information:

                        AddMessage($"<color=\"#FFFFFF\">{renderSpace.ToString().Trim()}</color>");
                        break;
                    case LogEventLevel.Warning:
                        AddMessage($"<color=\"#FEC107\">{renderSpace.ToString().Trim()}</color>");
                        break;
                    case LogEventLevel.Error:
                    case LogEventLevel.Fatal:
                        AddMessage($"<color=\"#F10000\">{renderSpace.ToString().Trim()}</color>");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(logEvent.Level), "Unknown log level");
                }
            }
        }

        private void AddMessage(string s)
        {
            lock (_lock)
            {
                _queuedMessages.Enqueue(s);
            }
            // Starts a pass only when none is pending; ProcessQueue checks the flag again under
            // the lock.
            if (!_waiting)
            {
                ProcessQueue();
            }
        }

        private async void ProcessQueue()
        {
            bool start;
            lock (_lock)
            {
                // Checked and set together, so only one pass runs at a time.
                start = !_waiting && _queuedMessages.Count > 0;
                if (start) _waiting = true;
            }
            if (start)
            {
                await Task.Run(async () =>
                {
                    string message;
                    int left;
                    lock (_lock)
                    {
                        message = _queuedMessages.Dequeue();
                        left = _queuedMessages.Count;
                    }
                    _field.UpdateText(message);
                    // With 12 messages left, the next one is sent at once; with 3 left, it waits
                    // 50 ms first.
                    if (left < maxQueueSize)
                    {
                        await Task.Delay(delayTimeMs);
                    }

                    lock (_lock)
                    {
                        _waiting = false;
                    }
                    // Calling again after clearing the flag picks up messages queued during the
                    // pass; on an empty queue the check fails and the chain stops.
                    ProcessQueue();
                });
            }
        }
    }
}
