/*
 * Routes logging calls to a configured sink and applies level filtering in one place. The static
 * Log facade forwards each call to MetaLogging.Instance() and also offers a handler that records
 * an unhandled exception and ends the process. LoggingBase turns its many overloads into a single
 * Log call. That call drops entries by level, shields callers from sink failures and passes
 * surviving entries to the abstract LogInternal. LoggingEvt implements that sink on the Windows
 * event log. A LoggingBase starts at LogLevel.NONE and writes nothing until a subclass Init
 * assigns a level, so Init must run before any output can appear.
 */
using System;
using System.Globalization;
using System.Text;

namespace SolviDor.Logging
{
    // Logging
    public class Log
    {
        /// <summary>
        /// Each facade method looks up MetaLogging.Instance() on every call instead of caching it,
        /// and passes its arguments through unchanged. Which level filter and sink apply is decided
        /// by that instance, not here.
        /// </summary>
        public static void Debug(string sid, string function, string msg)
        {
            MetaLogging.Instance().LogDebug(sid, function, msg);
        }

        /// <summary>
        /// The sid-plus-message form. In the LoggingBase methods of the same name, the missing
        /// function argument becomes an empty string, and the sinks shown leave it out of the
        /// entry.
        /// </summary>
        public static void Debug(string sid, string msg)
        {
            MetaLogging.Instance().LogDebug(sid, msg);
        }

        /// <summary>
        /// The message-only form. In the LoggingBase counterparts, both sid and function are passed
        /// on as empty strings.
        /// </summary>
        public static void Debug(string msg)
        {
            MetaLogging.Instance().LogDebug(msg);
        }
        /// <summary>
        /// The byte[] overloads carry binary payloads. The LoggingBase methods of the same name
        /// Base64-encode the bytes onto the message, while the string overloads append the data
        /// text exactly as given.
        /// </summary>
        public static void DebugB64(string sid, string function, string msg, byte[] data)
        {
            MetaLogging.Instance().LogDebugB64(sid, function, msg, data);
        }
        public static void DebugB64(string sid, string function, string msg, string data)
        {
            MetaLogging.Instance().LogDebugB64(sid, function, msg, data);
        }
        public static void DebugB64(string sid, string msg, byte[] data)
        {
            MetaLogging.Instance().LogDebugB64(sid, msg, data);
        }
        public static void DebugB64(string sid, string msg, string data)
        {
            MetaLogging.Instance().LogDebugB64(sid, msg, data);
        }
        public static void DebugB64(string msg, byte[] data)
        {
            MetaLogging.Instance().LogDebugB64(msg, data);
        }
        public static void DebugB64(string msg, string data)
        {
            MetaLogging.Instance().LogDebugB64(msg, data);
        }
        /// <summary>
        /// DEVELOP is a level of its own in LogLevel. The sinks shown here add exception stack
        /// traces only when the configured level is exactly DEBUG or DEVELOP.
        /// </summary>
        public static void Develop(string sid, string function, string msg)
        {
            MetaLogging.Instance().LogDevelop(sid, function, msg);
        }

        public static void Develop(string sid, string msg)
        {
            MetaLogging.Instance().LogDevelop(sid, msg);
        }

        public static void Develop(string msg)
        {
            MetaLogging.Instance().LogDevelop(msg);
        }

        /// <summary>
        /// The exception-taking overloads let the sink append the exception message, and at DEBUG
        /// or DEVELOP also its stack trace and one level of inner exception.
        /// </summary>
        public static void Error(string sid, string function, string msg,  Exception e)
        {
            MetaLogging.Instance().LogError(sid, function, msg, e);
        }
        public static void Error(string sid, string function, string msg)
        {
            MetaLogging.Instance().LogError(sid, function, msg);
        }
        public static void Error(string sid, string msg, Exception e)
        {
            MetaLogging.Instance().LogError(sid, msg, e);
        }
        public static void Error(string sid, string msg)
        {
            MetaLogging.Instance().LogError(sid, msg);
        }

