using System;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks;

namespace Serilog.Sinks
{
    /// <summary>
    /// Extends Serilog configuration to write events to a text field.
    /// </summary>
    public static class TextFieldSinkExtensions
    {
        /// <summary>
        /// Three-letter upper-case level prefix, literal message text, then any exception on its
        /// own line.
        /// </summary>
        const string DefaultDebugOutputTemplate = "[{Level:u3}] {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// Writes log events to a <see cref="TextFieldController"/>.
        /// </summary>
        /// <param name="sinkConfiguration">Logger sink configuration.</param>
        /// <param name="field">The controller whose text field displays the log events.</param>
        /// <param name="restrictedToMinimumLevel">The minimum level for
        /// events passed through the sink. Ignored when <paramref name="levelSwitch"/> is specified.</param>
        /// <param name="outputTemplate">A message template describing the format used to write to the sink.
        /// the default is <code>"[{Level:u3}] {Message:lj}{NewLine}{Exception}"</code>.</param>
        /// <param name="formatProvider">Supplies culture-specific formatting information, or null.</param>
        /// <param name="levelSwitch">A switch allowing the pass-through minimum level
        /// to be changed at runtime.</param>
        /// <returns>Configuration object allowing method chaining.</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="sinkConfiguration"/> is <code>null</code></exception>
        public static LoggerConfiguration TextField(
            this LoggerSinkConfiguration sinkConfiguration,
            TextFieldController field,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            string outputTemplate = DefaultDebugOutputTemplate,
            IFormatProvider formatProvider = null,
            LoggingLevelSwitch levelSwitch = null)
        {
            // Both overloads check arguments before anything is built, so a bad call fails at
            // configuration time rather than on the first event.
            if (sinkConfiguration == null) throw new ArgumentNullException(nameof(sinkConfiguration));
            if (outputTemplate == null) throw new ArgumentNullException(nameof(outputTemplate));

            // A null formatProvider makes Serilog use the current culture when rendering values
            // into the template.
            var formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);

            // Passes the minimum level and switch through unchanged; when levelSwitch is given,
            // Serilog ignores restrictedToMinimumLevel.
            return TextField(sinkConfiguration, field, formatter, restrictedToMinimumLevel, levelSwitch);
        }

        /// <summary>
        /// Writes log events to a <see cref="TextFieldController"/>.
        /// </summary>
        /// <param name="sinkConfiguration">Logger sink configuration.</param>
        /// <param name="field">The controller whose text field displays the log events.</param>
        /// <param name="formatter">Controls the rendering of log events into text, for example to log JSON. To
        /// control plain text formatting, use the overload that accepts a message template.</param>
        /// <param name="restrictedToMinimumLevel">The minimum level for
        /// events passed through the sink. Ignored when <paramref name="levelSwitch"/> is specified.</param>
        /// <param name="levelSwitch">A switch allowing the pass-through minimum level
        /// to be changed at runtime.</param>
        /// <returns>Configuration object allowing method chaining.</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="sinkConfiguration"/> is <code>null</code></exception>
        public static LoggerConfiguration TextField(
            this LoggerSinkConfiguration sinkConfiguration,
            TextFieldController field,
            ITextFormatter formatter,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            LoggingLevelSwitch levelSwitch = null)
        {
            if (sinkConfiguration == null) throw new ArgumentNullException(nameof(sinkConfiguration));
            if (formatter == null) throw new ArgumentNullException(nameof(formatter));

            // The field is not checked here; the sink stores it as given and calls it when the
            // first event is emitted.
            return sinkConfiguration.Sink(new TextFieldLogEventSink(formatter, field), restrictedToMinimumLevel, levelSwitch);
        }
    }
}
