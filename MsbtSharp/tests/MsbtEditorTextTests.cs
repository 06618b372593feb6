using MsbtSharp;
using static MsbtSharp.Tests.MsbtBinaryTests;

namespace MsbtSharp.Tests;

public class MsbtEditorTextTests
{
    static MsbtMessage Message(string label, params MsbtRun[] runs)
    {
        var message = new MsbtMessage { Label = label };
        message.Runs.AddRange(runs);
        return message;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExportsTagsByNameAndAppliesThemBack(bool big)
    {
        // Runs for both byte orders. The ruby parameters below are built in the file's order.
        var file = new MsbtFile { BigEndian = big };
        file.Messages.AddRange([
            Message("color", new MsbtText("Go "), new MsbtTag(0, 3, [0, 0]), new MsbtText("red"), new MsbtTag(0, 3, [0xFF, 0xFF])),
            Message("icon", new MsbtTag(1, 4, [10, 0xCD])),
            Message("ruby", new MsbtTag(0, 0, [.. U16(4, big), .. U16(4, big), .. U16('a', big), .. U16('b', big)]), new MsbtText("AB")),
            Message("raw", new MsbtTag(9, 9, [1, 2]), new MsbtText("x"), new MsbtTagEnd(3, 1)),
            Message("esc", new MsbtText("a\nb\tc\\d{e")),
            Message("quote", new MsbtText(" \"spaced\" ")),
        ]);
        var bytes = file.ToBinary();

        // Lines come out sorted by label, not in message order, and each ends in "\n".
        var text = file.ToEditorText();

        // Pins the size of the built-in tag table, so adding or removing an entry fails here.
        Assert.Equal(58, MsbtTags.TotK.All.Count());
        // Replace drops carriage returns, so the expected text still matches on checkouts with
        // CRLF line endings.
        Assert.Equal("""
            color: Go {{Color id="RedHint"}}red{{Color id="ResetColor"}}
            esc: a\nb\tc\\d\{e
            icon: {{Icon id="AButton0"}}
            quote: " \"spaced\" "
            raw: {cmd:0xe:9:9:0x0102}x{cmd:0xf:3:1:}
            ruby: {{Ruby byteSpan="4" value="ab"}}AB

            """.Replace("\r", ""), text);
        // With the runs cleared, equal bytes prove the text alone rebuilds every message.
        foreach (var message in file.Messages)
            message.Runs.Clear();
        file.ApplyEditorText(text);
        Assert.Equal(bytes, file.ToBinary());
    }

    /// <summary>
    /// Each tag must survive the text round trip byte for byte, whether it is shown by name, by
    /// name with extra bytes, or as a raw cmd.
    /// </summary>
    [Theory]
    [InlineData(MsbtEncoding.Utf8, 0, 0, "0400040061006200", "{cmd:0xe:0:0:0x0400040061006200}")]
    [InlineData(MsbtEncoding.Utf16, 1, 4, "0A00", "{{Icon id=\"AButton0\" extra=\"00\"}}")]
    [InlineData(MsbtEncoding.Utf16, 3, 0, "0002", "{cmd:0xe:3:0:0x0002}")]
    [InlineData(MsbtEncoding.Utf32, 0, 3, "0700", "{{Color id=\"7\"}}")]
    public void KeepsWhatANameCannotHold(MsbtEncoding encoding, ushort group, ushort type, string hex, string shown)
    {
        var file = new MsbtFile { Encoding = encoding };
        file.Messages.Add(Message("m", new MsbtTag(group, type, Convert.FromHexString(hex))));
        var bytes = file.ToBinary();

        var text = file.ToEditorText();
        file.ApplyEditorText(text);

        Assert.Equal($"m: {shown}\n", text);
        Assert.Equal(bytes, file.ToBinary());
    }

    static MsbtFile Catalog()
    {
        var file = new MsbtFile { AttributeSize = 4 };
        file.Messages.Add(new MsbtMessage { Label = "greet", Attribute = [1, 0, 0, 0], Style = 3 });
        return file;
    }

    [Fact]
    public void AppliesEditsAndAddsNewLabelsWhenAsked()
    {
        var file = Catalog();
        // Covers a comment line, CRLF, a blank line, leading spaces and a space inside raw hex.
        const string text = "# a comment\r\n\n  greet: Hi {{Color id=\"HotPink\"}}x{{Size percent=\"150\"}}{cmd:0xE:9:9:0x01 02}\n";

        file.ApplyEditorText(text);
        // Without addNewLabels, an unknown label throws.
        file.ApplyEditorText("late: new", addNewLabels: true);

        var greet = file.Messages[0];
        Assert.Equal("Hi x", greet.PlainText);
        // Percent 150 is 0x96, stored little-endian as 96 00.
        Assert.Equal(["0.3.0500", "0.2.9600", "9.9.0102"], greet.Runs.OfType<MsbtTag>().Select(t => $"{t.Group}.{t.Type}.{Hex(t.Params)}"));
        var late = file.Messages[1];
        // A new message gets AttributeSize zero bytes and style 0.
        Assert.Equal(("late", "new", "00000000", 0u), (late.Label, late.PlainText, Hex(late.Attribute), late.Style));
    }

    [Theory]
    [InlineData("greet: ok\nno colon here", "Line 2 has no")]
    [InlineData("\n# c\ngreet: {{Nope}}", "Line 3 (greet): Unknown tag Nope")]
    [InlineData("greet: {{Size percent=\"x\"}}", "Line 1 (greet): Size: percent=\"x\" is not a number")]
    [InlineData("greet: {{Icon id=\"300\"}}", "Line 1 (greet): Icon: id must be 0 to 255")]
    [InlineData("greet: {cmd:0xe:1:1:0x123}", "Line 1 (greet): The data of")]
    [InlineData("greet: {cmd:0xa:1:1:}", "Line 1 (greet): {cmd:0xa:1:1:} must start")]
    [InlineData("greet: a\nnew: b", "Line 2: Unknown MSBT label: new")]
    public void NamesTheLineOfEachError(string text, string expected)
    {
        // Line numbers start at 1 and count blank and comment lines.
        var error = Assert.Throws<FormatException>(() => Catalog().ApplyEditorText(text));
        Assert.StartsWith(expected, error.Message);
    }
}
