/*
 * Parses and queries an infobox file held in memory: a header of the bytes 'A','I','K' and a
 * version byte, followed by entries of tag byte, modifier byte, two-byte big-endian length and
 * data. ParseInfoboxData checks the header and walks the entries recursively into an ordered list,
 * and the query methods look entries up by tag, by label or by decimal tag text. Entries can be
 * returned raw, as a hex dump or as identity text decoded by the Personenbindung class. The list
 * persists across parses until Clear is called, and GetCompleteFile writes the same layout back
 * out.
 */
using System.Text;
using ASignClientAvalonia.Localization.Assets;
using DynamicData;

namespace ASignClientAvalonia.Classes;

/// <summary>
/// One parsed entry; tag and modifier default to zero and data to an empty list.
/// </summary>
public class InfoboxEntry
{
    public byte Tag;
    public byte Modifier;
    public List<byte> data;

    public InfoboxEntry()
    {
        Tag = 0;
        Modifier = 0;
        data = new List<byte>();
    }
}

public class InfoboxParser
{
    /// <summary>
    /// Tag values for the three known labels, used by LabelToTag and TagToLabel.
    /// </summary>
    private const byte PERSONENBINDUNG_INDEX = 1;
    private const byte RFU1_INDEX = 2;
    private const byte RFU2_INDEX = 3;

    /// <summary>
    /// Entries in file order; lookups return the first entry with a matching tag.
    /// </summary>
    List<InfoboxEntry> entryList = new List<InfoboxEntry>();

    public void Clear()
    {
        entryList.Clear();
    }

    /// <summary>
    /// Returns false for a missing buffer, a buffer under four bytes, a wrong magic or a version
    /// above 1; otherwise the result of the entry walk.
    /// </summary>
    public bool ParseInfoboxData(byte[] buffer)
    {
        if (buffer == null || buffer.Length < 4)
        {
            return false;
        }

        var idx = 0;

        if ('A' != buffer[0] || 'I' != buffer[1] || 'K' != buffer[2])
        {
            return false;
        }

        idx += 3;

        byte version = buffer[idx];
        idx++;

        if (version > 1)
        {
            return false;
        }

        // Entries begin right after the four header bytes; with a header-only buffer of length 4,
        // the walk sees 4 + 4 >= 4 and returns true with no entries.
        return ReadDataField(buffer, idx);
    }

    /// <summary>
    /// Reads one entry at idx and recurses on the next; it returns true on a zero tag or when fewer
    /// than five bytes remain, and false when a declared length runs past the buffer end.
    /// </summary>
    private bool ReadDataField(byte[] buffer, int idx)
    {
        if (idx + 4 >= buffer.Length)
        {
            return true; // no more data
        }

        byte tag = buffer[idx]; //tag
        idx++;
        if (0 == tag)
        {
            return true; // end of file
        }

        byte modifier = buffer[idx]; //modifier
        idx++;

        Int16 datalen = 0;
        // The length is stored high byte first, so on little-endian hosts the two bytes are
        // swapped before conversion, e.g. 00 05 becomes {05, 00} and reads as 5.
        if (BitConverter.IsLittleEndian)
        {
            datalen = BitConverter.ToInt16(new[] { buffer[idx + 1], buffer[idx] });
        }
        else
        {
            datalen = BitConverter.ToInt16(new[] { buffer[idx], buffer[idx + 1] });
        }

        idx += 2;

        // Entries already added by earlier calls stay in the list when this returns false.
        if (datalen + idx > buffer.Length)
        {
            return false; // datalen overflow source -> error
        }

        var entry = new InfoboxEntry();
        entry.Tag = tag;
        entry.Modifier = modifier;

        for (var i = 0; i < datalen; i++)
        {
            entry.data.Add(buffer[idx + i]);
        }

        entryList.Add(entry);
        idx += datalen;

        return ReadDataField(buffer, idx);
    }

    // returns the number of entries in this object's entry list
    public int GetEntryCount()
    {
        return entryList.Count;
    }

