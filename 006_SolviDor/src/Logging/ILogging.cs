/*
 * Declares the logging contract: read-only level flags and a family of methods per severity. Each
 * family comes with sid and function, with sid only, or with the message alone. Some overloads
 * also take an Exception, and the LogDebugB64 overloads take extra data as a byte array or a
 * string. LogLevel gives the severities numeric ranks.
 */
using System.Diagnostics.CodeAnalysis;

namespace SolviDor.Logging
{
	[SuppressMessage("Design", "CA1716:Identifiers should not match keywords", Justification = "Massages is part of the severety model")]
	[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "part of a virtual interface")]
	public interface ILogging
	{
		LogLevel LogLevel { get; }
		bool IsDevelop { get; }
		bool IsDebug { get; }
		bool IsMessage { get; }

		void LogError(string sid, string function, string msg);
		void LogError(string sid, string function, string msg, Exception e);
		void LogSysError(string sid, string function, string msg);
		void LogSysError(string sid, string function, string msg, Exception e);
		void LogDebug(string sid, string function, string msg);
		void LogDebugB64(string sid, string function, string msg, byte[] data);
		void LogDebugB64(string sid, string function, string msg, string data);
		void LogDevelop(string sid, string function, string msg);
		void LogWarning(string sid, string function, string msg);
		void LogWarning(string sid, string function, string msg, Exception e);
		void LogSysWarning(string sid, string function, string msg);
		void LogSysWarning(string sid, string function, string msg, Exception e);
		void LogError(string sid, string msg);
		void LogError(string sid, string msg, Exception e);
		void LogSysError(string sid, string msg);
		void LogSysError(string sid, string msg, Exception e);
		void LogMessage(string sid, string msg);
		void LogDebug(string sid, string msg);
		void LogDebugB64(string sid, string msg, byte[] data);
		void LogDebugB64(string sid, string msg, string data);
		void LogDevelop(string sid, string msg);
		void LogWarning(string sid, string msg);
		void LogWarning(string sid, string msg, Exception e);
		void LogSysWarning(string sid, string msg);
		void LogSysWarning(string sid, string msg, Exception e);
		void LogDevelop(string msg);
		void LogError(string msg);
		/// <summary>
		/// This overload overlaps LogError(string msg). A call with one argument binds to the
		/// overload without the optional parameter, because C# prefers a candidate that needs no
		/// default values filled in. The same holds for LogSysError, LogWarning and LogSysWarning.
		/// </summary>
		void LogError(string msg, Exception? ex = null);
		void LogSysError(string msg);
		void LogSysError(string msg, Exception? ex = null);
		void LogMessage(string msg);
		void LogDebug(string msg);
		void LogDebugB64(string msg, byte[] data);
		void LogDebugB64(string msg, string data);
		void LogWarning(string msg);
		void LogWarning(string msg, Exception? ex = null);
		void LogSysWarning(string msg);
		void LogSysWarning(string msg, Exception? ex = null);
	}

	/// <summary>
	/// Levels rise from DEVELOP 10 to SYSERROR 51. If they are compared as a threshold, level &gt;=
	/// WARNING (40) also admits SYSWARNING 41, ERROR 50 and SYSERROR 51, and NONE at 128 lies above
	/// every severity.
	/// </summary>
	public enum LogLevel
	{
		DEVELOP = 10,
		DEBUG = 20,
		MESSAGE = 30,
		WARNING = 40,
		SYSWARNING = 41,
		ERROR = 50,
		SYSERROR = 51,
		NONE = 128
	}
}
