using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BymlSharp;

/// <summary>A BYML (Binary YAML) value tree.</summary>
/// <remarks>
/// One sealed class carries every node. Scalars hold their payload directly;
/// <see cref="BymlType.Map"/> holds an <c>Dictionary&lt;string, Byml&gt;</c>,
/// <see cref="BymlType.Array"/> a <c>List&lt;Byml&gt;</c>, and the hash maps a
/// <c>Dictionary&lt;ulong, Byml&gt;</c>.
/// </remarks>
public sealed class Byml
{
    /// <summary>The interned null node.</summary>
    /// <remarks>
    /// Writing <see cref="this[string]"/> or <see cref="this[int]"/> with a null
    /// value stores this instance.
    /// </remarks>
    public static Byml Null { get; } = new(BymlType.Null, null);

    // The payload: a scalar, a container, or a (bytes, alignment) pair.
    private readonly object? _value;

    /// <summary>
    /// Private so every node goes through the factories or Of, which pair a type with a matching
    /// payload.
    /// </summary>
    private Byml(BymlType type, object? value)
    {
        Type = type;
        _value = value;
    }

    /// <summary>The wire type of this node.</summary>
    public BymlType Type { get; }

    /// <summary>
    /// Lets the codec build a node from a type and payload without checks; a mismatched payload
    /// makes the typed accessors throw.
    /// </summary>
    internal static Byml Of(BymlType type, object? value) => new(type, value);

    /// <summary>The payload of this node, as the codec sees it.</summary>
    internal object? Value => _value;

    // ------------------------------------------------------------------ file IO

    /// <summary>Parses a binary BYML document into its root node.</summary>
    public static Byml FromBinary(ReadOnlySpan<byte> data) => BymlFile.FromBinary(data).Root;

    /// <summary>Reads a binary BYML file.</summary>
    public static Byml FromFile(string path) => FromBinary(File.ReadAllBytes(path));

    /// <summary>Serializes as a root node.</summary>
    /// <param name="version">The BYML format version.</param>
    /// <param name="bigEndian">False writes little-endian.</param>
    public byte[] ToBinary(int version = BymlVersion.Default, bool bigEndian = false)
        => new BymlFile(this, version, bigEndian).Write();

    /// <summary>The writing counterpart of <see cref="FromFile"/>.</summary>
    public void ToFile(string path, int version = BymlVersion.Default, bool bigEndian = false)
        => File.WriteAllBytes(path, ToBinary(version, bigEndian));

    /// <summary>Parses the project's YAML form into a node.</summary>
    public static Byml FromYaml(string yaml) => BymlYaml.Read(yaml);

    /// <summary>Reads a YAML text file into a node.</summary>
    public static Byml FromYamlFile(string path) => FromYaml(File.ReadAllText(path));

    /// <summary>Writes this node as YAML text; the project's own format.</summary>
    /// <param name="anchors">Passed on to the YAML writer.</param>
    public string ToYaml(bool anchors = false) => BymlYaml.Write(this, anchors);

    /// <summary>The writing counterpart of <see cref="FromYamlFile"/>.</summary>
    public void ToYamlFile(string path, bool anchors = false) => File.WriteAllText(path, ToYaml(anchors));

    // -------------------------------------------------------------- factories

    /// <summary>Builds a map node; a dictionary given is taken as-is, anything else is copied.</summary>
    public static Byml Map(IDictionary<string, Byml>? entries = null)
        => new(BymlType.Map, (entries as Dictionary<string, Byml>)
               ?? new Dictionary<string, Byml>(entries ?? new Dictionary<string, Byml>(), StringComparer.Ordinal));

    /// <summary>
    /// A List is kept as-is, so later changes to the caller's list show in this node; any other
    /// sequence is copied, and null gives an empty array.
    /// </summary>
    public static Byml Array(IEnumerable<Byml>? entries = null)
        => new(BymlType.Array, entries as List<Byml> ?? (entries ?? System.Array.Empty<Byml>()).ToList());

