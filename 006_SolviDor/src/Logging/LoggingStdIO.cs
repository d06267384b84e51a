/*
 * Writes log entries to the console, each starting with the time, a level tag, the thread id, the
 * function and the sid. It reuses the LoggingBase filter. ERROR and SYSERROR entries go to
 * standard error and all others to standard output. Init must run first, because the level is NONE
 * until then and nothing is printed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SolviDor.Logging
{
    // Logging in Standard I/O (Console)
    public class LoggingStdIO : LoggingBase
    {
        internal LoggingStdIO()
        {
        }

        /// <summary>
        /// Creates the single console logger lazily under padlock, so concurrent first calls share
        /// one instance.
        /// </summary>
        static public LoggingStdIO Instance()
        {
            lock (padlock)
            {
                if (m_Instance == null)
                {
                    m_Instance = new LoggingStdIO();
                }
                return (m_Instance);
            }
        }
        /// <summary>
        /// This sink holds no resources, so there is nothing to release.
        /// </summary>
        public void CleanUp()
        {
        }

        /// <summary>
        /// The level is assigned before the assembly listing because the listing goes through
        /// LogDevelop, which would be dropped at NONE. The listing appears only if DEVELOP passes
        /// the configured level. The method returns true in every case.
        /// </summary>
        public bool Init(string programname, LogLevel logLevel, bool logAssemblies = true)
        {
            m_ProgramName = programname;
            LogLevel = logLevel;
            if (logAssemblies)
            {
                string currentdir = AppContext.BaseDirectory;
                LogDevelop("ASSEMBLIES (" + currentdir + ")");
                LogAssemblyFiles(currentdir, "exe");
                LogAssemblyFiles(currentdir, "dll");
            }
            return true;
        }

        /// <summary>
        /// FileVersion is null for files without a version resource, so those print "Version: "
        /// followed by nothing.
        /// </summary>
        private void LogAssemblyFiles(string dir, string assemblyType)
        {
            var files = System.IO.Directory.GetFiles(dir, "*." + assemblyType);
            foreach (var f in files)
            {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(f);
                LogDevelop(System.IO.Path.GetFileName(f) + ", Version: " + fvi.FileVersion);
            }
        }
        /// <summary>
        /// Example: an ERROR with sid "s1", function "Open" and message "failed" on thread 5 prints
        /// "12:00:00.0000: ERROR:   ThreadId (5): Open: sid: s1: failed" to standard error.
        /// Exception details follow on new lines, and stack traces are added only when the
        /// configured level is exactly DEBUG or DEVELOP.
        /// </summary>
        public override void LogInternal(string sid, string function, string msg, Exception e, LogLevel logLevel)
        {

            System.Text.StringBuilder logmessage = new System.Text.StringBuilder();
            bool doConsoleError = false;
            // Uses local time from DateTime.Now. With LogSecondFraction set, four digits of
            // fractional seconds are added.
            if (LogSecondFraction)
            {
                logmessage.Append(System.DateTime.Now.ToString("HH:mm:ss.ffff"));
            }
            else
            {
                logmessage.Append(System.DateTime.Now.ToString("HH:mm:ss"));
            }
            logmessage.Append(": ");

            switch (logLevel)
            {
                // The five plain tags are eight characters wide so the text after them lines up.
                // The two SYS tags are wider and shift the rest of the line.
                case LogLevel.DEBUG: logmessage.Append("DEBUG:  "); break;
                case LogLevel.DEVELOP: logmessage.Append("DEVELOP:"); break;
                case LogLevel.ERROR: logmessage.Append("ERROR:  "); doConsoleError = true; break;
                case LogLevel.SYSERROR: logmessage.Append("SYSERROR:  "); doConsoleError = true; break;
                case LogLevel.MESSAGE: logmessage.Append("MESSAGE:"); break;
                case LogLevel.WARNING: logmessage.Append("WARNING:"); break;
                case LogLevel.SYSWARNING: logmessage.Append("SYSWARNING:"); break;
            }
            logmessage.Append(" ");

            string process_threadinfo = "";
            // If the thread id cannot be read, the thread part is left out instead of failing the
            // entry.
            try
            {
                int iThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                process_threadinfo = "ThreadId (" + iThreadId.ToString() + ")";
            }
            catch (System.Exception)
            {
                process_threadinfo = "";
            }
            if (process_threadinfo.Length > 0)
            {
                logmessage.Append(process_threadinfo);
                logmessage.Append(": ");
            }
            if (function != null && function.Length  > 0)
            {
                logmessage.Append(function);
                logmessage.Append(": ");
            }
            if (sid != null && sid.Length > 0)
            {
                logmessage.Append("sid: ");
                logmessage.Append(sid);
                logmessage.Append(":");
            }
            logmessage.Append(" ");


            logmessage.Append(msg);
            if (e != null)
            {
                logmessage.Append("\n");
                logmessage.Append(e.Message);
                if (IsDebug || IsDevelop)
                {
                    logmessage.Append("\nStacktrace: ");
                    logmessage.Append(e.StackTrace);
                    if (e.InnerException != null)
                    {
                        logmessage.Append("\nInnerException: ");
                        logmessage.Append(e.InnerException.Message);
                        logmessage.Append("\nIE-Stacktrace: ");
                        logmessage.Append(e.InnerException.StackTrace);
                    }
                }
            }

            // Only ERROR and SYSERROR use standard error; WARNING and SYSWARNING stay on standard
            // output.
            if (doConsoleError)
            {
                Console.Error.WriteLine(logmessage.ToString());
            }
            else
            {
                Console.WriteLine(logmessage.ToString());
            }
        }

        private static string m_ProgramName;
        private static LoggingStdIO m_Instance = null;
        private static readonly object padlock = new object();

    }
}
