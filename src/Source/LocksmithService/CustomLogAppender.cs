/*
 * Rewrites each log event before the rolling-file output writes it, turning carriage returns and
 * line feeds in the message and exception text into underscores so every event stays on one line.
 * Both the single and batch Append go through the same Convert, which rebuilds an event from its
 * data snapshot.
 */
using System;
using System.Linq;
using log4net.Appender;
using log4net.Core;

namespace LocksmithService
{
    /// <summary>
    /// This class is for fixing log forging issues using an appender.
    /// </summary>
    public class CustomLogAppender : RollingFileAppender
    {
        protected override void Append(LoggingEvent loggingEvent)
        {
            var convertedEvent = Convert(loggingEvent);
            base.Append(convertedEvent);
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            var convertedEvents = loggingEvents.Select(Convert).ToArray();
            base.Append(convertedEvents);
        }

        private static LoggingEvent Convert(LoggingEvent loggingEvent)
        {
            LoggingEventData eventData = loggingEvent.GetLoggingEventData();
            eventData.ExceptionString = Convert(eventData.ExceptionString);
            eventData.Message = Convert(eventData.Message);
            return new LoggingEvent(eventData);
        }

        private static string Convert(object val)
        {
            // Each character is replaced on its own, so "a\r\nb" becomes "a__b" with two
            // underscores.
            return val.ToString().Replace("\n", "_").Replace("\r", "_");
        }
    }
}