    /// <summary>
    /// Wide is the default, so omitting it yields HashMap64; the key type is ulong either way, and
    /// the flag only picks the wire type.
    /// </summary>
    public static Byml HashMap(IDictionary<ulong, Byml>? entries = null, bool wide = true)
        => new(wide ? BymlType.HashMap64 : BymlType.HashMap32,
            entries as Dictionary<ulong, Byml> ?? new Dictionary<ulong, Byml>(entries ?? new Dictionary<ulong, Byml>()));

    /// <summary>
    /// Each overload fixes the wire type from the C# type, so 5 becomes Int and 5L becomes Int64;
    /// pick the overload that matches the intended width.
    /// </summary>
    public static Byml From(string value) => new(BymlType.String, value);
    public static Byml From(bool value) => new(BymlType.Bool, value);
    public static Byml From(int value) => new(BymlType.Int, value);
    public static Byml From(uint value) => new(BymlType.UInt, value);
    public static Byml From(long value) => new(BymlType.Int64, value);
    public static Byml From(ulong value) => new(BymlType.UInt64, value);
    public static Byml From(float value) => new(BymlType.Float, value);
    public static Byml From(double value) => new(BymlType.Double, value);
    public static Byml From(byte[] value) => new(BymlType.Binary, value);

    /// <summary>
    /// Stores the array and alignment as a value tuple; BinaryAlignment reads the alignment back,
    /// and plain Binary reports 0.
    /// </summary>
    public static Byml From(byte[] value, int alignment) => new(BymlType.BinaryAligned, (value, alignment));

    public static implicit operator Byml(string value) => From(value);
    public static implicit operator Byml(bool value) => From(value);
    public static implicit operator Byml(int value) => From(value);
    public static implicit operator Byml(uint value) => From(value);
    public static implicit operator Byml(long value) => From(value);
    public static implicit operator Byml(ulong value) => From(value);
    public static implicit operator Byml(float value) => From(value);
    public static implicit operator Byml(double value) => From(value);

    // ------------------------------------------------------------- Collections

    public bool IsMap => Type == BymlType.Map;
    public bool IsArray => Type == BymlType.Array;
    /// <summary>
    /// Covers both widths, so check Type when the width matters.
    /// </summary>
    public bool IsHashMap => Type is BymlType.HashMap32 or BymlType.HashMap64;
    public bool IsContainer => IsMap || IsArray || IsHashMap;

    /// <summary>
    /// Returns the live dictionary, not a copy, so edits through it change this node; map is keyed
    /// by ordinal string comparison when built from a non-Dictionary source.
    /// </summary>
    public IDictionary<string, Byml> AsMap => As<Dictionary<string, Byml>>(BymlType.Map);
    public IList<Byml> AsArray => As<List<Byml>>(BymlType.Array);

    /// <summary>
    /// Any ulong-keyed dictionary passes, so a HashMap32 node returns here too; the error names
    /// HashMap64 only because one type must be named.
    /// </summary>
    public IDictionary<ulong, Byml> AsHashMap
        => _value as Dictionary<ulong, Byml> ?? throw Wrong(BymlType.HashMap64);

    /// <summary>Element or entry count; 0 for scalars.</summary>
    public int Count => _value switch
    {
        Dictionary<string, Byml> map => map.Count,
        List<Byml> list => list.Count,
        Dictionary<ulong, Byml> hash => hash.Count,
        _ => 0,
    };

    /// <summary>Map entry. Null when this is not a map, or the key is absent.</summary>
    /// <remarks>
    /// Setting writes the entry through <see cref="AsMap"/>, so it does not
    /// change the type of this node. A null value stores <see cref="BymlType.Null"/>.
    /// </remarks>
    public Byml? this[string key]
    {
        // Absent keys and non-map nodes both yield null, so null cannot tell the two apart; a
        // stored null entry comes back as the Null node, not null.
        get => _value is Dictionary<string, Byml> map && map.TryGetValue(key, out var v) ? v : null;
        // Throws InvalidOperationException on a non-map node instead of converting it.
        set => AsMap[key] = value ?? Null;
    }

