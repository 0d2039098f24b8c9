// Stand-in for the Serilog.Sinks.Unity3D library: writes each rendered event to the engine's
// Debug log by level and raises UnityLogEventHandler with the line.
using System;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.Unity3D;
using UnityEngine;

namespace Serilog.Sinks.Unity3D
{
    public sealed class Unity3DLogEventSink : ILogEventSink
    {
        public static event EventHandler<string> UnityLogEventHandler;

        private readonly ITextFormatter _formatter;

        public Unity3DLogEventSink(ITextFormatter formatter)
        {
            _formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            using (var writer = new StringWriter())
            {
                _formatter.Format(logEvent, writer);
                var line = writer.ToString().Trim();
                if (logEvent.Level >= LogEventLevel.Error) Debug.LogError(line);
                else if (logEvent.Level == LogEventLevel.Warning) Debug.LogWarning(line);
                else Debug.Log(line);
                UnityLogEventHandler?.Invoke(null, line);
            }
        }
    }
}

namespace Serilog
{
    public static class Unity3DLoggerConfigurationExtensions
    {
        public static LoggerConfiguration Unity3D(this LoggerSinkConfiguration sinkConfiguration, string outputTemplate = "{Message:lj}{NewLine}{Exception}")
        {
            return sinkConfiguration.Sink(new Unity3DLogEventSink(new MessageTemplateTextFormatter(outputTemplate)));
        }
    }
}
