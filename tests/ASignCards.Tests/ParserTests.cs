/*
 * Builds inputs by hand and feeds them to the parsers. Tlv writes tag, length and content with
 * DER-style short or 0x81/0x82 long lengths. IdentityLink nests these into the structure that
 * Personenbindung reads. Infobox frames entries after "AIK" and version 1. The tests check
 * Personenbindung, InfoboxParser, PersoDataParser and ApduCmd on both good and malformed data.
 */
using System.Text;
using ASignClientAvalonia.Classes;

namespace ASignCards.Tests;

public class ParserTests
{
    private static byte[] Tlv(byte tag, byte[] content)
    {
        // Lengths below 0x80 take one byte; for example, 200 gives 81 C8 and 300 gives 82 01 2C.
        var len = content.Length < 0x80 ? new[] { (byte)content.Length }
            : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length }
            : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
        return new[] { tag }.Concat(len).Concat(content).ToArray();
    }

    /// <summary>
    /// Tag 0x0C is a UTF8String.
    /// </summary>
    private static byte[] Utf8(string s) => Tlv(0x0C, Encoding.UTF8.GetBytes(s));

    private static byte[] IdentityLink(byte[]? optional = null)
    {
        var person = Tlv(0xA0, Tlv(0x30, Utf8("base-id").Concat(Utf8("Jürgen")).Concat(Utf8("Österreicher")).Concat(Utf8("1975-05-05")).ToArray()));
        var keys = Tlv(0x30, Tlv(0xA0, Tlv(0x02, new byte[] { 1 })).Concat(Tlv(0xA0, Tlv(0x02, new byte[] { 1, 2 }))).ToArray());
        // A BIT STRING starts with its unused-bits byte 0, and GetSignatureValue gives AA BB
        // without it.
        var signature = Tlv(0x03, new byte[] { 0, 0xAA, 0xBB });
        // The fields come in this order: version 1, issuer template, assertion id and issue
        // instant, then person, keys, signature and an optional trailing part.
        var body = Tlv(0x02, new byte[] { 1 }).Concat(Utf8("template")).Concat(Utf8("assertion-1")).Concat(Utf8("2024-01-01T00:00:00Z"))
            .Concat(person).Concat(keys).Concat(signature).Concat(optional ?? Array.Empty<byte>()).ToArray();
        return Tlv(0x30, body);
    }

    /// <summary>
    /// Each entry is its tag, a 0 byte, a big-endian two-byte length and the data. For example, (3,
    /// {9,8,7}) gives 03 00 00 03 09 08 07.
    /// </summary>
    private static byte[] Infobox(params (byte tag, byte[] data)[] entries) =>
        Encoding.ASCII.GetBytes("AIK").Append((byte)1)
            .Concat(entries.SelectMany(e => new byte[] { e.tag, 0, (byte)(e.data.Length >> 8), (byte)e.data.Length }.Concat(e.data))).ToArray();

    [Fact]
    public void Personenbindung_ReadsHolderAndHeader()
    {
        var pb = new Personenbindung();
        // The optional [0] holds a bit string 00 01 02 03, and the reference digest comes back
        // without the leading 0 as 1, 2, 3.
        Assert.True(pb.Parse(IdentityLink(Tlv(0xA0, Tlv(0x03, new byte[] { 0, 1, 2, 3 })))));
        Assert.Equal(("Jürgen", "Österreicher", "1975-05-05", "base-id"), (pb.GetGivenName(), pb.GetFamilyName(), pb.GetDateOfBirth(), pb.GetBaseId()));
        Assert.Equal((1, "template", "assertion-1", "2024-01-01T00:00:00Z"), (pb.GetVersion(), pb.GetIssuerTemplate(), pb.GetAssertionID(), pb.GetIssueInstant()));
        Assert.Equal(new byte[] { 0xAA, 0xBB }, pb.GetSignatureValue());
        Assert.Equal(new byte[] { 1, 2, 3 }, pb.GetReferenceDigest());
    }

    [Theory]
    [InlineData(null)]
    [InlineData(new byte[] { 0x31, 0x00 })]
    public void Personenbindung_RejectsWhatIsNoSequence(byte[]? data)
    {
        // Both null and a SET (0x31) instead of a SEQUENCE give false.
        Assert.False(new Personenbindung().Parse(data!));
    }

    [Fact]
    public void Infobox_ReadsEntriesUpToTheEndTag()
    {
        var link = IdentityLink();
        var parser = new InfoboxParser();
        // Tag 0 ends the list, so entry 2 after it is never read and only tags 1 and 3 are found.
        Assert.True(parser.ParseInfoboxData(Infobox((1, link), (3, new byte[] { 9, 8, 7 }), (0, new byte[] { 1, 1, 1, 1 }), (2, new byte[] { 5 }))));
        Assert.Equal(new byte[] { 1, 3 }, parser.GetTagList());
        // Entries are looked up by the tag as a decimal string.
        Assert.True(parser.GetEntry("3", out _, out var data));
        Assert.Equal(new byte[] { 9, 8, 7 }, data);
        // RFU1 is tag 2, which came after the end tag.
        Assert.False(parser.HasEntry("RFU1"));
        Assert.True(parser.GetContentText("1", out var text));
        Assert.StartsWith("Given name: Jürgen\rSurname: Österreicher\rDate of birth: 1975-05-05\r", text);
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { (byte)'A', (byte)'I', (byte)'X', 1, 1, 0, 1, 0, 0 })] // not "AIK"
    [InlineData(new byte[] { (byte)'A', (byte)'I', (byte)'K', 2, 1, 0, 1, 0, 0 })] // version 2
    [InlineData(new byte[] { (byte)'A', (byte)'I', (byte)'K', 1, 1, 0, 9, 0, 0 })] // length past the end
    public void Infobox_RejectsBadData(byte[] data)
    {
        // The empty array fails, and so do a wrong magic and version 2. In the last case the
        // length bytes 09 00 give 2304 with one byte left.
        Assert.False(new InfoboxParser().ParseInfoboxData(data));
    }

    [Fact]
    public void Infobox_BinaryTextBreaksAfter16Bytes()
    {
        // Each byte becomes two uppercase hex digits and a space, with \r after every 16th; byte
        // 16 starts the second line as "10 ".
        Assert.True(new InfoboxParser().GetBinaryText(Enumerable.Range(0, 17).Select(i => (byte)i).ToArray(), out var text));
        Assert.Equal("00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F \r10 ", text);
    }

    [Theory]
    [InlineData("PERSONENBINDUNG", 1)]
    [InlineData("RFU1", 2)]
    [InlineData("RFU2", 3)]
    [InlineData("RFU3", 0)]
    public void Infobox_LabelsAndTags(string label, byte tag)
    {
        var parser = new InfoboxParser();
        // An unknown label such as RFU3 gives tag 0, and tag 0 gives "".
        Assert.Equal(tag, parser.LabelToTag(label));
        Assert.Equal(tag == 0 ? "" : label, parser.TagToLabel(tag));
    }

    [Theory]
    [InlineData(PersoDataFormat.ACOS, "0000" + "2F01" + "04" + "00B00000" + "11223344", "00A4000C022F01|00B000:11223344")]
    [InlineData(PersoDataFormat.ECARD, "0000" + "0000" + "03" + "00B000" + "1122334455667788", "00B000:1122334455667788")]
    public void PersoData_RecordsBecomeSelectAndSecuredCommands(PersoDataFormat format, string records, string apdus)
    {
        // "0001" in front announces one record. Each record is 0000, a file id, a command length,
        // the command, then the expected secure-messaging value. File id 2F01 adds a SELECT first;
        // 0000 adds none.
        var data = Convert.FromHexString("0001" + records);
        var parser = new PersoDataParser();
        Assert.True(parser.Parse(Convert.ToBase64String(data), format));
        // Commands with a secure-messaging check show as "apdu:expected"; the rest show only the
        // APDU.
        var list = parser.GenerateApduList().Select(a => a.isSmSig ? a.apdu + ":" + a.expectedSmSig : a.apdu);
        Assert.Equal(apdus, string.Join("|", list));
    }

    [Theory]
    [InlineData("00B0000010", 16)]
    [InlineData("00B0000000", 256)]
    [InlineData("00B00000000100", 256)]
    public void ApduCmd_CommandWithLeOnly_HasNoLcAndData(string hex, int le)
    {
        // Le 10 is 16, a short Le of 00 means 256, and the extended form 00 01 00 also gives 256.
        // ToString returns the same hex, so the encoding form is kept.
        var cmd = ApduCmd.fromHexString(hex);
        Assert.Null(cmd.lc);
        Assert.Null(cmd.data);
        Assert.Equal(le, cmd.leInt());
        Assert.Equal(hex, cmd.ToString());
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("not base64!", false)]
    [InlineData("AAIAAC8BBAA=", false)] // two records announced, the first cut short
    public void PersoData_EmptyBadOrShortInput(string b64, bool ok)
    {
        var parser = new PersoDataParser();
        Assert.Equal(ok, parser.Parse(b64, PersoDataFormat.ACOS));
        // Whether parsing fails or succeeds on empty input, no records are kept, not even the part
        // read before a cut-short record.
        Assert.Empty(parser.PersoRecords);
    }
}
