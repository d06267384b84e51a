/*
 * A singleton front for logging. Messages are dropped until InitFileLogging installs the shared
 * LoggingFS sink. After that each message is passed on, with this instance's formatting flags
 * copied onto the sink first.
 */
using System;

namespace SolviDor.Logging
{
    // The one logging instance all parts log through; it hands on to the sink set up by Init*Logging.
    public class MetaLogging : LoggingBase
    {
        internal MetaLogging()
        {
        }

        static public MetaLogging Instance()
        {
            return (m_Instance);
        }

        public bool InitFileLogging(string level, string programname, string directory, bool logAssemblies = true)
        {
            LogLevel = NameToLogLevel(level);
            m_sink = LoggingFS.Instance();
            return (LoggingFS.Instance().Init(programname, directory, level, logAssemblies));
        }

        static readonly MetaLogging m_Instance = new MetaLogging();
        LoggingBase m_sink;

        public override void LogInternal(string sid, string function, string msg, Exception ex, LogLevel level)
        {
            if (m_sink == null)
                return;
            // The flags are copied on every call, so changes made on this instance reach the sink
            // with the next message.
            m_sink.LogSecondFraction = LogSecondFraction;
            m_sink.ForceOneLine = ForceOneLine;
            m_sink.LogBanner = LogBanner;
            m_sink.LogInternal(sid, function, msg, ex, level);
        }
    }
}
