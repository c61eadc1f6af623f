/*
 * A module that turns log4net events into Notification objects and sends them out through a single
 * output pin named "LogEvent". Its constructor builds a nested appender, which hooks an
 * AsyncAppender onto the root logger and attaches itself to it. Events reaching the root are then
 * passed through that async appender to DoAppend. There the message text is scrubbed of characters
 * that XML does not allow, the level is mapped, and the pin is invoked. Exceptions thrown while
 * invoking the pin are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Net.Mime;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using LPRCore.Properties;
using log4net.Util;

namespace LPRCore
{
    [ModuleCategory("Management")]
    public class Logger : Module
    {
        public delegate void OnLog(Notification logmsg);
        Logger4net logger;
        /// <summary>
        /// Initialised as a field, before the constructor body runs, so the nested appender gets a
        /// non-null pin.
        /// </summary>
        private OutputPin LogPin = new OutputPin();
        public Logger()
        {
            logger = new Logger4net(LogPin);
        }
        /// <summary>
        /// Filter out invalid XML characters, as messages are stored in XML elements, see http://www.w3.org/TR/REC-xml/#charsets
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ScrubInvalidXMLChars(string input)
        {
            if (input == null)
            {
                return null;
            }
            else
            {
                StringBuilder output = null; //very unlikely to have chars to filter, lats not even create the string builder unless necessary
                for (int i = 0; i < input.Length; i++)
                {
                    // Characters from 32 to 0xD7FF are allowed as they are, so only the rarer
                    // values go on to the further checks.
                    if (input[i] < 32 || input[i] > 0xD7FF) //first check each chars if the value is usually allowed in XML and only then check for the other conditions
                    {
                        if (input[i] != 0x9 && input[i] != 0xA && input[i] != 0xD) //Value of U+0009 (tab), U+000A (linefeed) and U+000D (carriage return)
                        {
                            // For example, U+0001 is below 32, is not tab, LF or CR, and is below
                            // 0xE000, so it is masked. U+FFFE is above 0xFFFD, so it is masked as
                            // well.
                            if (input[i] < 0xE000 || input[i] > 0xFFFD) //Unicode code points in the following ranges: U+E000 to U+FFFD |#x10000-#x10FFFF excluded because the .net string object only goes up to 0xD7FF.
                            {
                                if (output == null) output = new StringBuilder(input); //if this is the first character to be removed create the string builder
                                // Replacing with a space instead of removing keeps the builder the
                                // same length as the input. That keeps index i pointing at the
                                // same position in both strings for the rest of the loop.
                                output.Replace(input[i], ' ', i, 1); //mask instead of remove
                            }
                        }
                    }
                }
                // When nothing was masked, the original string instance is returned without any
                // allocation.
                if (output != null) return output.ToString();
                else return input;
            }
        }

        /// <summary>
        /// The single pin is exposed under the key "LogEvent", which subscribers use to find it.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, OutputPin>> GetOutputPins()
        {
            yield return new KeyValuePair<string, OutputPin>("LogEvent", LogPin);
        }

        private class Logger4net : IAppender, IBulkAppender
        {
            /// <summary>
            /// These sizes are passed to Reset, so that a buffer grown by a large message can
            /// shrink back instead of staying large.
            /// </summary>
            private const int RENDER_BUFFER_SIZE = 256;
            private const int RENDER_BUFFER_MAX_CAPACITY = 1024;
            private ReusableStringWriter writer;
            private ILayout Layout { get; set; }
            protected AsyncAppender Appender = new AsyncAppender();
            private OutputPin LogPin;
            public Logger4net(OutputPin LogPin)
            {
                this.LogPin = LogPin;
                Appender.ActivateOptions();
                // Registers the async appender with the root logger, so events from every logger
                // that passes up to the root come here.
                Log4NetUtils.AddAppender(Log4NetUtils.GetRootLogger(), Appender);
                Layout = new PatternLayout("%date{ISO8601} [%thread] %-5level %logger - %message");
                Appender.AddAppender(this);
            }

            /// <summary>
            /// Closing the async appender stops events from being forwarded to this instance.
            /// </summary>
            public void Close()
            {
                Appender.Close();
            }

            public void DoAppend(LoggingEvent loggingEvent)
            {
                try
                {
                    // Convert.ToString turns a null message into an empty string before it is
                    // scrubbed.
                    LogPin.Invoke(new Notification()
                    {
                        TimeStamp = loggingEvent.TimeStamp,
                        Source = loggingEvent.LoggerName,
                        Description = ScrubInvalidXMLChars(Convert.ToString(loggingEvent.MessageObject)),
                        Level = ToEventTypeEnum(loggingEvent.Level)
                    });
                }
                catch (System.Reflection.TargetInvocationException)
                {
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Events are forwarded in array order. Each call catches its own exceptions, so a
            /// failing event does not stop the ones after it.
            /// </summary>
            public void DoAppend(LoggingEvent[] loggingEvents)
            {
                foreach (var evt in loggingEvents)
                {
                    DoAppend(evt);
                }
            }
            /// <summary>
            /// Formats an event with the pattern layout into a reused writer. It throws if no
            /// layout is set, and creates the writer lazily on first use.
            /// </summary>
            protected string RenderLoggingEvent(LoggingEvent loggingEvent)
            {
                if (this.Layout == null)
                {
                    throw new InvalidOperationException("A layout must be set");
                }

                if (writer == null)
                {
                    writer = new ReusableStringWriter(System.Globalization.CultureInfo.InvariantCulture);
                }

                this.writer.Reset(RENDER_BUFFER_MAX_CAPACITY, RENDER_BUFFER_SIZE);
                Layout.Format(this.writer, loggingEvent);

                // The pattern uses %message and has no exception token, so the layout reports that
                // it ignores exceptions. Any exception text is therefore appended on its own line.
                if (Layout.IgnoresException)
                {
                    string strException = loggingEvent.GetExceptionString();
                    if (!string.IsNullOrEmpty(strException))
                    {
                        // Render exception information
                        this.writer.WriteLine(strException);
                    }
                }
                return writer.ToString();
            }

            /// <summary>
            /// Any other level, such as Info, Notice, Trace or a custom level, falls through to
            /// Information.
            /// </summary>
            private EventTypeEnum ToEventTypeEnum(Level level)
            {
                if (level == Level.Debug)
                {
                    return EventTypeEnum.Debug;
                }
                if (level == Level.Error)
                {
                    return EventTypeEnum.Error;
                }
                if (level == Level.Fatal)
                {
                    return EventTypeEnum.Fatal;
                }
                if (level == Level.Warn)
                {
                    return EventTypeEnum.Warning;
                }
                return EventTypeEnum.Information;
            }

            public string Name
            {
                get { return "Logger"; }
                // Assignments are ignored, so the name always reads "Logger".
                set { }
            }
        }
    }
}
