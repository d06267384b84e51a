/*
 * Tests the library's small helpers one group at a time with xUnit facts and theories: IBAN and
 * BIC checks, the CSV reader, ISO 8601 durations, loose version parsing, hashes and CRC-32,
 * decimal character references, bit vectors, counters, queues, ring buffers and round-robin
 * pickers, result types, JSON and string helpers, TriBool, ValueStopwatch, BetterLock, byte-array
 * comparison and the machine-derived server id. Expected values are worked out by hand. For the
 * server id, the expected value is recomputed here from the machine identity by the same rules the
 * code follows.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CsvParser = SolviDor.CsvReader.CsvReader;
using SolviDor.DataEncoding;
using SolviDor.DataStructures;
using SolviDor.Extensions;
using SolviDor.Iban;
using SolviDor.ID;
using SolviDor.Utils;
using Xunit;

namespace SolviDor.Tests;

public class UtilityTests
{
    /// <summary>
    /// Valid cases include spaces and lower case, so the check has to accept both; the failing
    /// cases cover a wrong check digit, one digit too many for the country, a hyphen and a digit
    /// where the country letters belong.
    /// </summary>
    [Theory]
    [InlineData("AT611904300234573201", true)]
    [InlineData("AT61 1904 3002 3457 3201", true)]
    [InlineData("de89370400440532013000", true)]
    [InlineData("AT621904300234573201", false)] // check digits
    [InlineData("AT6119043002345732011", false)] // Austrian length
    [InlineData("AT61-1904", false)]
    [InlineData("1T61", false)]
    public void IbanCheck(string iban, bool valid) => Assert.Equal(valid, IBAN.Check(iban));

    /// <summary>
    /// Spaces are ignored; a 9-character code and the 8-character "DEUTDE1O" are rejected.
    /// </summary>
    [Theory]
    [InlineData("GIBAATWWXXX", true)]
    [InlineData("DEUT DE FF", true)]
    [InlineData("DEUTDEFF5", false)]
    [InlineData("DEUTDE1O", false)]
    public void BicCheck(string bic, bool valid) => Assert.Equal(valid, BIC.Check(bic));

    [Fact]
    public void CsvReaderSplitsQuotedFieldsAndLines()
    {
        var csv = new CsvParser();
        // Each line uses its own separator (';' in the header, ',' in the first row, tabs in the
        // last), so the default splitting set must hold all three. Quoted fields keep separators
        // inside them, and both "\r\n" and "\n" end a line without the trailing break adding an
        // empty row.
        Assert.True(csv.ParseString("name;\"Ort, Land\"\r\n\"Anna\",\"Wien; AT\"\r\nBert\t3\tx\n"));
        // The widest row sets Columns to 3, and shorter rows are padded with empty strings, as the
        // next two asserts show.
        Assert.Equal((3, 3), (csv.Data.Lines, csv.Data.Columns));
        Assert.Equal(new[] { "name", "Ort, Land", "" }, csv.Data[0]);
        Assert.Equal(new[] { "Anna", "Wien; AT", "" }, csv.Data[1]);
        Assert.Equal("x", csv.Data[2, 2]);
        // Indexing past the last row or column yields null rather than throwing.
        Assert.Null(csv.Data[3]);
        Assert.Null(csv.Data[0, 3]);

        string file = Path.GetTempFileName();
        File.WriteAllText(file, "a|\"b|c\"");
        // Replacing SplittingChars makes '|' the separator, so the quoted "b|c" stays one field.
        csv.SplittingChars = new[] { '|' };
        Assert.True(csv.ParseFile(file));
        Assert.Equal(new[] { "a", "b|c" }, csv.Data[0]);

        // Inside quotes, a doubled quote decodes to a single one.
        Assert.True(csv.ParseString("\"sagte \"\"ja\"\"\"|x"));
        Assert.Equal(new[] { "sagte \"ja\"", "x" }, csv.Data[0]);

        // a read-only file (root passes the mode bits, not the immutable flag)
        File.SetAttributes(file, FileAttributes.ReadOnly);
        // chattr +i makes the file immutable; ParseFile must still be able to read it.
        System.Diagnostics.Process.Start("chattr", ["+i", file]).WaitForExit();
        try
        {
            Assert.True(csv.ParseFile(file));
            Assert.Equal(new[] { "a", "b|c" }, csv.Data[0]);
        }
        finally
        {
            // The immutable flag has to come off before File.Delete, which would otherwise fail.
            System.Diagnostics.Process.Start("chattr", ["-i", file]).WaitForExit();
            File.Delete(file);
        }
    }

    [Fact]
    public void Iso8601DurationParsesWritesAndCalculates()
    {
        var d = new Iso8601Duration();
        Assert.True(d.FromIso8601("P1Y2M3DT4H5M6S"));
        Assert.Equal((1, 2, 3, 4, 5, 6), (d.year, d.month, d.day, d.hour, d.minute, d.second));
        Assert.Equal("P1Y2M3DT4H5M6S", d.ToIso8601Duration());
        Assert.Equal("1 Jahr, 2 Monate, 3 Tage, 4 Stunden, 5 Minuten, 6 Sekunden", d.ToLongString());
        // Adding the six components to 2020-01-01 lands on 2021-03-04 04:05:06, and subtracting
        // them from that date returns to the start.
        Assert.Equal(new DateTime(2021, 3, 4, 4, 5, 6), d.AddToDateTime(new DateTime(2020, 1, 1)));
        Assert.Equal(new DateTime(2020, 1, 1), d.SubtractFromDateTime(new DateTime(2021, 3, 4, 4, 5, 6)));
        Assert.Equal(new TimeSpan(428, 4, 5, 6), d.ToTimeSpan());

        var minute = new Iso8601Duration();
        Assert.True(minute.FromIso8601("PT1M"));
        // After T, M means minutes, so PT1M leaves month at 0.
        Assert.Equal((0, 1), (minute.month, minute.minute));
        Assert.True(minute < d && d >= minute && minute != d);
        // Comparison treats 12 months as equal to one year.
        Assert.True(new Iso8601Duration(0, 12, 0) == new Iso8601Duration(1, 0, 0));
        Assert.Equal("P1Y2M3DT4H5M7S", (d + new Iso8601Duration(0, 0, 0, 0, 0, 1)).ToIso8601Duration());
        // Subtracting everything but the year leaves zero components, which the writer omits,
        // giving P1Y.
        Assert.Equal("P1Y", (d - new Iso8601Duration(0, 2, 3, 4, 5, 6)).ToIso8601Duration());
        // Results that would leave DateTime's range clamp to MaxValue or MinValue instead of
        // throwing.
        Assert.Equal(DateTime.MaxValue, d.AddToDateTime(DateTime.MaxValue));
        Assert.Equal(DateTime.MinValue, d.SubtractFromDateTime(DateTime.MinValue));

        // A missing leading P and a bare P are both rejected, and the failed parse leaves d empty
        // although it held values before.
        Assert.False(d.FromIso8601("X1D"));
        Assert.False(d.FromIso8601("P"));
        Assert.True(d.IsEmpty());

        // One day minus two days gives minus one day, which sorts below Empty and below one minute
        // but above minus two days.
        var negative = new Iso8601Duration(0, 0, 1) - new Iso8601Duration(0, 0, 2);
        Assert.True(negative < Iso8601Duration.Empty && negative < minute && new Iso8601Duration(0, 0, -2) < negative);
    }

    [Theory]
    [InlineData("1.2.3.4", "1.2.3.4")]
    [InlineData("1.2.3-beta", "1.2.3.0")]
    [InlineData("7", "7.0")]
    [InlineData("", "0.0")]
    public void VersionHelperParsesLooseVersions(string text, string version) =>
        Assert.Equal(Version.Parse(version), VersionHelper.ParseVersionString(text));

    [Fact]
    public void HashesAndChecksums()
    {
        Assert.Equal(107, StringHash.Compute("ab")); // 1 + 2*53
        // A null string gives -1 from the signed hash and ulong.MaxValue from the unsigned one.
        Assert.Equal(-1, StringHash.Compute(null!));
        Assert.Equal(ulong.MaxValue, StringHash.ComputeUnsigned(null!));
        // CBF43926 is the standard CRC-32 check value for "123456789"; the byte form gives the
        // same value, most significant byte first.
        Assert.Equal("CBF43926", Crypto.CRC32.ComputeToString("123456789"));
        Assert.Equal(new byte[] { 0xCB, 0xF4, 0x39, 0x26 }, "123456789".CRC32());
        Assert.Equal(107, "ab".Hash());
        Assert.Null(Crypto.CRC32.ComputeToString((string)null!));
    }

    [Fact]
    public void DecimalEncodingEncodesAndDecodesCharacterReferences()
    {
        // Encode turns '<', '"' and non-ASCII characters into &#n; using the full code point, so
        // the emoji becomes the single reference 128512 rather than two surrogate halves.
        Assert.Equal("a&#60;&#252;&#128512;&#34;", DecimalEncoding.Encode("a<ü😀\""));
        // EncodeMissingSpecialCharacter leaves '<' alone and encodes only the non-ASCII
        // characters.
        Assert.Equal("a<&#252;&#128512;", DecimalEncoding.EncodeMissingSpecialCharacter("a<ü😀"));
        Assert.Equal("a<ü😀\"", DecimalEncoding.Decode("a&#60;&#252;&#128512;&#34;"));
        // Hex references such as &#x41; decode too; a reference with non-digits or without a
        // closing ';' stays as written.
        Assert.Equal("AB&#zz;&#12", DecimalEncoding.Decode("&#x41;&#66;&#zz;&#12"));
        // Values outside the Unicode range stay literal: above 1114111, negative, or too large in
        // hex. The valid &#65; still decodes.
        Assert.Equal("&#1114112;&#-65;&#xFFFFFFFF;A", DecimalEncoding.Decode("&#1114112;&#-65;&#xFFFFFFFF;&#65;"));
        // Whitespace-only input decodes to "", and null encodes to "".
        Assert.Equal("", DecimalEncoding.Decode(" "));
        Assert.Equal("", DecimalEncoding.Encode(null!));
    }

    [Fact]
    public void BitVectorSetsAndClearsBits()
    {
        var bits = new BitVector();
        bits.Set(63);
        bits[0] = true;
        // Bits 63 and 0 give 2^63 + 1 = 9223372036854775809.
        Assert.Equal(9223372036854775809UL, bits.Data);
        Assert.True(bits.IsSet(63) && bits[0] && !bits[1]);
        bits.Clear(63);
        bits[0] = false;
        Assert.Equal(0UL, bits.Data);
        // The constructor takes the raw word: 6 is binary 110, so bits 1 and 2 are set.
        bits = new BitVector(6);
        Assert.True(bits[1] && bits[2]);
        bits.Reset();
        Assert.Equal(0UL, bits.Data);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConcurrentCounterWrapsAndHandsOutEachValueOnce(bool strict)
    {
        // With a bound of 3 the counter hands out 0, 1 and 2, then wraps back to 0 on the fourth
        // call, in both strict and non-strict mode.
        var counter = ConcurrentCounter.Init(3, strict);
        Assert.Equal(new[] { 0, 1, 2, 0 }, new[] { counter.GetNext(), counter.GetNext(), counter.GetNext(), counter.GetNext() });
        counter.Reset();
        Assert.Equal(0, counter.GetNext());

        var shared = ConcurrentCounter.Init(1000, strict);
        var seen = new int[1000];
        // 1000 parallel calls on a counter bounded at 1000 must each get a distinct value, so
        // every slot of seen ends at exactly 1.
        Parallel.For(0, 1000, _ => Interlocked.Increment(ref seen[shared.GetNext()]));
        Assert.All(seen, n => Assert.Equal(1, n));

        // A bound of 0 yields -1, while Init without arguments starts at 0.
        Assert.Equal(-1, ConcurrentCounter.Init(0).GetNext());
        var unbounded = ConcurrentCounter.Init();
        Assert.Equal(0, unbounded.GetNext());
    }

    [Fact]
    public void QueuesAndRingBuffersKeepTheirSize()
    {
        var queue = new ConcurrentFixedSizedQueue<int>(2);
        // With a capacity of 2, the third Enqueue drops the oldest item.
        queue.Enqueue(1); queue.Enqueue(2); queue.Enqueue(3);
        Assert.Equal(new[] { 2, 3 }, queue.ToArray());
        // Lowering MaxQueueLength trims the queue at once and keeps the newest item.
        queue.MaxQueueLength = 1;
        Assert.Equal(new[] { 3 }, queue.ToArray());

        var ring = new ConcurrentRingBuffer<string>(2);
        // With two slots, "c" overwrites "a", and GetList returns the newest first.
        ring.Set("a"); ring.Set("b"); ring.Set("c");
        Assert.Equal(new[] { "c", "b" }, ring.GetList());
        var fromList = new ConcurrentRingBuffer<string>(new List<string> { "x", "y" }, false);
        // Get cycles through the list and wraps after the last element; Length is the list size.
        Assert.Equal(new[] { "x", "y", "x" }, new[] { fromList.Get(), fromList.Get(), fromList.Get() });
        Assert.Equal(2, fromList.Length);
    }

    [Fact]
    public void RoundRobinCyclesShardsAndAvoidsTheLastValue()
    {
        var rr = new RoundRobinTemplate<string>(new List<string> { "s1", "s2", "s3" });
        // Plain GetNext cycles in list order and wraps.
        Assert.Equal(new[] { "s1", "s2", "s3", "s1" }, new[] { rr.GetNext(), rr.GetNext(), rr.GetNext(), rr.GetNext() });
        // A string key picks the shard at its unsigned StringHash modulo the list length.
        Assert.Equal(rr.GetList()[(int)(StringHash.ComputeUnsigned("user-42") % 3)], rr.GetShard("user-42"));
        // 4 % 3 = 1 selects "s2".
        Assert.Equal("s2", rr.GetShard(4));
        // -7 wrapped to 2^32 − 7 or to 2^64 − 7 leaves remainder 0 modulo 3 either way, which
        // selects "s1".
        Assert.Equal("s1", rr.GetShard(-7)); // taken unsigned, as the string overload takes its hash
        // GetNext with a value returns the item after it; with null it falls back to the first
        // item.
        Assert.Equal("s3", rr.GetNext("s2"));
        Assert.Equal("s1", rr.GetNext(null!));
        // With a single item there is no other value to return, so GetOther gives null.
        Assert.Null(new RoundRobinTemplate<string>(new[] { "only" }).GetOther("only"));
    }

    /// <summary>
    /// Test item whose weight and validity are fixed by its constructor.
    /// </summary>
    sealed class Node(int weight, bool valid = true) : RoundRobinItem
    {
        public override int Weight => weight;
        public override bool IsValid() => valid;
    }

    [Fact]
    public void WeightedRoundRobinFollowsWeightsAndSkipsInvalidItems()
    {
        Node a = new(2), b = new(1), down = new(5, false);
        var rr = new RoundRobinTemplate2(new List<RoundRobinItem> { a, b });
        // Length counts weighted slots: 2 + 1 = 3.
        Assert.Equal(3, rr.Length);
        // The slots run a, b, a, so the fourth call wraps back to a.
        Assert.Equal(new RoundRobinItem[] { a, b, a, a }, new[] { rr.GetNext(), rr.GetNext(), rr.GetNext(), rr.GetNext() });
        // Passing an item returns a different one.
        Assert.Same(b, rr.GetNext(a));

        var withDown = new RoundRobinTemplate2(new List<RoundRobinItem> { down, b });
        // The invalid item is skipped despite its weight of 5, so every call returns b. b comes
        // back even when it is the value to avoid, since nothing else is valid.
        Assert.All(Enumerable.Range(0, 6), _ => Assert.Same(b, withDown.GetNext()));
        Assert.Same(b, withDown.GetNext(b));
        // With no valid item, GetNext returns null.
        Assert.Null(new RoundRobinTemplate2(new List<RoundRobinItem> { down }).GetNext());
    }

    [Fact]
    public void ResultsCarryValueErrorAndStatus()
    {
        Result<int> ok = Result<int>.Ok(5);
        // Result converts implicitly to bool: true for Ok.
        Assert.True(ok && ok.Value == 5 && !ok.Failure);
        Result<int> fail = Result<int>.Fail("kaputt");
        Assert.False(fail);
        Assert.Equal("kaputt", fail.Error);
        HttpResult<string> notFound = HttpResult<string>.NotFound();
        // NotFound sets the status, the error text "Not found" and a false truth value; Created
        // carries its own status code.
        Assert.Equal((HttpStatusCode.NotFound, "Not found", false), (notFound.StatusCode, notFound.Error, (bool)notFound));
        Assert.Equal(HttpStatusCode.Created, HttpResult<int>.Created(1).StatusCode);
    }

    [Fact]
    public void JsonHelperOptionsReadCommentedJson()
    {
        // CleanForJsonParser removes the line breaks, but the JSON still holds a comment and
        // trailing commas. Utf8JsonReader rejects both by default, so the parse succeeds only if
        // readerOptions permits them.
        string json = JsonHelper.CleanForJsonParser("{\r\n \"a\": 1, /* c */\n \"b\": [2,],\n}");
        Assert.DoesNotContain("\n", json);
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json), JsonHelper.readerOptions);
        using var doc = JsonDocument.ParseValue(ref reader);
        Assert.Equal(2, doc.RootElement.GetProperty("b")[0].GetInt32());
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces and recognizes the German ja and nein;
    /// unrecognized or empty text returns the fallback.
    /// </summary>
    [Theory]
    [InlineData("TRUE", false, true)]
    [InlineData(" ja ", false, true)]
    [InlineData("Nein", true, false)]
    [InlineData("vielleicht", true, true)]
    [InlineData("", true, true)]
    public void StringToBool(string text, bool fallback, bool expected) => Assert.Equal(expected, text.ToBool(fallback));

    [Fact]
    public void StringAndCharHelpers()
    {
        // Truncate cuts to the given length, leaves shorter strings alone and passes null through.
        Assert.Equal("abc", "abcdef".Truncate(3));
        Assert.Equal("ab", "ab".Truncate(3));
        Assert.Null(((string)null!).Truncate(3));
        // The string overload of IsDigit needs every character to be a digit; 'ä' does not count
        // as an ASCII letter.
        Assert.True(CharHelper.IsDigit("0123"));
        Assert.False(CharHelper.IsDigit("12a"));
        Assert.Equal(7, CharHelper.CharToInt('7'));
        Assert.True(CharHelper.IsAsciiCharOrNumber('z') && CharHelper.IsAsciiCharOrNumber('5') && !CharHelper.IsAsciiChar('ä'));
    }

    [Fact]
    public void TriBoolKeepsUnknownApart()
    {
        // Unknown equals only Unknown and is unequal to both True and False.
        TriBool yes = true, unknown = TriBool.Unknown;
        Assert.True(yes == TriBool.True && yes != TriBool.False);
        Assert.False(unknown == TriBool.True || unknown != TriBool.Unknown);
        Assert.True(unknown != TriBool.True && TriBool.False != unknown);
        Assert.True(unknown.Equals(TriBool.Unknown));
        Assert.Equal("Unknown", unknown.ToString());
        Assert.False((bool)TriBool.False);
        // Casting Unknown to bool throws, but used as a condition it counts as not true.
        Assert.Throws<InvalidCastException>(() => (bool)unknown);
        Assert.Equal("yes", yes ? "yes" : "no");
        Assert.Equal("not true", unknown ? "true" : "not true");
    }

    [Fact]
    public void ValueStopwatchMeasuresAndRefusesDefault()
    {
        var sw = ValueStopwatch.StartNew();
        Thread.Sleep(20);
        // The 15 ms bound leaves room below the 20 ms sleep for timer granularity.
        Assert.True(sw.IsActive && sw.GetElapsedTime() >= TimeSpan.FromMilliseconds(15));
        // A default ValueStopwatch was never started, so asking it for elapsed time throws.
        Assert.Throws<InvalidOperationException>(() => default(ValueStopwatch).GetElapsedTime());
    }

    [Fact]
    public void BetterLockTimesOutWhileAnotherThreadHoldsTheLock()
    {
        var gate = new object();
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The holder thread takes the lock, signals held and keeps the lock until release is set,
        // so the attempt below runs while the lock is certainly taken.
        var holder = new Thread(() => { using (new BetterLock(gate)) { held.Set(); release.Wait(); } });
        holder.Start();
        held.Wait();
        // This attempt must give up within its short timeout while the other thread holds the
        // lock.
        using (var tryLock = new BetterLock(gate, 0, 50))
            Assert.False(tryLock.LockAquired);
        release.Set();
        holder.Join();
        // Once the holder has been joined, the lock is free and can be taken.
        using (var again = new BetterLock(gate, TimeSpan.FromSeconds(1)))
        {
            Assert.True(again.LockAquired);
            // Re-entering on the same thread succeeds. Monitor.IsEntered afterwards shows that
            // disposing both locks released every entry.
            using var nested = new BetterLock(gate, 10);
            Assert.True(nested.LockAquired);
        }
        Assert.False(Monitor.IsEntered(gate));
    }

    [Theory]
    [InlineData(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3 }, true)]
    [InlineData(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 4 }, false)]
    [InlineData(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }, false)]
    [InlineData(null, new byte[] { 1 }, false)]
    [InlineData(null, null, true)]
    public void ArrayAndLinearCompare(byte[]? a, byte[]? b, bool equal)
    {
        // Two nulls compare equal; null against an array does not.
        Assert.Equal(equal, ArrayCompare.Compare(a, b));
        // LinearCompare is marked obsolete as an error, so it can only be reached by reflection
        var linear = typeof(ArrayCompare).Assembly.GetType("SolviDor.Utils.LinearCompare")!
            .GetMethod("Compare", new[] { typeof(byte[]), typeof(byte[]) })!;
        // LinearCompare differs on nulls: the result is true only when the arrays are equal and a
        // is not null, so two nulls give false.
        Assert.Equal(equal && a != null, linear.Invoke(null, new object?[] { a, b }));
    }

    [Fact]
    public void ArrayCompareComparesRanges()
    {
        byte[] a = { 9, 1, 2, 3 }, b = { 1, 2, 3, 8 };
        // a read from index 1 gives 1, 2, 3, which matches b from index 0 for 3 bytes.
        Assert.True(ArrayCompare.Compare(a, 1, b, 0, 3));
        // A length of 4 would read a up to index 4, one past its end, so the call returns false
        // instead of throwing.
        Assert.False(ArrayCompare.Compare(a, 1, b, 0, 4));
        // An offset past the end of a fails even with length 0.
        Assert.False(ArrayCompare.Compare(a, 5, b, 0, 0));
    }

    [Fact]
    public void ServerIdIsAStableHashOfTheMachineIdentity()
    {
        // the code reads the DMI product UUID on Linux; where there is none, the lowest MAC address of an interface that is up
        const string dmi = "/sys/class/dmi/id/product_uuid";
        string? uuid = null;
        // The DMI file may be readable only by root; a refused read falls back to the next source.
        try { uuid = File.Exists(dmi) ? File.ReadAllText(dmi).Trim() : null; } catch (UnauthorizedAccessException) { }
        // The UUID counts only if it parses as a GUID. MAC addresses are sorted so the choice does
        // not depend on interface order. OS description plus machine name is the last resort.
        string identity = uuid != null && Guid.TryParse(uuid, out _) ? uuid
            : NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString()).Where(s => s.Length > 0).OrderBy(s => s).FirstOrDefault()
              ?? System.Runtime.InteropServices.RuntimeInformation.OSDescription + Environment.MachineName;

        // The id is the first 8 bytes of SHA-256 over the UTF-8 identity, read as Int64; a salt is
        // appended as ":" plus its number before hashing.
        Assert.Equal(BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(identity))), ServerId.GetLong());
        Assert.Equal(BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(identity + ":7"))), ServerId.GetLong(7));
        // GetInt32 keeps the low 32 bits of the long.
        Assert.Equal((int)ServerId.GetLong(7), ServerId.GetInt32(7));
        Assert.Equal((int)ServerId.GetLong(), ServerId.GetInt32());
        // Different salts give different ids, and the same salt gives the same id on every call.
        Assert.NotEqual(ServerId.GetInt32(7), ServerId.GetInt32(8));
        Assert.Equal(ServerId.GetLong(7), ServerId.GetLong(7));
    }
}
