/*
 * Converts an MSBT file's messages to and from a line-based text form. Write renders each labeled
 * message through Display, TagToText and Decode, and Apply reads lines back through ParseValue,
 * Parse and EncodeTag into replacement runs. A tag is shown by name only when EncodeTag reproduces
 * its exact group, type and parameter bytes; any other tag keeps its raw form, so unedited text
 * turns back into the same tag bytes. Byte order comes from file.BigEndian and the string-argument
 * rule from file.Encoding, so both directions must use the same file. Format errors surface as
 * FormatException, and Apply adds the line number.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MsbtSharp;

/// <summary>
/// Text form of an MSBT file: `label: message` per message, control codes as {{Name param="value"}}, resolved from the tag definitions.
/// A control code without a definition keeps the raw {cmd:0xe:group:type:...} form. To translate, edit only the message text and write the file back.
/// </summary>
internal static partial class MsbtTextFormat
{
    /// <summary>
    /// Filler byte that EncodeTag appends when parameter bytes come out odd in length; TagToText
    /// and Decode treat a trailing one as padding rather than data.
    /// </summary>
    private const byte Pad = 0xCD;
    /// <summary>
    /// Key under which bytes left over after the defined arguments are shown as hex and read back,
    /// unless a definition has its own argument with this name.
    /// </summary>
    private const string ExtraName = "extra";

    /// <summary>
    /// Messages without a label are left out, and the rest are sorted ordinally so output order
    /// doesn't depend on file order; each line ends with a bare '\n'.
    /// </summary>
    public static string Write(MsbtFile file, MsbtTags tags)
    {
        var builder = new StringBuilder();
        foreach (var message in file.Messages.Where(m => m.Label is not null).OrderBy(m => m.Label, StringComparer.Ordinal))
            builder.Append(message.Label).Append(": ").Append(FormatValue(Display(file, message, tags))).Append('\n');
        return builder.ToString();
    }

    /// <summary>Applies the tag-format text to the file. Unknown labels cause an error; new ones are added when `addNewLabels` is set.</summary>
    public static void Apply(MsbtFile file, string text, MsbtTags tags, bool addNewLabels)
    {
        // A later message with the same label replaces an earlier one in the map, so a text line
        // updates the last of them.
        var byLabel = new Dictionary<string, MsbtMessage>();
        foreach (var message in file.Messages)
            if (message.Label is { } label)
                byLabel[label] = message;

        // CRLF is folded to LF first so a stray '\r' doesn't end up in a value.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var rawLine = lines[i];
            var line = rawLine.Trim();
            // Blank lines, and lines that start with '#' after trimming, are comments and are
            // skipped.
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            // The first colon splits label from value, so a label can't hold a colon while the
            // value may hold any number of them.
            var colon = rawLine.IndexOf(':');
            if (colon < 0)
                throw new FormatException($"Line {i + 1} has no 'label: text' form.");
            var label = rawLine[..colon].Trim();
            List<MsbtRun> runs;
            try
            {
                // Parsing happens before the label lookup, so a malformed value fails even for a
                // known label and leaves that message untouched.
                runs = Parse(ParseValue(rawLine[(colon + 1)..]), file, tags);
            }
            catch (FormatException exception)
            {
                // The line number and label are prepended, and the original exception is kept as
                // the inner exception.
                throw new FormatException($"Line {i + 1} ({label}): {exception.Message}", exception);
            }

            if (!byLabel.TryGetValue(label, out var message))
            {
                if (!addNewLabels)
                    throw new FormatException($"Line {i + 1}: Unknown MSBT label: {label}");
                // A new message gets a zeroed attribute block of the file's attribute size, and
                // style 0 once the file holds any message, including ones added earlier in this
                // call; for an empty file the style stays null.
                message = new MsbtMessage
                {
                    Label = label,
                    Attribute = file.AttributeSize > 0 ? new byte[file.AttributeSize] : null,
                    Style = file.Messages.Any() ? 0u : null
                };
                file.Messages.Add(message);
                byLabel[label] = message;
            }

            // Runs are replaced whole; if the same label appears on two lines, the later line
            // wins.
            message.Runs.Clear();
            message.Runs.AddRange(runs);
        }
    }

    // Display

    private static string Display(MsbtFile file, MsbtMessage message, MsbtTags tags)
    {
        // Each run becomes one piece of display text; tag ends have no named form and are always
        // written raw as {cmd:0xf:group:type:}.
        var builder = new StringBuilder();
        foreach (var run in message.Runs)
        {
            switch (run)
            {
                case MsbtText text:
                    builder.Append(Escape(text.Text));
                    break;
                case MsbtTag tag:
                    builder.Append(TagToText(file, tag, tags));
                    break;
                case MsbtTagEnd end:
                    builder.Append("{cmd:0xf:").Append(end.Group).Append(':').Append(end.Type).Append(":}");
                    break;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Backslashes are doubled first so the ones added by the later replacements aren't doubled
    /// again; escaping '{' keeps literal braces from being read as commands by Parse, while '}'
    /// needs no escape.
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("{", "\\{");

    /// <summary>
    /// Parameters become lowercase hex after "0x", or nothing when empty; e.g. group 1, type 3,
    /// bytes 0A FF give {cmd:0xe:1:3:0x0aff}.
    /// </summary>
    private static string Raw(MsbtTag tag) =>
        $"{{cmd:0xe:{tag.Group}:{tag.Type}:{(tag.Params.Length == 0 ? "" : "0x" + Convert.ToHexString(tag.Params).ToLowerInvariant())}}}";

    /// <summary>If the tag name is known, gives `{{Name arg="value"}}` when encoding it again gives the same params, otherwise keeps the raw command.
    /// BigEndian comes from the file and a trailing 0xCD with even length is tried as padding.
    /// String args are only shown by name in UTF-16 files; otherwise it falls back to raw.</summary>
    private static string TagToText(MsbtFile file, MsbtTag tag, MsbtTags tags)
    {
        // A tag with no definition for its group and type can't be named and stays raw.
        var definition = tags.Find(tag.Group, tag.Type);
        if (definition is null)
            return Raw(tag);
        if (file.Encoding != MsbtEncoding.Utf16 && definition.Arguments.Any(a => a.DataType == "str"))
            return Raw(tag);
        // Padding is assumed only for a non-empty, even-length block ending in 0xCD; the padded
        // reading is tried first so the filler isn't shown as extra.
        var hasPad = tag.Params.Length > 0 && tag.Params[^1] == Pad && tag.Params.Length % 2 == 0;
        foreach (var padded in hasPad ? new[] { true, false } : new[] { false })
        {
            var body = Decode(definition, tag.Params, file.BigEndian, padded);
            // A body with a line break would split the line in Apply, and a '}' would end the {{
            // }} match early, so such bodies fall back to raw.
            if (body is null || body.IndexOfAny(['\n', '\r', '}']) >= 0)
                continue;
            // EncodeTag can throw, e.g. for a value out of range; that attempt is dropped and the
            // next one or the raw form is used.
            try
            {
                var (group, type, data) = EncodeTag(body, tags, file.BigEndian);
                // Example: for a definition N with one u8 argument x, params 05 CD decode with
                // padding to N x="5"; re-encoding gives 05, padded to 05 CD, which matches, so {{N
                // x="5"}} is shown.
                if (group == tag.Group && type == tag.Type && data.AsSpan().SequenceEqual(tag.Params))
                    return "{{" + body + "}}";
            }
            catch (FormatException)
            {
            }
        }
        return Raw(tag);
    }

    /// <summary>Decodes data by the spec: null if too few bytes are left, if a string is invalid, if a type is unknown, or if the padding mismatches.</summary>
    private static string? Decode(MsbtTagDefinition definition, byte[] data, bool big, bool padded)
    {
        // The name comes first, then one name="value" pair per argument in definition order,
        // joined by spaces.
        var parts = new List<string> { definition.Name };
        // at is the read cursor into data; each case checks the remaining length before reading.
        var at = 0;
        foreach (var argument in definition.Arguments)
        {
            object? value;
            switch (argument.DataType)
            {
                case "u8":
                    if (at + 1 > data.Length)
                        return null;
                    value = (long)data[at];
                    at += 1;
                    break;
                case "bool":
                    if (at + 1 > data.Length)
                        return null;
                    // Any nonzero byte reads as true, but EncodeTag writes only 0 or 1, so a byte
                    // such as 2 fails the round-trip check in TagToText and the tag stays raw.
                    value = data[at] != 0;
                    at += 1;
                    break;
                case "u16":
                    if (at + 2 > data.Length)
                        return null;
                    value = (long)U16(data, at, big);
                    at += 2;
                    break;
                case "s16":
                    if (at + 2 > data.Length)
                        return null;
                    // The unsigned value is reinterpreted as signed; e.g. bytes FF FF give -1 in
                    // either byte order.
                    value = (long)(short)U16(data, at, big);
                    at += 2;
                    break;
                case "str":
                    if (at + 2 > data.Length)
                        return null;
                    // The string is prefixed with its length in bytes, which must be even because
                    // each character is one 16-bit unit in the file's byte order.
                    var length = U16(data, at, big);
                    if (length % 2 != 0 || at + 2 + length > data.Length)
                        return null;
                    var characters = new StringBuilder();
                    for (var j = 0; j < length; j += 2)
                        characters.Append((char)U16(data, at + 2 + j, big));
                    value = characters.ToString();
                    at += 2 + length;
                    break;
                default:
                    return null;
            }
            // A value map replaces a number or bool with its mapped name when one exists for that
            // value; strings are never mapped.
            if (argument.ValueMap is { } map && value is long or bool)
            {
                // Bools are looked up in the map as 1 or 0.
                var number = value is bool boolean ? boolean ? 1L : 0L : (long)value;
                if (map.TryGetValue(number, out var mapped))
                {
                    parts.Add(argument.Name + "=\"" + mapped + "\"");
                    continue;
                }
            }
            var shown = value switch
            {
                bool boolean => boolean ? "true" : "false",
                long number => number.ToString(CultureInfo.InvariantCulture),
                _ => (string)value!
            };
            parts.Add(argument.Name + "=\"" + shown + "\"");
        }
        // With padding, the last byte is left out; if the arguments already consumed it, end < at
        // and this reading is rejected.
        var end = padded ? data.Length - 1 : data.Length;
        if (end < at)
            return null;
        // Bytes between the last argument and the end are shown as uppercase hex; e.g. leftover
        // bytes 12 AB give extra="12AB".
        if (end > at)
            parts.Add(ExtraName + "=\"" + Convert.ToHexString(data.AsSpan(at, end - at)) + "\"");
        return string.Join(' ', parts);
    }

    // Parse

    private static ushort U16(byte[] data, int at, bool big) =>
        big ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at)) : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));

    /// <summary>Writes text as a `label: text` value. If it is empty, has surrounding whitespace or starts with a quote, it is quoted and internal quotes and backslashes are escaped.</summary>
    private static string FormatValue(string display)
    {
        // Quoting is needed where ParseValue's trim would drop surrounding whitespace or a leading
        // quote would be taken as a wrapper; e.g. "  hi" is written with quotes.
        if (display.Length == 0 || display != display.Trim() || display[0] == '"')
            return "\"" + display.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        return display;
    }

    /// <summary>Unwraps `"` `"` around the value after the colon and reads backslash escapes inside. A value without quotes is taken whole. It round-trips with FormatValue.</summary>
    private static string ParseValue(string raw)
    {
        // Only a trimmed value of at least two characters that both starts and ends with a quote
        // is unwrapped; anything else, including a lone '"', is taken as typed.
        var value = raw.Trim();
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
            return value;
        var builder = new StringBuilder();
        var body = value[1..^1];
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            // Only \" and \\ are undone here; other pairs such as \n pass through for Unescape in
            // Parse. E.g. the display text " a\n" (a backslash and n) is written as " a\\n" in
            // quotes, and this loop restores " a\n".
            if (c == '\\' && i + 1 < body.Length && body[i + 1] is '"' or '\\')
                i++;
            builder.Append(body[i]);
        }
        return builder.ToString();
    }

    /// <summary>Parses a message's display text into runs. Everything other than the control code format is literal text; escapes are decoded.</summary>
    private static List<MsbtRun> Parse(string display, MsbtFile file, MsbtTags tags)
    {
        var runs = new List<MsbtRun>();

        // Empty chunks, such as between two adjacent commands, add no run.
        void AddText(string chunk)
        {
            var text = Unescape(chunk);
            if (text.Length > 0)
                runs.Add(new MsbtText(text));
        }
        var position = 0;
        while (position < display.Length)
        {
            var match = Command().Match(display, position);
            // A match whose opening brace follows an odd number of backslashes is literal text, so
            // the search restarts one character further on.
            while (match.Success && EscapedAt(display, match.Index))
                match = Command().Match(display, match.Index + 1);
            if (!match.Success)
            {
                AddText(display[position..]);
                break;
            }
            AddText(display[position..match.Index]);
            // Group 5 is the {{...}} named form; otherwise groups 1 to 4 hold the raw kind,
            // decimal group, decimal type and hex data.
            if (match.Groups[5].Success)
            {
                var (group, type, bytes) = EncodeTag(match.Groups[5].Value, tags, file.BigEndian);
                runs.Add(new MsbtTag(group, type, bytes));
            }
            else
            {
                var group = ushort.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                var type = ushort.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                // "0x" and spaces are removed, so the data may be written with spaces between
                // bytes.
                var hex = match.Groups[4].Value.Replace("0x", "").Replace(" ", "");
                if (hex.Length % 2 != 0)
                    throw new FormatException("The data of " + match.Value + " has an odd number of hex digits.");
                var bytes = Convert.FromHexString(hex);
                // The kind is compared case-insensitively with or without "0x", so 0xE, 0xe and e
                // all mean a tag start; a tag end must carry no data.
                var tag = match.Groups[1].Value.ToLowerInvariant().Replace("0x", "");
                runs.Add(tag switch
                {
                    "e" => new MsbtTag(group, type, bytes),
                    "f" when bytes.Length == 0 => new MsbtTagEnd(group, type),
                    _ => throw new FormatException(match.Value + " must start {cmd:0xe: or {cmd:0xf:.")
                });
            }
            // Scanning continues after the matched command; text up to the next match becomes a
            // text run.
            position = match.Index + match.Length;
        }

        return runs;
    }

    private static bool EscapedAt(string text, int index)
    {
        // Counts the backslashes directly before index: in \{ there is one, so the brace is
        // escaped; in \\{ there are two, an escaped backslash, so the brace starts a command.
        var slashes = 0;
        while (index - 1 - slashes >= 0 && text[index - 1 - slashes] == '\\')
            slashes++;
        return slashes % 2 == 1;
    }

    private static string Unescape(string text)
    {
        var builder = new StringBuilder(text.Length);
        // Only \n, \r, \t, \\ and \{ are decoded; a backslash before any other character, or at
        // the end, is kept as is.
        for (var i = 0; i < text.Length; i++)
            if (text[i] == '\\' && i + 1 < text.Length
                && text[i + 1] is var next
                && next is 'n' or 'r' or 't' or '\\' or '{')
            {
                builder.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
                i++;
            }
            else
                builder.Append(text[i]);
        return builder.ToString();
    }

    private static (ushort group, ushort type, byte[] bytes) EncodeTag(string content, MsbtTags tags, bool big)
    {
        // The first part is the tag name and the rest are name=value pairs; a part with no '=' or
        // with '=' first is ignored, and a repeated name keeps its last value.
        var parts = Split(content);
        if (parts.Length == 0)
            throw new FormatException("An empty {{ }} tag.");
        var definition = tags.Find(parts[0]);
        if (definition is null)
            throw new FormatException("Unknown tag " + parts[0] + ". Use {cmd:0xe:group:type:0xHEX} for a tag without a definition.");
        var values = new Dictionary<string, string>();
        foreach (var part in parts.Skip(1))
        {
            var equals = part.IndexOf('=');
            if (equals > 0)
                values[part[..equals]] = part[(equals + 1)..];
        }
        var bytes = new List<byte>();

        // Writes in the file's byte order, matching U16 in Decode.
        void Put16(ushort value)
        {
            Span<byte> buffer = stackalloc byte[2];
            if (big)
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(buffer, value);
            else
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(buffer, value);
            bytes.AddRange(buffer.ToArray());
        }
        foreach (var argument in definition.Arguments)
        {
            // A missing argument encodes as 0 for numbers and bools and as an empty string for
            // str.
            values.TryGetValue(argument.Name, out var provided);

            if (argument.DataType == "str")
            {
                provided ??= "";
                // The length prefix counts bytes, two per character; e.g. "Hi" in little-endian
                // writes 04 00, then 48 00 69 00.
                Put16((ushort)(provided.Length * 2));
                foreach (var c in provided)
                    Put16(c);
                continue;
            }

            long number = 0;
            // A value equal to a map entry's name takes that entry's key first; for bool, any
            // other text than "true" (case-insensitive) gives 0; otherwise the text must be an
            // optionally signed decimal integer.
            if (provided is not null && argument.ValueMap?.FirstOrDefault(e => e.Value == provided) is { Value: { } })
                number = argument.ValueMap.First(e => e.Value == provided).Key;
            else if (provided is not null && argument.DataType == "bool")
                number = provided.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            else if (provided is not null && !long.TryParse(provided, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
                throw new FormatException($"{definition.Name}: {argument.Name}=\"{provided}\" is not a number.");
            switch (argument.DataType)
            {
                case "u8":
                    if (number is < 0 or > 0xFF)
                        throw new FormatException($"{definition.Name}: {argument.Name} must be 0 to 255.");
                    bytes.Add((byte)number);
                    break;
                case "u16":
                    if (number is < 0 or > 0xFFFF)
                        throw new FormatException($"{definition.Name}: {argument.Name} must be 0 to 65535.");
                    Put16((ushort)number);
                    break;
                case "s16":
                    if (number is < short.MinValue or > short.MaxValue)
                        throw new FormatException($"{definition.Name}: {argument.Name} must be -32768 to 32767.");
                    // Negative values are stored in two's complement; e.g. -1 writes FF FF.
                    Put16((ushort)(short)number);
                    break;
                case "bool":
                    bytes.Add((byte)(number != 0 ? 1 : 0));
                    break;
                default:
                    throw new FormatException(definition.Name + ": unknown argument type " + argument.DataType + ".");
            }
        }
        // extra is used only when no defined argument has that name, and its hex digits must come
        // in pairs.
        if (values.TryGetValue(ExtraName, out var extra) && definition.Arguments.All(a => a.Name != ExtraName))
        {
            if (extra.Length % 2 != 0 || !extra.All(Uri.IsHexDigit))
                throw new FormatException(definition.Name + ": extra=\"" + extra + "\" is not hex bytes.");
            bytes.AddRange(Convert.FromHexString(extra));
        }
        // An odd total gets one 0xCD filler byte, which TagToText strips again when decoding.
        if (bytes.Count % 2 != 0)
            bytes.Add(Pad);
        return (definition.Group, definition.Type, bytes.ToArray());
    }

    /// <summary>
    /// Splits on whitespace outside double quotes and drops the quotes, so x="a b" becomes the part
    /// x=a b.
    /// </summary>
    private static string[] Split(string content)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        var began = false;
        foreach (var c in content)
            if (c == '"')
            {
                quoted = !quoted;
                // began records that a quote was seen, so an empty quoted value such as x="" still
                // yields the part x=.
                began = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (began || current.Length > 0)
                    parts.Add(current.ToString());
                current.Clear();
                began = false;
            }
            else
                current.Append(c);
        if (began || current.Length > 0)
            parts.Add(current.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// The first alternative matches {cmd:kind:group:type:data}, the second {{...}} with no '}'
    /// inside.
    /// </summary>
    [GeneratedRegex("\\{cmd:([^:}]+):(\\d+):(\\d+):([^}]*)\\}|\\{\\{([^}]+)\\}\\}")]
    private static partial Regex Command();
}

/// <summary>
/// Text encoding of the file's messages; TagToText shows string arguments by name only for Utf16.
/// </summary>
public enum MsbtEncoding : byte
{
    Utf8 = 0,
    Utf16 = 1,
    Utf32 = 2
}
