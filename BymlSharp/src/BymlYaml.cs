/*
 * Converts a Byml tree to and from YAML text with YamlDotNet. Reading loads the first document and
 * maps each YamlNode to a Byml, taking the type from the tag or, for an untagged plain scalar,
 * from Plain; a memo keyed by node reference lets aliases share one object. Writing can first run
 * Count to find out-of-line nodes held in more than one place. It then streams events through an
 * Emitter, giving such nodes an anchor where they first appear and an alias after that. Plain
 * links both directions: the writer leaves a value unquoted only when Plain would read it back as
 * the same type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace BymlSharp;

/// <summary>
/// The project's YAML form of a BYML tree. Untagged scalars are null, bool, int, float or string;
/// the wider numbers carry the tags !u, !l, !ul and !d, hash maps !h32 / !h64 with hex keys, and
/// binaries !!binary or, aligned, !binary/alignment.
/// </summary>
internal static class BymlYaml
{
    /// <summary>
    /// The standard YAML binary tag. The emitter prints it in its shorthand, as in !!binary AQID.
    /// </summary>
    const string BinaryTag = "tag:yaml.org,2002:binary";
    /// <summary>
    /// The prefix of the aligned-binary tag, followed by the alignment in decimal, for example
    /// !binary/16.
    /// </summary>
    const string AlignedTag = "!binary/";

    /// <summary>
    /// Only the first document is read; an empty stream reads as Byml.Null.
    /// </summary>
    public static Byml Read(string yaml)
    {
        var stream = new YamlStream();
        try
        {
            stream.Load(new StringReader(yaml));
            // Aliases load as the anchored YamlNode itself, so keying by reference turns them into
            // one Byml object.
            return stream.Documents.Count == 0
                ? Byml.Null
                : Read(stream.Documents[0].RootNode, new Dictionary<YamlNode, Byml>(ReferenceEqualityComparer.Instance));
        }
        catch (YamlException e)
        {
            // YamlDotNet's messages leave the position out; this puts the line in.
            throw new YamlException(e.Start, e.End, $"Line {e.Start.Line}: {e.Message}", e);
        }
    }

    /// <summary>
    /// With anchors false the places map stays empty, so no node gets an anchor and a node held in
    /// two places is written out in full at each.
    /// </summary>
    public static string Write(Byml root, bool anchors)
    {
        var places = new Dictionary<Byml, int>(ReferenceEqualityComparer.Instance);
        if (anchors)
            Count(root, places);
        var text = new StringWriter();
        var emitter = new Emitter(text);
        emitter.Emit(new StreamStart());
        emitter.Emit(new DocumentStart());
        // The anchor map starts empty on each call and fills as anchored nodes are first written.
        Write(emitter, root, places, new Dictionary<Byml, AnchorName>(ReferenceEqualityComparer.Instance));
        // The document end is implicit, so no '...' line follows the content.
        emitter.Emit(new DocumentEnd(true));
        emitter.Emit(new StreamEnd());
        return text.ToString();
    }

    /// <summary>
    /// Each YamlNode is converted only once; meeting the same node again through an alias returns
    /// the Byml made the first time.
    /// </summary>
    static Byml Read(YamlNode node, Dictionary<YamlNode, Byml> read)
    {
        if (read.TryGetValue(node, out var known))
            return known;
        var tag = node.Tag.IsEmpty ? "" : node.Tag.Value;
        try
        {
            switch (node)
            {
                case YamlSequenceNode sequence:
                    var list = new List<Byml>();
                    // The container is registered before its children are read, so the memo
                    // already holds it while they are being converted.
                    read[node] = Byml.Array(list);
                    foreach (var child in sequence)
                        list.Add(Read(child, read));
                    return read[node];
                case YamlMappingNode mapping when tag is "!h32" or "!h64":
                    var hashes = new Dictionary<ulong, Byml>();
                    // Under !h32 a key that does not fit in uint, such as 100000000, makes
                    // uint.Parse throw OverflowException, which becomes a YamlException below.
                    read[node] = Byml.HashMap(hashes, tag == "!h64");
                    foreach (var (key, child) in mapping)
                    {
                        // A key that is not a scalar fails this cast with InvalidCastException,
                        // which is wrapped the same way.
                        var hex = ((YamlScalarNode)key).Value;
                        hashes.Add(tag == "!h64"
                            ? ulong.Parse(hex!, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)
                            : uint.Parse(hex!, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture),
                            Read(child, read));
                    }
                    return read[node];
                // An untagged mapping becomes a string-keyed map. A mapping with any other tag
                // matches no case and reaches the default.
                case YamlMappingNode mapping when tag == "":
                    var map = new Dictionary<string, Byml>(StringComparer.Ordinal);
                    read[node] = Byml.Map(map);
                    foreach (var (key, child) in mapping)
                        map.Add(((YamlScalarNode)key).Value!, Read(child, read));
                    return read[node];
                case YamlScalarNode scalar:
                    // A null scalar value is treated as empty text, which Plain reads as
                    // Byml.Null.
                    var value = scalar.Value ?? "";
                    // A quoted untagged scalar stays a string whatever it spells. A value like !u
                    // -1 makes uint.Parse throw OverflowException and is reported with its line.
                    return read[node] = tag switch
                    {
                        "" => scalar.Style == ScalarStyle.Plain ? Plain(value) : value,
                        "!u" => uint.Parse(value, CultureInfo.InvariantCulture),
                        "!l" => long.Parse(value, CultureInfo.InvariantCulture),
                        "!ul" => ulong.Parse(value, CultureInfo.InvariantCulture),
                        "!d" => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture),
                        BinaryTag => Byml.From(Convert.FromBase64String(value)),
                        _ when tag.StartsWith(AlignedTag, StringComparison.Ordinal) =>
                            Byml.From(Convert.FromBase64String(value), int.Parse(tag[AlignedTag.Length..], CultureInfo.InvariantCulture)),
                        _ => throw new FormatException($"Unknown tag {tag}."),
                    };
                // Any node with no matching case ends here, such as a mapping tagged !foo.
                default:
                    throw new FormatException($"Unknown tag {tag}.");
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException or ArgumentException)
        {
            throw new YamlException(node.Start, node.End, $"Not a BYML value: {e.Message}", e);
        }
    }

    // How an untagged plain scalar reads; the writer quotes a string whenever this would give
    // another type.
    static Byml Plain(string value) => value switch
    {
        "null" or "~" or "" => Byml.Null,
        "true" or "false" => value == "true",
        _ when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i,
        _ when float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) => f,
        _ => value,
    };

    // Out-of-line nodes by the number of places that hold them; a container is descended into once.
    static void Count(Byml node, Dictionary<Byml, int> places)
    {
        // Nodes that BymlWriter.IsInline reports never enter places, so they are never anchored.
        if (BymlWriter.IsInline(node.Type))
            return;
        places[node] = places.GetValueOrDefault(node) + 1;
        // A map reached from both v and y counts 2. Its children are visited only on the first
        // reach, so they keep a count of 1 unless something else also holds them.
        if (places[node] == 1 && node.IsContainer)
            foreach (var child in BymlWriter.PlacementOrder(node))
                Count(child, places);
    }

    static void Write(Emitter emitter, Byml node, Dictionary<Byml, int> places, Dictionary<Byml, AnchorName> anchors)
    {
        // A node anchored earlier in emission order is emitted only as an alias, since its content
        // already appeared at the anchor.
        if (anchors.TryGetValue(node, out var alias))
        {
            emitter.Emit(new AnchorAlias(alias));
            return;
        }
        // Names use the map's count before the insertion, so the first anchor is a0 and the next
        // a1. The anchor goes on whichever place is emitted first.
        var anchor = places.GetValueOrDefault(node) > 1 ? anchors[node] = new AnchorName($"a{anchors.Count}") : AnchorName.Empty;
        if (node.IsArray)
        {
            // Sequences carry no tag, and the implicit flag lets the emitter leave one out.
            emitter.Emit(new SequenceStart(anchor, TagName.Empty, true, SequenceStyle.Any));
            foreach (var child in node.AsArray)
                Write(emitter, child, places, anchors);
            emitter.Emit(new SequenceEnd());
            return;
        }
        if (node.IsContainer)
        {
            // Plain maps are untagged, while hash maps carry !h32 or !h64 so that Read can tell
            // the kinds apart.
            var tag = node.IsMap ? TagName.Empty : new TagName(node.Type == BymlType.HashMap32 ? "!h32" : "!h64");
            emitter.Emit(new MappingStart(anchor, tag, tag.IsEmpty, MappingStyle.Any));
            // Hash keys are written as lowercase hex padded to 8 or 16 digits, so 0xAB under !h32
            // becomes 000000ab. Read parses them back as hex.
            var entries = node.IsMap
                ? node.AsMap.Select(e => (e.Key, e.Value))
                : node.AsHashMap.Select(e => (e.Key.ToString(node.Type == BymlType.HashMap32 ? "x8" : "x16"), e.Value));
            foreach (var (key, child) in entries)
            {
                // Keys are read back as strings without Plain, so both implicit flags are true;
                // only a control character forces quoting.
                emitter.Emit(new Scalar(AnchorName.Empty, TagName.Empty, key, Style(key), true, true));
                Write(emitter, child, places, anchors);
            }
            emitter.Emit(new MappingEnd());
            return;
        }
        // Float, Int, Bool and String go untagged and rely on Plain to keep their type, while the
        // wider numbers and binaries are tagged. In the emit below, the string 12 would read as an
        // int under Plain, so plain style is refused and it comes out quoted. The quoted-implicit
        // flag is true only when untagged, so a tagged value always shows its tag.
        var (type, value) = node.Type switch
        {
            BymlType.String => ("", node.String),
            BymlType.Bool => ("", node.Bool ? "true" : "false"),
            BymlType.Int => ("", node.Int.ToString(CultureInfo.InvariantCulture)),
            BymlType.Float => ("", Float(node.Float)),
            BymlType.UInt => ("!u", node.UInt.ToString(CultureInfo.InvariantCulture)),
            BymlType.Int64 => ("!l", node.Int64.ToString(CultureInfo.InvariantCulture)),
            BymlType.UInt64 => ("!ul", node.UInt64.ToString(CultureInfo.InvariantCulture)),
            BymlType.Double => ("!d", node.Double.ToString(CultureInfo.InvariantCulture)),
            BymlType.Binary => (BinaryTag, Convert.ToBase64String(node.Binary)),
            BymlType.BinaryAligned => (AlignedTag + node.BinaryAlignment, Convert.ToBase64String(node.Binary)),
            _ => ("", "null"),
        };
        // An untagged string that would read as another type is quoted.
        emitter.Emit(new Scalar(anchor, type == "" ? TagName.Empty : new TagName(type), value, Style(value),
            type == "" && Plain(value).Type == node.Type, type == ""));
    }

    // A plain or folded scalar would drop or fold a control character; a double-quoted one escapes it.
    static ScalarStyle Style(string text) => text.Any(char.IsControl) ? ScalarStyle.DoubleQuoted : ScalarStyle.Any;

    // Always shows a '.' or an exponent, so the value reads back as a float, not an int.
    static string Float(float value)
    {
        var text = value.ToString(CultureInfo.InvariantCulture);
        // 3f prints as 3 and becomes 3.0, and -0f prints as -0 and becomes -0.0, keeping its sign.
        // NaN and the infinities are left as printed, and float.TryParse in Plain reads them back.
        return !float.IsFinite(value) || text.Contains('.') || text.Contains('E') ? text : text + ".0";
    }
}