    /// <summary>
    /// Maps the label to its tag first; an unknown label maps to 0, and parsing never stores a zero
    /// tag, so it reports no entry after a parse.
    /// </summary>
    public bool HasEntry(string label)
    {
        byte tag = LabelToTag(label);
        return HasEntry(tag);
    }

    public bool HasEntry(byte Tag)
    {
        var idx = 0;
        if (!GetEntryId(Tag, out idx))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The string is parsed as a decimal tag number, e.g. "1", not as a label such as
    /// "PERSONENBINDUNG"; non-numeric text returns false.
    /// </summary>
    public bool GetEntry(string Tag, out byte Modifier, out byte[] buf)
    {
        Modifier = 0;
        buf = null;

        byte tag;
        if (!Byte.TryParse(Tag, out tag))
        {
            return false;
        }

        return GetEntry(tag, out Modifier, out buf);
    }

    public bool GetEntry(byte Tag, out byte Modifier, out byte[] buf)
    {
        var idx = 0;
        Modifier = 0;
        buf = null;

        if (!GetEntryId(Tag, out idx))
        {
            return false;
        }

        Modifier = entryList[idx].Modifier;
        // Returns a copy of the entry data, so changes to buf do not reach the stored entry.
        buf = entryList[idx].data.ToArray();

        return true;
    }

    /// <summary>
    /// Formats bytes as two-digit uppercase hex with a trailing space, breaking with "\r" after
    /// every 16, e.g. {0x0A, 0xFF} gives "0A FF "; only null input returns false.
    /// </summary>
    public bool GetBinaryText(byte[] bytes, out string binaryTxt)
    {
        binaryTxt = "";

        var byteCnt = 0;

        if (bytes == null)
        {
            return false;
        }

        foreach (var b in bytes)
        {
            if (byteCnt == 16)
            {
                binaryTxt += "\r";
                byteCnt = 0;
            }

            binaryTxt += b.ToString("X2") + " ";
            byteCnt++;
        }

        return true;
    }

    /// <summary>
    /// Decodes the bytes through Personenbindung and writes given name, surname, date of birth,
    /// issuer template and issue instant, one per "\r"-terminated line; it returns true in every
    /// case.
    /// </summary>
    public bool GetContentText(byte[] bytes, out string contentTxt)
    {
        contentTxt = "";

        var pb = new Personenbindung();
        pb.Parse(bytes);
        contentTxt = Resources.GivenName + ": " + pb.GetGivenName() + "\r";
        contentTxt += Resources.Surname + ": " + pb.GetFamilyName() + "\r";
        contentTxt += Resources.DateOfBirth + ": " + pb.GetDateOfBirth() + "\r";
        contentTxt += "IssuerTemplate: " + pb.GetIssuerTemplate() + "\r";
        contentTxt += "IssueInstant: " + pb.GetIssueInstant() + "\r";
        return true;
    }

    /// <summary>
    /// Same hex layout as the byte overload, but for the entry selected by decimal tag text; false
    /// when that entry is missing.
    /// </summary>
    public bool GetBinaryText(string Tag, out string binaryTxt)
    {
        binaryTxt = "";
        byte modifier;
        byte[] buf;

        if (!GetEntry(Tag, out modifier, out buf))
        {
            return false;
        }

        var byteCnt = 0;

        foreach (var b in buf)
        {
            if (byteCnt == 16)
            {
                binaryTxt += "\r";
                byteCnt = 0;
            }

            binaryTxt += b.ToString("X2") + " ";
            byteCnt++;
        }

        return true;
    }

    /// <summary>
    /// Same text as the byte overload, for the entry selected by decimal tag text; false when that
    /// entry is missing.
    /// </summary>
    public bool GetContentText(string Tag, out string contentTxt)
    {
        contentTxt = "";
        byte modifier;
        byte[] buf;

        if (!GetEntry(Tag, out modifier, out buf))
        {
            return false;
        }

        var pb = new Personenbindung();
        pb.Parse(buf);
        contentTxt = Resources.GivenName + ": " + pb.GetGivenName() + "\r";
        contentTxt += Resources.Surname + ": " + pb.GetFamilyName() + "\r";
        contentTxt += Resources.DateOfBirth + ": " + pb.GetDateOfBirth() + "\r";
        contentTxt += "IssuerTemplate: " + pb.GetIssuerTemplate() + "\r";
        contentTxt += "IssueInstant: " + pb.GetIssueInstant() + "\r";
        return true;
    }

    /// <summary>
    /// Replaces the modifier and data of the first entry with this tag, or appends a new entry when
    /// none exists.
    /// </summary>
    private bool AddEntry(byte Tag, byte Modifier, byte[] buf)
    {
        var idx = 0;
        if (!GetEntryId(Tag, out idx))
        {
            // entry not found -> add at end
            entryList.Add(new InfoboxEntry());
            idx = entryList.Count - 1;
        }

        entryList[idx].Tag = Tag;
        entryList[idx].Modifier = Modifier;
        entryList[idx].data = new List<byte>(buf);

        return true;
    }

    /// <summary>
    /// Leaves idx at the list count when nothing matches, so the return value is simply whether idx
    /// points inside the list; null slots are skipped.
    /// </summary>
    private bool GetEntryId(byte Tag, out int idx)
    {
        idx = entryList.Count;

        for (var i = 0; i < entryList.Count; i++)
        {
            if (entryList[i] == null)
            {
                continue;
            }

            if (Tag == entryList[i].Tag)
            {
                idx = i;
                break;
            }
        }

        return idx < entryList.Count;
    }

    /// <summary>
    /// Needs an exact match of length and prefix, so "RFU1X" or "rfu1" return 0.
    /// </summary>
    public byte LabelToTag(string label)
    {
        if (15 == label.Length && label.StartsWith("PERSONENBINDUNG"))
        {
            return PERSONENBINDUNG_INDEX;
        }

        if (4 == label.Length && label.StartsWith("RFU1"))
        {
            return RFU1_INDEX;
        }

        if (4 == label.Length && label.StartsWith("RFU2"))
        {
            return RFU2_INDEX;
        }

        return 0;
    }

    public string TagToLabel(byte tag)
    {
        if (PERSONENBINDUNG_INDEX == tag)
        {
            return "PERSONENBINDUNG";
        }
        else if (RFU1_INDEX == tag)
        {
            return "RFU1";
        }
        else if (RFU2_INDEX == tag)
        {
            return "RFU2";
        }

        // Unknown tags yield an empty label.
        return "";
    }

    /// <summary>
    /// Appends the header with version 1 and every non-null entry in list order, each with its
    /// length written high byte first to mirror the parser.
    /// </summary>
    private bool GetCompleteFile(List<byte> buf)
    {
        // HEAD
        buf.Add((byte)'A');
        buf.Add((byte)'I');
        buf.Add((byte)'K');
        buf.Add(1); // Version
        for (var i = 0; i < entryList.Count; i++)
        {
            if (entryList[i] == null)
            {
                continue;
            }

            // The data count is cast to Int16.
            Int16 datalen = (Int16)entryList[i].data.Count;

            // DATA
            buf.Add(entryList[i].Tag);
            buf.Add(entryList[i].Modifier);
            var slength = BitConverter.GetBytes(datalen);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(slength);
            }

            // This Add overload takes a sequence and comes from the DynamicData import; it appends
            // both length bytes.
            buf.Add(slength);
            buf.AddRange(entryList[i].data);
        }

        return true;
    }

    /// <summary>
    /// Returns the tags of all non-null entries in list order, duplicates included.
    /// </summary>
    public byte[] GetTagList()
    {
        var taglist = new List<byte>();
        for (var i = 0; i < entryList.Count; i++)
        {
            if (entryList[i] == null)
            {
                continue;
            }

            taglist.Add(entryList[i].Tag);
        }

        return taglist.ToArray();
    }
}