    /// <summary>Array element. Null when this is not an array, or the index is out of range.</summary>
    /// <remarks>Setting writes the element through <see cref="AsArray"/>.</remarks>
    public Byml? this[int index]
    {
        // Out-of-range and negative indexes give null on read, but the setter below throws for
        // them because it goes through the list indexer.
        get => _value is List<Byml> list && index >= 0 && index < list.Count ? list[index] : null;
        set => AsArray[index] = value ?? Null;
    }

    // -------------------------------------------------------------- Scalars

    /// <summary>Looks up a map entry; false when this is not a map or the key is absent.</summary>
    public bool TryGet(string key, [NotNullWhen(true)] out Byml? node)
        => (node = this[key]) is not null;

    /// <summary>
    /// True only for Null-typed nodes; an empty container or a missing lookup does not count.
    /// </summary>
    public bool IsNull => Type == BymlType.Null;

    public string String => As<string>(BymlType.String);
    public bool Bool => As<bool>(BymlType.Bool);
    public int Int => As<int>(BymlType.Int);
    public uint UInt => As<uint>(BymlType.UInt);
    public long Int64 => As<long>(BymlType.Int64);
    public ulong UInt64 => As<ulong>(BymlType.UInt64);
    public float Float => As<float>(BymlType.Float);
    public double Double => As<double>(BymlType.Double);

    /// <summary>
    /// BinaryAligned stores a (bytes, alignment) tuple, so the bytes are taken from its first slot;
    /// both kinds return the stored array itself.
    /// </summary>
    public byte[] Binary
        => _value switch
        {
            byte[] raw => raw,
            ITuple { Length: 2 } t when t[0] is byte[] raw && t[1] is int => raw,
            _ => throw Wrong(BymlType.Binary),
        };

    /// <summary>Alignment of <see cref="BymlType.BinaryAligned"/>; 0 for plain Binary.</summary>
    public int BinaryAlignment
        => _value is ITuple { Length: 2 } t && t[0] is byte[] && t[1] is int a ? a : 0;

    // ----------------------------------------------- Numeric widening views

    /// <summary>This node as a double, across the numeric wire types and Bool (0 or 1).</summary>
    /// <remarks>Null for container, string, binary and null nodes.</remarks>
    public double? AsNumber() => _value switch
    {
        int n => n,
        uint n => n,
        long n => n,
        ulong n => n,
        float n => n,
        double n => n,
        bool n => n ? 1 : 0,
        _ => null,
    };

    /// <summary>The string payload, or null when this is not a string node.</summary>
    /// <remarks>Unlike <see cref="String"/> this does not throw.</remarks>
    public string? AsString() => _value as string;

    /// <summary>
    /// Binary nodes print their length rather than content, so large blobs stay out of debug
    /// output.
    /// </summary>
    public override string ToString() => Type switch
    {
        BymlType.Map => $"Map({Count})",
        BymlType.Array => $"Array({Count})",
        BymlType.HashMap32 or BymlType.HashMap64 => $"HashMap({Count})",
        BymlType.Null => "null",
        BymlType.Binary or BymlType.BinaryAligned => $"Binary({Binary.Length})",
        _ => _value?.ToString() ?? "null",
    };

    /// <summary>
    /// Matches the exact boxed payload type, so an Int node read through Int64 or UInt throws
    /// rather than widening; use AsNumber to cross numeric types.
    /// </summary>
    private T As<T>(BymlType expected)
        => _value is T value ? value : throw Wrong(expected);

    private InvalidOperationException Wrong(BymlType expected) => new($"Node is {Type}, not {expected}.");
}
