/*
 * A file sink for log lines. Init sets the level and program name and creates the log directory.
 * LogInternal formats each message with time, level, thread id, function, session id and
 * exception, then appends it as UTF-8 without a byte order mark. Until Init succeeds LogPath is
 * empty and every message is dropped. One static lock serialises the writes, and a file above
 * MaxFileSize is moved to a .old copy before the next append.
 */
using System;
using System.IO;
using System.Text;

namespace SolviDor.Logging.Advanced
{
    // Logging into a file <programname>_<yyyyMMdd>.log (or <programname>.log) in the trace path
    public class FileLogging : LoggingBase
    {
        public FileLogging()
        {
            // 10 MiB. The size is checked before each write, so a file can end up somewhat above
            // this limit.
            MaxFileSize = 10 * 1024 * 1024;
            OnlyOneFile = false;
            LogPath = "";
        }

        public void CleanUp()
        {
        }

        public bool Init(string programname, string tracepath, string level, bool logAssemblies = true)
        {
            return (Init(programname, tracepath, NameToLogLevel(level), logAssemblies));
        }

        public bool Init(string programname, string tracepath, LogLevel level, bool logAssemblies = true)
        {
            LogLevel = level;
            m_ProgramName = programname;
            try
            {
                // If the directory cannot be created, LogPath is left empty, which turns later
                // logging off, and Init returns false.
                Directory.CreateDirectory(tracepath);
                LogPath = tracepath;
            }
            catch (Exception)
            {
                LogPath = "";
                return (false);
            }
            if (logAssemblies)
                LogAssemblies();
            return (true);
        }

        public string LogPath { get; private set; }
        public Int32 MaxFileSize { get; set; }
        public bool OnlyOneFile { get; set; }

        private string FileName()
        {
            if (OnlyOneFile)
                return (Path.Combine(LogPath, m_ProgramName + ".log"));
            // Without OnlyOneFile, a new file starts for each local calendar day.
            return (Path.Combine(LogPath, m_ProgramName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
        }

        public override void LogInternal(string sid, string function, string msg, Exception e, LogLevel logLevel)
        {
            if (LogPath.Length == 0)
                return;

            StringBuilder logmessage = new StringBuilder();
            logmessage.Append(DateTime.Now.ToString(LogSecondFraction ? "yyyy-MM-dd HH:mm:ss.ffff" : "yyyy-MM-dd HH:mm:ss"));
            logmessage.Append(" ");
            // PadRight(10) lines up the message column for level names of up to ten characters.
            logmessage.Append(logLevel.ToString().PadRight(10));
            logmessage.Append(" ThreadId (" + System.Threading.Thread.CurrentThread.ManagedThreadId + "): ");
            if (!string.IsNullOrEmpty(function))
                logmessage.Append(function + ": ");
            if (!string.IsNullOrEmpty(sid))
                logmessage.Append("sid: " + sid + ": ");
            logmessage.Append(msg);
            if (e != null)
            {
                logmessage.Append("\n" + e.Message);
                // Stack traces, including the inner exception's, are added only when IsDebug or
                // IsDevelop is set; otherwise only the message is written.
                if (IsDebug || IsDevelop)
                {
                    logmessage.Append("\nStacktrace: " + e.StackTrace);
                    if (e.InnerException != null)
                        logmessage.Append("\nInnerException: " + e.InnerException.Message + "\nIE-Stacktrace: " + e.InnerException.StackTrace);
                }
            }
            string line = logmessage.ToString();
            if (ForceOneLine)
                line = line.Replace("\r", "").Replace("\n", " | ");

            lock (padlock)
            {
                string file = FileName();
                if (File.Exists(file) && new FileInfo(file).Length > MaxFileSize)
                {
                    // Only one .old copy is kept; each rollover overwrites it.
                    File.Copy(file, file + ".old", true);
                    File.Delete(file);
                }
                File.AppendAllText(file, line + Environment.NewLine, new UTF8Encoding(false));
            }
        }

        private string m_ProgramName = "";
        /// <summary>
        /// Static, so writes from separate FileLogging instances to the same file do not
        /// interleave.
        /// </summary>
        private static readonly object padlock = new object();
    }
}
