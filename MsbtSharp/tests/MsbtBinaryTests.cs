/*
 * Round-trips MsbtFile through its binary form and checks that broken files are rejected. Byte
 * helpers give 16- and 32-bit values in either byte order, and Text maps MsbtEncoding onto a .NET
 * encoding. Dump flattens messages, attributes, runs, number lines and unknown sections into one
 * string, so a written file and its read-back copy can be compared in full. The tests cover three
 * encodings, both byte orders, a message with no terminator, and five kinds of corruption, each
 * with the error text it must produce.
 */
using System.Text;
using MsbtSharp;

namespace MsbtSharp.Tests;

public class MsbtBinaryTests
{
    /// <summary>
    /// null prints as empty, so a missing attribute and an empty one dump alike.
    /// </summary>
    internal static string Hex(byte[]? b) => Convert.ToHexString(b ?? []);

    internal static byte[] U16(ushort v, bool big) => big ? [(byte)(v >> 8), (byte)v] : [(byte)v, (byte)(v >> 8)];

    static byte[] U32(uint v, bool big) => big ? [.. U16((ushort)(v >> 16), big), .. U16((ushort)v, big)] : [.. U16((ushort)v, big), .. U16((ushort)(v >> 16), big)];

    /// <summary>
    /// UTF-16 and UTF-32 follow the file's byte order.
    /// </summary>
    static Encoding Text(MsbtEncoding e, bool big) => e switch
    {
        MsbtEncoding.Utf8 => Encoding.UTF8,
        MsbtEncoding.Utf16 => big ? Encoding.BigEndianUnicode : Encoding.Unicode,
        _ => new UTF32Encoding(big, false),
    };

    /// <summary>
    /// Tags dump as group.type.params and other runs through ToString. NumberLines is dereferenced
    /// with !, so Dump needs it set.
    /// </summary>
    static string Dump(MsbtFile f) =>
        string.Join("|", f.Messages.Select(m => $"{m.Label},{Hex(m.Attribute)},{m.Style},{f.AttributeString(m)},{Hex(m.Trailing)},"
            + string.Join(";", m.Runs.Select(r => r is MsbtTag t ? $"{t.Group}.{t.Type}.{Hex(t.Params)}" : r.ToString()))))
        + string.Join(",", f.NumberLines!) + string.Join(",", f.UnknownSections.Select(s => s.Magic + Hex(s.Data)));

    [Theory]
    [InlineData(MsbtEncoding.Utf16, false)]
    [InlineData(MsbtEncoding.Utf16, true)]
    [InlineData(MsbtEncoding.Utf8, false)]
    [InlineData(MsbtEncoding.Utf32, true)]
    public void WritesAndReadsBackEveryPart(MsbtEncoding encoding, bool big)
    {
        var text = Text(encoding, big);
        // Hi\0 is 6 bytes in UTF-16, 3 in UTF-8 and 12 in UTF-32. The second attribute, 16 +
        // first.Length, therefore selects Yo in every encoding.
        var first = text.GetBytes("Hi\0");
        var file = new MsbtFile
        {
            Encoding = encoding, BigEndian = big, AttributeCount = 2, AttributeSize = 4,
            AttributePool = [.. first, .. text.GetBytes("Yo\0")],
            NumberLines = new() { [7] = 1, [3] = 0 },
        };
        // The order includes the unknown ZZZ1, which must be written and read back in its place.
        file.SectionOrder.AddRange(["LBL1", "NLI1", "ATR1", "TXT2", "TSY1", "ZZZ1"]);
        file.UnknownSections.Add(new MsbtSection("ZZZ1", [1, 2, 3]));
        // The labels b_two then a are not in alphabetical order, and Dump compares messages in
        // list order.
        var tagged = new MsbtMessage { Label = "b_two", Attribute = U32(16, big), Style = 5 };
        // A tag with params 0,0 comes after text, then more text and an end tag. PlainText drops
        // the tags, giving Hello x.
        tagged.Runs.AddRange([new MsbtText("Hello "), new MsbtTag(0, 3, [0, 0]), new MsbtText("x"), new MsbtTagEnd(3, 1)]);
        var plain = new MsbtMessage { Label = "a", Attribute = U32(16 + (uint)first.Length, big), Style = 9, Trailing = [0xAA, 0xBB] };
        // Non-ASCII letters and an emoji beyond 16 bits exercise every encoding, including a
        // UTF-16 surrogate pair.
        plain.Runs.Add(new MsbtText("Üñï 😀"));
        file.Messages.AddRange([tagged, plain]);

        var bytes = file.ToBinary();
        var read = MsbtFile.FromBinary(bytes);

        Assert.Equal(Dump(file), Dump(read));
        Assert.Equal(["LBL1", "NLI1", "ATR1", "TXT2", "TSY1", "ZZZ1"], read.SectionOrder);
        Assert.Equal((encoding, big), (read.Encoding, read.BigEndian));
        Assert.Equal(("Hi", "Yo"), (read.AttributeString(read.Messages[0]), read.AttributeString(read.Messages[1])));
        Assert.Equal("Hello x", read.Messages[0].PlainText);
        // Writing the read-back file gives the same bytes again.
        Assert.Equal(bytes, read.ToBinary());
    }

    [Fact]
    public void ReadsAMessageWithoutTerminator()
    {
        var file = new MsbtFile();
        file.Messages.Add(new MsbtMessage());
        file.Messages[0].Runs.Add(new MsbtText("ab"));
        var bytes = file.ToBinary();
        bytes[0x24] -= 2; // TXT2 size without the last message's terminator

        // Reading still gives ab with no trailing bytes, and writing puts the terminator back, so
        // the output matches the unpatched file.
        var read = MsbtFile.FromBinary(bytes);

        Assert.Equal("ab", read.Messages[0].PlainText);
        Assert.Empty(read.Messages[0].Trailing);
        Assert.Equal(file.ToBinary(), read.ToBinary());
    }

    [Theory]
    [InlineData("magic", "Not an MSBT")]
    [InlineData("txt2", "no TXT2")]
    [InlineData("section", "section LBL1 runs past")]
    [InlineData("message", "message 0 lies outside")]
    [InlineData("label", "Label a points past")]
    public void RejectsBrokenFiles(string fault, string expected)
    {
        // Each case corrupts one byte of a one-message file that has one label slot; the expected
        // text names the check that fails.
        var file = new MsbtFile { LabelSlotCount = 1 };
        file.Messages.Add(new MsbtMessage { Label = "a" });
        var bytes = file.ToBinary();
        var txt2 = bytes.AsSpan().IndexOf("TXT2"u8);
        switch (fault)
        {
            case "magic": bytes[0] = (byte)'X'; break;
            case "txt2": bytes[txt2] = (byte)'X'; break;
            // Byte 0x25 raises LBL1's declared size so that it runs past the end of the file.
            case "section": bytes[0x25] = 0x10; break;
            // The byte 0x14 past the TXT2 magic gets 0x40, which places message 0 outside the
            // section.
            case "message": bytes[txt2 + 0x14] = 0x40; break;
            // Byte 0x20 + 16 + 14 gets 5, which makes label a point past its data.
            case "label": bytes[0x20 + 16 + 14] = 5; break;
        }

        var error = Assert.Throws<InvalidDataException>(() => MsbtFile.FromBinary(bytes));
        Assert.Contains(expected, error.Message);
    }
}