        public static void Error(string msg)
        {
            MetaLogging.Instance().LogError(msg);
        }
        public static void Error(string msg, Exception ex)
        {
            MetaLogging.Instance().LogError(msg,ex);
        }

        /// <summary>
        /// SYSERROR and SYSWARNING are separate LogLevel values from ERROR and WARNING. However,
        /// NameToLogLevel maps the names "SYSERROR" and "SYSWARNING" to ERROR and WARNING when a
        /// level is read from text.
        /// </summary>
        public static void SysError(string sid, string function, string msg, Exception e)
        {
            MetaLogging.Instance().LogSysError(sid, function, msg, e);
        }
        public static void SysError(string sid, string function, string msg)
        {
            MetaLogging.Instance().LogSysError(sid, function, msg);
        }
        public static void SysError(string sid, string msg, Exception e)
        {
            MetaLogging.Instance().LogSysError(sid, msg, e);
        }
        public static void SysError(string sid, string msg)
        {
            MetaLogging.Instance().LogSysError(sid, msg);
        }

        public static void SysError(string msg)
        {
            MetaLogging.Instance().LogSysError(msg);
        }
        public static void SysError(string msg, Exception ex)
        {
            MetaLogging.Instance().LogSysError(msg, ex);
        }

        /// <summary>
        /// Message entries map to Information entries in the event log and go to standard output on
        /// the console sink.
        /// </summary>
        public static void Message(string sid, string function, string msg)
        {
            MetaLogging.Instance().LogMessage(sid, function, msg);
        }

        public static void Message(string sid, string msg)
        {
            MetaLogging.Instance().LogMessage(sid, msg);
        }

        public static void Message(string msg)
        {
            MetaLogging.Instance().LogMessage(msg);
        }

        /// <summary>
        /// Warning and SysWarning entries both become Warning entries in the event log. The console
        /// sink prints both to standard output, not standard error.
        /// </summary>
        public static void Warning(string sid, string function, string msg)
        {
            MetaLogging.Instance().LogWarning(sid, function, msg);
        }
        public static void Warning(string sid, string function, string msg, Exception e)
        {
            MetaLogging.Instance().LogWarning(sid, function, msg,e);
        }
        public static void Warning(string sid, string msg)
        {
            MetaLogging.Instance().LogWarning(sid, msg);
        }
        public static void Warning(string sid, string msg, Exception e)
        {
            MetaLogging.Instance().LogWarning(sid, msg, e);
        }

        public static void Warning(string msg)
        {
            MetaLogging.Instance().LogWarning(msg);
        }
        public static void Warning(string msg, Exception ex)
        {
            MetaLogging.Instance().LogWarning(msg, ex);
        }

        public static void SysWarning(string sid, string function, string msg)
        {
            MetaLogging.Instance().LogSysWarning(sid, function, msg);
        }
        public static void SysWarning(string sid, string function, string msg, Exception e)
        {
            MetaLogging.Instance().LogSysWarning(sid, function, msg, e);
        }
        public static void SysWarning(string sid, string msg)
        {
            MetaLogging.Instance().LogSysWarning(sid, msg);
        }
        public static void SysWarning(string sid, string msg, Exception e)
        {
            MetaLogging.Instance().LogSysWarning(sid, msg, e);
        }

        public static void SysWarning(string msg)
        {
            MetaLogging.Instance().LogSysWarning(msg);
        }
        public static void SysWarning(string msg, Exception ex)
        {
            MetaLogging.Instance().LogSysWarning(msg, ex);
        }

        /// <summary>
        /// The signature matches UnhandledExceptionEventHandler, so the method can be attached to
        /// AppDomain.UnhandledException. The finally block ends the process with exit code -1 even
        /// if the cast fails because ExceptionObject is not an Exception, or if
        /// ExceptionToLog.Write throws. As a result this method does not return to its caller.
        /// </summary>
        public static void UnhandledExceptionAndTerminate(object sender, UnhandledExceptionEventArgs e)
        {

            try
            {
                var ex = (Exception)e.ExceptionObject;
                ExceptionToLog.Write(ex);
            }
            finally
            {
                Environment.Exit(-1);
            }
        }


