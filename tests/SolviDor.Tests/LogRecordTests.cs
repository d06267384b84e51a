using System.IO.Compression;
using IxlaVan.Logging;
using Newtonsoft.Json.Linq;
using SolviDor.Logging;
using Xunit;

namespace SolviDor.Tests;

public class LogRecordTests
{
    /// <summary>
    /// The three 300-character trace fields make the record worth compressing and let
    /// TryToReduceSize drop them in known steps.
    /// </summary>
    static LogData NewRecord() => new()
    {
        logid = 1, ts = 1700000000, sid = "s1", msg = "card read", logLevel = (int)LogLevel.ERROR,
        exception = "e0", stacktrace = new string('s', 300), exception1 = new string('e', 300), stacktrace1 = new string('t', 300),
    };

    [Fact]
    public void LogDataSerializesAndCompresses()
    {
        LogData data = NewRecord();
        var json = JObject.Parse(data.ToString());
        // LogLevel.ERROR is written as 50.
        Assert.Equal(("s1", "card read", 50), ((string)json["sid"]!, (string)json["msg"]!, (int)json["logLevel"]!));
        // Unset fields are left out of the JSON.
        Assert.False(json.ContainsKey("function"));

        // With true, GetByte returns gzip data of the JSON text, and GetCompressLength must report
        // that same length.
        byte[] packed = data.GetByte(true);
        using var unzip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
        Assert.Equal(data.ToString(), new StreamReader(unzip).ReadToEnd());
        Assert.Equal(packed.Length, data.GetCompressLength());
        Assert.True(data.GetCompressLength() < data.GetByteLength());
    }

    [Fact]
    public void LogDataDropsTraceDataUntilItFits()
    {
        LogData data = NewRecord();
        int full = data.GetByteLength();
        // A limit above the current size drops nothing and returns true.
        Assert.True(data.TryToReduceSize(full + 1));
        Assert.NotNull(data.stacktrace1);

        // Fields go in a fixed order: stacktrace1 first, then exception1 and stacktrace, then
        // exception. Cutting 300 bytes needs only the first.
        Assert.True(data.TryToReduceSize(full - 300));
        Assert.Null(data.stacktrace1);
        Assert.NotNull(data.exception1);

        Assert.True(data.TryToReduceSize(data.GetByteLength() - 600));
        Assert.Equal((null, null, "e0"), (data.exception1, data.stacktrace, data.exception));

        // 10 bytes cannot be reached even with every trace field gone. The call returns false but
        // has still dropped exception, while msg is always kept.
        Assert.False(data.TryToReduceSize(10));
        Assert.Null(data.exception);
        Assert.Equal("card read", data.msg);
    }

    [Fact]
    public void StdIOLoggingWritesMessagesToOutAndErrorsToError()
    {
        // Console writers are process-wide, so they are restored in finally even when a call
        // throws.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var log = LoggingStdIO.Instance();
            Assert.True(log.Init("StdIOTest", LogLevel.MESSAGE, false));
            // Without second fractions the time ends right before ": MESSAGE", as the first regex
            // below expects.
            log.LogSecondFraction = false;
            log.LogMessage("sid-9", "Reader", "stdio message");
            log.LogDebug("stdio debug");
            // A null sid and function must not throw.
            log.LogWarning(null!, null!, "stdio null function");
            log.LogError("stdio failure", new InvalidOperationException("6983", new Exception("inner")));
            // Only errors logged after switching to DEBUG carry a stack trace; the check on the
            // text before SYSERROR relies on this order.
            log.Init("StdIOTest", LogLevel.DEBUG, false);
            log.LogSysError("stdio debug failure", new InvalidOperationException("6984"));
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }

        string o = output.ToString(), e = error.ToString();
        Assert.Matches(@"\d\d:\d\d:\d\d: MESSAGE: ThreadId \(\d+\): Reader: sid: sid-9: stdio message", o);
        Assert.DoesNotContain("stdio debug", o);
        Assert.Contains("WARNING: ThreadId", o);
        Assert.Contains("stdio null function", o);
        // Errors go to stderr, with the exception message on the line after the text.
        Assert.Matches(@"ERROR:   ThreadId \(\d+\):  stdio failure\n6983", e);
        Assert.DoesNotContain("Stacktrace", e.Substring(0, e.IndexOf("SYSERROR")));
        Assert.Contains("stdio debug failure\n6984\nStacktrace: ", e);
    }

    [Fact]
    public void CleanLogDirRemovesOldFilesOfTheGivenPattern()
    {
        string dir = Directory.CreateTempSubdirectory("solvidor-clean").FullName;
        // CleanDir judges age by creation time, so each file's creation time is set back. Ten days
        // is old against the 5-day limit, zero is new.
        string Make(string name, int daysOld)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "x");
            File.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }
        string oldLog = Make("old.log", 10), newLog = Make("new.log", 0), oldTxt = Make("old.txt", 10);

        // The first argument is a file whose folder gets cleaned. old.txt survives because it does
        // not match *.log.
        Assert.True(CleanLogDir.CleanDir(Path.Combine(dir, "Program.log"), "*.log", 5));
        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(newLog) && File.Exists(oldTxt));

        // Without a pattern every old file in the folder goes. The named file is new, so it stays.
        Assert.True(CleanLogDir.CleanDir(newLog, 5));
        Assert.Equal(new[] { newLog }, Directory.GetFiles(dir));
        Assert.False(CleanLogDir.CleanDir(Path.Combine(dir, "missing", "x.log"), 5));

        // a folder given without a trailing separator is the folder to clean, not its parent
        string sub = Directory.CreateDirectory(Path.Combine(dir, "logs")).FullName;
        string oldInSub = Make(Path.Combine("logs", "old.log"), 10), oldBeside = Make("old.txt", 10);
        Assert.True(CleanLogDir.CleanDir(sub, 5));
        Assert.False(File.Exists(oldInSub));
        Assert.True(File.Exists(oldBeside));
    }

    [Fact]
    public void ExceptionToLogWritesAFileBesideTheProgram()
    {
        // The output folder may already hold such files, so the new one is found as the difference
        // from this snapshot.
        var before = Directory.GetFiles(AppContext.BaseDirectory, "*_exeption.log");
        BareLogging.LogName = "LogRecordTests";
        try { throw new IOException("disk gone", new Exception("inner cause")); }
        catch (Exception ex) { ExceptionToLog.Write(ex); }
        finally { BareLogging.LogName = ""; }

        string file = Directory.GetFiles(AppContext.BaseDirectory, "*_exeption.log").Except(before).Single();
        string text = File.ReadAllText(file);
        File.Delete(file);
        // The name is eight digits, a dash, six digits and the fixed suffix. The suffix and the
        // "Stracktrace" label below are matched exactly as written.
        Assert.Matches(@"^\d{8}-\d{6}_exeption\.log$", Path.GetFileName(file));
        Assert.StartsWith("Name: LogRecordTests", text);
        Assert.Contains("Message: \ndisk gone", text);
        Assert.Contains("Stracktrace: \n   at SolviDor.Tests.LogRecordTests", text);
        Assert.Contains("inner cause", text);
    }
}
