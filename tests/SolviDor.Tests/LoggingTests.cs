using SolviDor.Logging;
using SolviDor.Logging.Advanced;
using Xunit;

namespace SolviDor.Tests;

public class LoggingTests
{
    static string NewDir() => Directory.CreateTempSubdirectory("solvidor-log").FullName;

    /// <summary>
    /// The daily file is named program_yyyyMMdd.log in local time.
    /// </summary>
    static string TodaysLog(string dir, string program) =>
        File.ReadAllText(Path.Combine(dir, program + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));

    [Fact]
    public void FileLoggingWritesMessagesAtAndAboveTheLevel()
    {
        string dir = NewDir();
        // At MESSAGE, debug entries are dropped while messages and errors are kept.
        Assert.True(MetaLogging.Instance().InitFileLogging("MESSAGE", "TestProgram", dir, false));

        MetaLogging.Instance().LogMessage("program started");
        MetaLogging.Instance().LogDebug("debug detail");
        MetaLogging.Instance().LogError(null, "Reader", "no card", new InvalidOperationException("card removed"));
        MetaLogging.Instance().LogMessage("sid-1", "with session");

        string log = TodaysLog(dir, "TestProgram");
        Assert.Contains("MESSAGE", log);
        Assert.Contains("program started", log);
        Assert.DoesNotContain("debug detail", log);
        Assert.Contains("Reader: no card", log);
        Assert.Contains("card removed", log);
        Assert.Contains("sid: sid-1: with session", log);
        // Three lines: each entry, including the one with an exception, takes exactly one line.
        Assert.Equal(3, log.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
    }

    /// <summary>
    /// Matching ignores case and also accepts the aliases and longer names below. Unknown or empty
    /// names give NONE.
    /// </summary>
    [Theory]
    [InlineData("debug", LogLevel.DEBUG)]
    [InlineData("Develop", LogLevel.DEVELOP)]
    [InlineData("MSG", LogLevel.MESSAGE)]
    [InlineData("SYSERROR", LogLevel.ERROR)]
    [InlineData("SysWarning", LogLevel.WARNING)]
    [InlineData("DEBUGGING", LogLevel.DEBUG)]
    [InlineData("verbose", LogLevel.NONE)]
    [InlineData("", LogLevel.NONE)]
    public void LevelNamesMapToLevels(string name, LogLevel level)
    {
        Assert.Equal(level, LoggingBase.NameToLogLevel(name));
    }

    [Fact]
    public void NothingIsLoggedBeforeALevelIsSetAndNullSidOrFunctionDoNotFail()
    {
        string dir = NewDir();
        var file = new FileLogging();
        // Before Init there is no level, so even an error writes nothing and creates no file.
        file.LogInternal(null!, null!, "before init", null!, LogLevel.ERROR);
        Assert.Empty(Directory.GetFiles(dir));

        // Given as a name, "NONE" suppresses even errors.
        file.Init("NullProgram", dir, "NONE", false);
        file.LogError("level none");
        Assert.Empty(Directory.GetFiles(dir));

        file.Init("NullProgram", dir, LogLevel.DEBUG, false);
        file.LogDebug(null!, null!, "null sid and function");
        Assert.Contains("null sid and function", TodaysLog(dir, "NullProgram"));
    }

    [Fact]
    public void ExceptionTextCarriesStackOnlyAtDebug()
    {
        string dir = NewDir();
        var file = new FileLogging();
        Exception ex;
        try { throw new IOException("disk full", new Exception("inner cause")); } catch (Exception e) { ex = e; }

        // At ERROR the exception follows the text after " | " with no stack. At DEBUG the stack
        // and the inner exception are added on the same line.
        file.Init("ExProgram", dir, LogLevel.ERROR, false);
        file.LogError("write failed", ex);
        file.Init("ExProgram", dir, LogLevel.DEBUG, false);
        file.LogError("again", ex);

        var lines = TodaysLog(dir, "ExProgram").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Contains("write failed | disk full", lines[0]);
        Assert.DoesNotContain("Stacktrace", lines[0]);
        Assert.Contains("Stacktrace", lines[1]);
        Assert.Contains("InnerException: inner cause", lines[1]);
    }

    [Fact]
    public void LoggingFSFileSettings()
    {
        string dir = NewDir();
        var fs = LoggingFS.Instance();
        fs.Init("OneFile", dir, "DEBUG", false);
        // One file named OneFile.log. With a 100-byte limit, the 120-character entry makes the
        // next write move the file to OneFile.log.old and start afresh.
        fs.OnlyOneFile = true;
        fs.MaxFileSize = 100;
        Assert.Equal(dir, fs.LogPath);

        fs.LogMessage(new string('a', 120));
        fs.LogMessage("second");
        // LoggingFS is a single shared instance, so the setting is put back.
        fs.OnlyOneFile = false;

        Assert.Contains("second", File.ReadAllText(Path.Combine(dir, "OneFile.log")));
        Assert.DoesNotContain("second", File.ReadAllText(Path.Combine(dir, "OneFile.log.old")));
        // Init returns false when the log folder cannot be used.
        Assert.False(fs.Init("Bad", "/proc/no-such-dir", "DEBUG", false));
    }
}
