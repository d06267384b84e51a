/*
 * Adapts an Advanced.FileLogging object to LoggingBase, so file logging gets the shared overloads
 * and level filter. LoggingBase decides from its own LogLevel whether an entry passes. Init stores
 * that level here and also hands the level to the FileLogging object. Entries that pass are
 * forwarded to FileLogging together with the current format flags.
 */
using System;

namespace SolviDor.Logging
{
    public class LoggingFS : LoggingBase
    {
        internal LoggingFS()
        {
            m_logging = new Advanced.FileLogging();
        }

        /// <summary>
        /// The instance is created by a static readonly initializer, so this returns the same
        /// object every time without needing a lock.
        /// </summary>
        static public LoggingFS Instance()
        {
            return (m_Instance);
        }

        public void CleanUp()
        {
            m_logging.CleanUp();
        }

        /// <summary>
        /// The level used for filtering here comes from NameToLogLevel, while the original level
        /// string is passed on to FileLogging unchanged.
        /// </summary>
        public bool Init(string programname, string tracepath, string level, bool logAssemblies = true)
        {
            LogLevel = NameToLogLevel(level);
            return (m_logging.Init(programname, tracepath, level, logAssemblies));
        }

        public bool Init(string programname, string tracepath, LogLevel level, bool logAssemblies = true)
        {
            LogLevel = level;
            return (m_logging.Init(programname, tracepath, level, logAssemblies));
        }

        public string LogPath
        {
            get
            {
                return (m_logging.LogPath);
            }
        }

        public Int32 MaxFileSize
        {
            get
            {
                return (m_logging.MaxFileSize);
            }
            set
            {
                m_logging.MaxFileSize = value;
            }
        }

        public bool OnlyOneFile
        {
            get
            {
                return (m_logging.OnlyOneFile);
            }
            set
            {
                m_logging.OnlyOneFile = value;
            }
        }

        static readonly LoggingFS m_Instance = new LoggingFS();
        Advanced.FileLogging m_logging;

        /// <summary>
        /// Copies the format flags onto the FileLogging object before every write, so a change to
        /// LogSecondFraction, ForceOneLine or LogBanner takes effect on the next entry.
        /// </summary>
        public override void LogInternal(string sid, string function, string msg, Exception ex, LogLevel level)
        {
            m_logging.LogSecondFraction = LogSecondFraction;
            m_logging.ForceOneLine = ForceOneLine;
            m_logging.LogBanner = LogBanner;
            m_logging.LogInternal(sid, function, msg, ex, level);
        }
    }
}