        /// <summary>
        /// Read through MetaLogging.Instance() on each access, so the value follows that instance's
        /// current level rather than a copy taken earlier.
        /// </summary>
        public static bool IsDebug
        {
            get
            {
                return (MetaLogging.Instance().IsDebug);
            }
        }

        /// <summary>
        /// Callers can test this before building an expensive DEVELOP message that would otherwise
        /// be discarded.
        /// </summary>
        public static bool IsDevelop
        {
            get
            {
                return (MetaLogging.Instance().IsDevelop);
            }
        }

        public static bool IsMessage
        {
            get
            {
                return (MetaLogging.Instance().IsMessage);
            }
        }
    }

    // Logging base
    public abstract class LoggingBase : ILogging
    {
        /// <summary>
        /// Describes the assembly that holds this logging code, which may differ from the program
        /// that launched the process. Any reflection failure yields an empty string instead of an
        /// exception.
        /// </summary>
        public string AssemblyVersion
        {
            get
            {
                try
                {
                    return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch (System.Exception)
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// Like AssemblyVersion, this reads the executing assembly, so inside a library it names
        /// the library rather than the host program.
        /// </summary>
        public string AssemblyName
        {
            get
            {
                try
                {
                    return (System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
                }
                catch (System.Exception)
                {
                    return ("");
                }
            }
        }

        /// <summary>
        /// Reads the file version resource of the entry assembly, which describes the launching
        /// executable. GetEntryAssembly can return null when the process is started from unmanaged
        /// code, and the resulting exception becomes an empty string. A file without a version
        /// resource gives a null FileVersion rather than an empty string.
        /// </summary>
        public string ExeVersion
        {
            get
            {
                try
                {
                    string fullpath = System.Reflection.Assembly.GetEntryAssembly().Location;
                    var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullpath);
                    return fvi.FileVersion;
                }
                catch (System.Exception)
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// Returns only the file name, such as "tool.exe", with the directory stripped. Failures
        /// give an empty string.
        /// </summary>
        public string ExeName
        {
            get
            {
                try
                {
                    string fullpath = System.Reflection.Assembly.GetEntryAssembly().Location;
                    return (System.IO.Path.GetFileName(fullpath));
                }
                catch (System.Exception)
                {
                    return ("");
                }
            }
        }

        /// <summary>
        /// These are exact equality checks, not "this level or more verbose". With LogLevel set to
        /// DEBUG, IsDevelop is false. The sinks use these checks to decide whether to add stack
        /// traces.
        /// </summary>
        public bool IsDevelop { get { return (LogLevel.DEVELOP == LogLevel); } }
        public bool IsDebug { get { return (LogLevel.DEBUG == LogLevel); } }
        public bool IsMessage { get { return (LogLevel.MESSAGE == LogLevel); } }

        /// <summary>
        /// Only subclasses assign the level, in their Init methods. Log reads it on every call to
        /// decide whether an entry passes.
        /// </summary>
        public LogLevel LogLevel { get; protected set; }

        public bool LogSecondFraction { get; set; }
        public bool ForceOneLine { get; set; }
        public bool LogBanner { get; set; }

        /// <summary>
        /// NONE as the default makes Log discard everything, so a new logger stays silent until it
        /// is initialised. The three format flags are read by the sinks: LoggingFS copies them down
        /// on each write, and the console sink uses LogSecondFraction.
        /// </summary>
        protected LoggingBase()
        {
            LogSecondFraction = true;
            ForceOneLine = true;
            LogBanner = false;
            LogLevel = LogLevel.NONE;
        }

        /// <summary>
        /// Parses a level name case-insensitively using the invariant culture. Several aliases
        /// collapse: "syserror" gives ERROR and "SysWarning" gives WARNING, never the SYS levels,
        /// while "msg" gives MESSAGE and "Debugging" gives DEBUG. Null, blank and unrecognised text
        /// such as "verbose" or " debug" (which is not trimmed) all give NONE. That turns logging
        /// off rather than raising an error.
        /// </summary>
        public static LogLevel NameToLogLevel(string level)
        {
            if (string.IsNullOrWhiteSpace(level))
                return LogLevel.NONE;
            if (string.Compare(level, "DEVELOP", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.DEVELOP;
            }
            if (string.Compare(level, "MESSAGE", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.MESSAGE;
            }
            if (string.Compare(level, "ERROR", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.ERROR;
            }
            if (string.Compare(level, "SYSERROR", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.ERROR;
            }
            if (string.Compare(level, "WARNING", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.WARNING;
            }
            if (string.Compare(level, "SYSWARNING", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.WARNING;
            }
            if (string.Compare(level, "DEBUG", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.DEBUG;
            }
            if (string.Compare(level, "NONE", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.NONE;
            }
            if (string.Compare(level, "MSG", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.MESSAGE;
            }
            if (string.Compare(level, "DEBUGGING", true, CultureInfo.InvariantCulture) == 0)
            {
                return LogLevel.DEBUG;
            }
            return LogLevel.NONE;
        }


        /// <summary>
        /// The three-argument overloads pass sid and function through as given. Exceptions are
        /// passed as null unless the caller supplies one.
        /// </summary>
        public void LogError(string sid, string function, string msg)
        {
            Log(sid, function, msg, null, LogLevel.ERROR);
        }

        public void LogError(string sid, string function, string msg, Exception e)
        {
            Log(sid, function, msg, e, LogLevel.ERROR);
        }
        /// <summary>
        /// SYSERROR stays its own level here, so a logger whose level was parsed from the name
        /// "SYSERROR" is set to ERROR, while its entries still carry the SYSERROR tag.
        /// </summary>
        public void LogSysError(string sid, string function, string msg)
        {
            Log(sid, function, msg, null, LogLevel.SYSERROR);
        }

        public void LogSysError(string sid, string function, string msg, Exception e)
        {
            Log(sid, function, msg, e, LogLevel.SYSERROR);
        }

        public void LogMessage(string sid, string function, string msg)
        {
            Log(sid, function, msg, null, LogLevel.MESSAGE);
        }

        /// <summary>
        /// DEBUG entries go through the same Log filter as every other level, so they are printed
        /// only when the configured level admits them.
        /// </summary>
        public void LogDebug(string sid, string function, string msg)
        {
            Log(sid, function, msg, null, LogLevel.DEBUG);
        }
        /// <summary>
        /// Encoding happens inside LogB64 before the level filter in Log runs, so the Base64
        /// conversion costs time even when the entry is then dropped.
        /// </summary>
        public void LogDebugB64(string sid, string function, string msg, byte[] data)
        {
            LogB64(sid, function, msg, data, LogLevel.DEBUG);
        }
        /// <summary>
        /// Unlike the byte[] overload, the data text is appended after a single space with no
        /// encoding. A null data argument adds only the space.
        /// </summary>
        public void LogDebugB64(string sid, string function, string msg, string data)
        {
            Log(sid, function, msg+" "+data, null, LogLevel.DEBUG);
        }


        /// <summary>
        /// DEVELOP entries become Information entries in the event log and are written to standard
        /// output by the console sink.
        /// </summary>
        public void LogDevelop(string sid, string function, string msg)
        {
            Log(sid, function, msg, null, LogLevel.DEVELOP);
        }

        public void LogWarning(string sid, string function, string msg)
        {
            Log(sid, function, msg, null, LogLevel.WARNING);
        }
        public void LogWarning(string sid, string function, string msg, Exception e)
        {
            Log(sid, function, msg, e, LogLevel.WARNING);
        }
        /// <summary>
        /// SYSWARNING is passed on as its own level even though NameToLogLevel never produces it
        /// from a name.
        /// </summary>
        public void LogSysWarning(string sid, string function, string msg)
        {
            Log(sid, function, msg, null, LogLevel.SYSWARNING);
        }
        public void LogSysWarning(string sid, string function, string msg, Exception e)
        {
            Log(sid, function, msg, e, LogLevel.SYSWARNING);
        }

        /// <summary>
        /// From here on, function is passed as an empty string, which both sinks shown treat as
        /// absent.
        /// </summary>
        public void LogError(string sid, string msg)
        {
            Log(sid, "", msg, null, LogLevel.ERROR);
        }

        public void LogError(string sid, string msg, Exception e)
        {
            Log(sid, "", msg, e, LogLevel.ERROR);
        }
        public void LogSysError(string sid, string msg)
        {
            Log(sid, "", msg, null, LogLevel.SYSERROR);
        }

        public void LogSysError(string sid, string msg, Exception e)
        {
            Log(sid, "", msg, e, LogLevel.SYSERROR);
        }

        public void LogMessage(string sid, string msg)
        {
            Log(sid, "", msg, null, LogLevel.MESSAGE);
        }

        public void LogDebug(string sid, string msg)
        {
            Log(sid, "", msg, null, LogLevel.DEBUG);
        }
        /// <summary>
        /// Same encoding as the three-argument byte[] form, with function left empty.
        /// </summary>
        public void LogDebugB64(string sid, string msg, byte[] data)
        {
            LogB64(sid, "", msg, data, LogLevel.DEBUG);
        }
        public void LogDebugB64(string sid, string msg, string data)
        {
            Log(sid, "", msg+" "+data, null, LogLevel.DEBUG);
        }
        public void LogDevelop(string sid, string msg)
        {
            Log(sid, "", msg, null, LogLevel.DEVELOP);
        }

        public void LogWarning(string sid, string msg)
        {
            Log(sid, "", msg, null, LogLevel.WARNING);
        }
        public void LogWarning(string sid, string msg, Exception e)
        {
            Log(sid, "", msg, e, LogLevel.WARNING);
        }
        public void LogSysWarning(string sid, string msg)
        {
            Log(sid, "", msg, null, LogLevel.SYSWARNING);
        }

        public void LogSysWarning(string sid, string msg, Exception e)
        {
            Log(sid, "", msg, e, LogLevel.SYSWARNING);
        }

        /// <summary>
        /// From here on, both sid and function are empty, so only the level tag and the message
        /// reach the sink.
        /// </summary>
        public void LogDevelop(string msg)
        {
            Log("", "", msg, null, LogLevel.DEVELOP);
        }


        public void LogError(string msg)
        {
            Log("", "", msg, null, LogLevel.ERROR);
        }
        public void LogError(string msg, Exception ex)
        {
            Log("", "", msg, ex, LogLevel.ERROR);
        }

        public void LogSysError(string msg)
        {
            Log("", "", msg, null, LogLevel.SYSERROR);
        }
        public void LogSysError(string msg, Exception ex)
        {
            Log("", "", msg, ex, LogLevel.SYSERROR);
        }

        public void LogMessage(string msg)
        {
            Log("", "", msg, null, LogLevel.MESSAGE);
        }

        public void LogDebug(string msg)
        {
            Log("", "", msg, null, LogLevel.DEBUG);
        }

        /// <summary>
        /// With sid and function both empty, the entry is just the message, a space and the Base64
        /// payload.
        /// </summary>
        public void LogDebugB64(string msg, byte[] data)
        {
            LogB64("", "", msg, data, LogLevel.DEBUG);
        }
        public void LogDebugB64(string msg, string data)
        {
            Log("", "", msg+" "+data, null, LogLevel.DEBUG);
        }

        public void LogWarning(string msg)
        {
            Log("", "", msg, null, LogLevel.WARNING);
        }
        public void LogWarning(string msg, Exception ex)
        {
            Log("", "", msg, ex, LogLevel.WARNING);
        }

        public void LogSysWarning(string msg)
        {
            Log("", "", msg, null, LogLevel.SYSWARNING);
        }
        public void LogSysWarning(string msg, Exception ex)
        {
            Log("", "", msg, ex, LogLevel.SYSWARNING);
        }


        /// <summary>
        /// Builds the text as msg, a space and the Base64 form of data. For example, msg "key" with
        /// bytes {1,2,3} becomes "key AQID". Null data logs msg alone, and an empty array leaves a
        /// trailing space. If encoding throws, the exception message in brackets replaces the
        /// payload. The result then passes through Log at the given level, so it is still filtered
        /// there.
        /// </summary>
        internal void LogB64(string sid, string function, string msg, byte[] data, LogLevel logLevel)
        {
            string m = msg;
            if (data != null)
            {
                string b = "[NULL]";
                try
                {
                    b = System.Convert.ToBase64String(data);
                }
                catch (Exception e)
                {
                    b= "[EXCEPTION "+e.Message+"]";
                }
                m +=" "+b;
            }
            Log(sid, function, m, null, logLevel);
        }
        /// <summary>
        /// This is the single gate for every overload. An entry is dropped when its own level is
        /// NONE, when this logger is still NONE, or when its level is numerically below the
        /// configured one, so the order of values in LogLevel decides which levels a setting
        /// admits. Anything LogInternal throws is caught and discarded, so a failing sink never
        /// reaches the code that tried to log.
        /// </summary>
        internal void Log(string sid, string function, string msg, Exception e, LogLevel plogLevel)
        {
            if (LogLevel.NONE == plogLevel)
                return;
            if (LogLevel.NONE == this.LogLevel)
                return;
            if (plogLevel < this.LogLevel)
                return;
            try
            {
                LogInternal(sid, function, msg, e, plogLevel);
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Finds the folder of this logging assembly from its CodeBase URI, unescaping it so
        /// escaped characters such as spaces become a usable path. It then lists the exe and dll
        /// files in that folder. The listing goes through LogMessage, so it appears only if MESSAGE
        /// passes the level filter.
        /// </summary>
        internal void LogAssemblies()
        {
            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            System.UriBuilder uri = new System.UriBuilder(codeBase);
            string path = System.Uri.UnescapeDataString(uri.Path);
            string currentdir = System.IO.Path.GetDirectoryName(path);
            LogMessage("ASSEMBLIES (" + currentdir + ")");
            LogAssemblyFiles(currentdir, "exe");
            LogAssemblyFiles(currentdir, "dll");
        }

        /// <summary>
        /// Directory.GetFiles throws for a missing or unreadable folder, and that exception is not
        /// caught here, unlike sink failures inside Log.
        /// </summary>
        private void LogAssemblyFiles(string dir, string assemblyType)
        {
            var files = System.IO.Directory.GetFiles(dir, "*."+assemblyType);
            foreach (var f in files)
            {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(f);
                LogMessage(System.IO.Path.GetFileName(f) + ", Version: " + fvi.FileVersion);
            }
        }

        /// <summary>
        /// Receives an entry that has already passed the level filter. Anything an implementation
        /// throws is swallowed by Log.
        /// </summary>
        public abstract void LogInternal(string sid, string function, string msg, Exception e, LogLevel logLevel);

    }

    // Logging in eventlog

    public class LoggingEvt : LoggingBase
    {
        /// <summary>
        /// The constructor is internal, so callers go through Instance(). No event log is open
        /// until Init succeeds, and LogInternal silently drops entries until then.
        /// </summary>
        internal LoggingEvt()
        {
            m_EvtLog = null;
            m_ProgramName = "";
        }

        /// <summary>
        /// Creates the single LoggingEvt lazily under padlock, so concurrent first calls still
        /// produce only one instance.
        /// </summary>
        public static LoggingEvt Instance()
        {
            lock (padlock)
            {
                if (m_Instance == null)
                {
                    BareLogging.LogDebugOnly("LoggingEvt", "Creating LoggingEvt instance.");
                    m_Instance = new LoggingEvt();
                }
                return (m_Instance);
            }
        }

        /// <summary>
        /// Disposes the event log handle and clears it, after which LogInternal drops entries.
        /// InitInternal calls this before opening a new handle, so a second Init replaces the
        /// earlier handle instead of keeping both.
        /// </summary>
        public void CleanUp()
        {
            m_EvtLog?.Dispose();
            m_EvtLog = null;
        }

        /// <summary>
        /// The name is parsed with NameToLogLevel, so an unrecognised name sets the level to NONE.
        /// The event log is still opened and the assembly listing is still written in that case.
        /// </summary>
        public bool Init(string level, string ProgramName, bool logAssemblies = true)
        {
            LogLevel ll = NameToLogLevel(level);
            return (InitInternal(ll, ProgramName, false, logAssemblies));
        }

        public bool Init(LogLevel level, string ProgramName, bool logAssemblies = true)
        {
            return (InitInternal(level, ProgramName, false, logAssemblies));
        }

        /// <summary>
        /// Sets the level and program name first, then makes sure an event source named after the
        /// program exists, opens the log and sets its overflow policy. Both public Init overloads
        /// pass false for CreateDedicatedEventlogSource, so a newly registered source goes under
        /// the Application log. The method returns false only when opening the log or setting its
        /// policy fails. Failures to look up or create the source are only reported through
        /// BareLogging and do not stop initialisation.
        /// </summary>
        private bool InitInternal(LogLevel level, string ProgramName, bool CreateDedicatedEventlogSource, bool logAssemblies = true)
        {
            BareLogging.LogDebugOnly("LoggingEvt", "Initialising logging instance.");
            LogLevel = level;
            m_ProgramName = ProgramName;
            bool haseventsource = false;
            string  EventLogName = APPLICATION_EVENTLOG;
            if (CreateDedicatedEventlogSource)
            {
                EventLogName = ProgramName;
            }
            try
            {
                // SourceExists searches all logs on the machine and can throw when some of them
                // cannot be read. A failure leaves haseventsource false, so creating the source is
                // attempted next.
                haseventsource = System.Diagnostics.EventLog.SourceExists(m_ProgramName);
            }
            catch (System.Exception ex)
            {
                BareLogging.LogDebugOnly("LoggingEvt", "SecurityException cannot EventLog.SourceExists", ex);
            }

            if (!haseventsource)
            {
                try
                {
                    BareLogging.LogDebugOnly("LoggingEvt", "create event source for: "+m_ProgramName);
                    System.Diagnostics.EventSourceCreationData escd = new System.Diagnostics.EventSourceCreationData(m_ProgramName, EventLogName);
                    System.Diagnostics.EventLog.CreateEventSource(escd);
                }
                catch (System.Exception ex)
                {
                    BareLogging.LogDebugOnly("LoggingEvt", "cannot create event log source: ", ex);
                }
            }
            else
            {
                BareLogging.LogDebugOnly("LoggingEvt", "EventLog SourceExists: "+m_ProgramName);
                // An existing source may be registered under a log other than Application, so the
                // log name is read back from that registration on the local machine (".").
                EventLogName = System.Diagnostics.EventLog.LogNameFromSourceName(m_ProgramName, ".");
            }

            CleanUp();
            try
            {
                // If the source could not be created, this constructor may still succeed. Writing
                // entries can then fail later, and LogInternal only reports such failures through
                // BareLogging.
                m_EvtLog = new System.Diagnostics.EventLog(EventLogName, ".", m_ProgramName);
            }
            catch (System.Exception ex)
            {
                BareLogging.LogDebugOnly("LoggingEvt", "cannot create eventlog", ex);
                return (false);
            }

            try
            {
                // OverwriteAsNeeded lets new entries replace the oldest ones once the log is full.
                // If this call fails, the method returns false but m_EvtLog stays assigned, so
                // later entries are still attempted.
                m_EvtLog.ModifyOverflowPolicy(System.Diagnostics.OverflowAction.OverwriteAsNeeded, -1);
            }
            catch (System.Exception ex)
            {
                BareLogging.LogDebugOnly("LoggingEvt", "cannot set eventlog overflow policy to OverrideAsNeeded", ex);
                return (false);
            }

            // The listing is written straight to the event log as Information entries and bypasses
            // the level filter, so it appears even at NONE. LoggingBase.LogAssemblies, by
            // contrast, depends on MESSAGE passing the filter.
            if (logAssemblies)
            {
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                System.UriBuilder uri = new System.UriBuilder(codeBase);
                string path = System.Uri.UnescapeDataString(uri.Path);
                string currentdir = System.IO.Path.GetDirectoryName(path);
                m_EvtLog.WriteEntry("ASSEMBLIES (" + currentdir + ")", System.Diagnostics.EventLogEntryType.Information);
                LogAssemblyFiles(currentdir, "exe");
                LogAssemblyFiles(currentdir, "dll");
            }
            return (true);
        }

        private void LogAssemblyFiles(string dir, string assemblyType)
        {
            var files = System.IO.Directory.GetFiles(dir, "*." + assemblyType);
            foreach (var f in files)
            {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(f);
                m_EvtLog.WriteEntry(System.IO.Path.GetFileName(f) + ", Version: " + fvi.FileVersion, System.Diagnostics.EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Builds a multi-line entry: a line with the level name, optional sid and function lines,
        /// the message, and then the exception message. The stack trace and one level of inner
        /// exception are added only when the configured level is exactly DEBUG or DEVELOP. For
        /// example, LogWarning("s1", "Open", "failed") writes "WARNING\nsid: s1\nfunction:
        /// Open\nfailed" as a Warning entry.
        /// </summary>
        public override void LogInternal(string sid, string function, string msg, Exception e, LogLevel logLevel)
        {
            if (null == m_EvtLog)
                return;

            StringBuilder message = new StringBuilder();
            // ERROR and SYSERROR map to Error entries, WARNING and SYSWARNING map to Warning, and
            // all other levels stay Information. A level not listed in the switch gets no name
            // line at all.
            System.Diagnostics.EventLogEntryType llevl = System.Diagnostics.EventLogEntryType.Information;


            switch (logLevel)
            {
                case LogLevel.DEBUG: message.Append("DEBUG\n"); llevl = System.Diagnostics.EventLogEntryType.Information; break;
                case LogLevel.DEVELOP: message.Append("DEVELOP\n"); llevl = System.Diagnostics.EventLogEntryType.Information; break;
                case LogLevel.ERROR: message.Append("ERROR\n"); llevl = System.Diagnostics.EventLogEntryType.Error; break;
                case LogLevel.MESSAGE: message.Append("MESSAGE\n"); llevl = System.Diagnostics.EventLogEntryType.Information; break;
                case LogLevel.WARNING: message.Append("WARNING\n"); llevl = System.Diagnostics.EventLogEntryType.Warning; break;
                case LogLevel.SYSERROR: message.Append("SYSERROR\n"); llevl = System.Diagnostics.EventLogEntryType.Error; break;
                case LogLevel.SYSWARNING: message.Append("SYSWARNING\n"); llevl = System.Diagnostics.EventLogEntryType.Warning; break;
            }
            if (!string.IsNullOrEmpty(sid))
            {
                message.Append("sid: ");
                message.Append(sid);
                message.Append("\n");
            }
            if (!string.IsNullOrEmpty(function))
            {
                message.Append("function: ");
                message.Append(function);
                message.Append("\n");
            }
            message.Append(msg);
            if (e != null)
            {
                message.Append("\n");
                message.Append(e.Message);
                if (IsDebug || IsDevelop)
                {
                    message.Append("\nStacktrace: ");
                    message.Append(e.StackTrace);
                    if (e.InnerException != null)
                    {
                        message.Append("\nInnerException: ");
                        message.Append(e.InnerException.Message);
                        message.Append("\nIE-Stacktrace: ");
                        message.Append(e.InnerException.StackTrace);
                    }
                }
            }
            // A rejected write, such as one longer than the event log accepts for a single entry,
            // is reported only through BareLogging, and the entry is lost.
            try
            {
                m_EvtLog.WriteEntry(message.ToString(), llevl);
            }
            catch (System.Exception ex)
            {
                BareLogging.LogDebugOnly("LoggingEvt", "WriteEventLog", ex);
            }
        }

        /// <summary>
        /// This field is static, so every Init overwrites it for all LoggingEvt objects, not only
        /// the instance being initialised.
        /// </summary>
        private static string m_ProgramName;
        private System.Diagnostics.EventLog m_EvtLog;
        private const string APPLICATION_EVENTLOG = "Application";
        private static LoggingEvt m_Instance = null;
        private static readonly object padlock = new object();
    }
}
