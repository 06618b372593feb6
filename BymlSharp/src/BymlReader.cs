/*
 * Decodes a BYML document from a byte span into a tree of Byml nodes, then replays the writer's
 * layout against the same bytes to settle map entry order. Read checks the header, decodes both
 * string tables, and descends from the root through ReadNode, which dispatches by type to the map,
 * array, hash map and scalar readers. A shared Tables object carries the string tables, the cache
 * of decoded nodes and two running offsets that ReadNode updates on every call; ReadMap reads them
 * right after each child to order its entries. Every byte access goes through Cursor, which checks
 * bounds and applies the byte order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BymlSharp;

// Reads a BYML document in either byte order. A container at a given offset
// is decoded once, so every reference to it comes back as one shared Byml
// object, and map entries keep the order their values have in the file.
static class BymlReader
{
    const int HeaderSize = 16;
    const int ContainerHeaderSize = 4;

    public static BymlFile Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("Too short to be a BYML document.");
        }

        // The magic picks the byte order: BY means big-endian, YB little-endian, and anything else
        // is rejected before any multi-byte field is read.
        bool big = data[0] == (byte)'B' && data[1] == (byte)'Y';
        if (!big && !(data[0] == (byte)'Y' && data[1] == (byte)'B'))
        {
            throw new InvalidDataException("Not a BYML document: expected a YB or BY magic.");
        }

        var c = new Cursor(data, big);
        ushort version = c.ReadUInt16(2);
        if (!BymlVersion.IsSupported(version))
        {
            throw new InvalidDataException(
                $"Unsupported BYML version {version}; this reads 1 to 7.");
        }

        int hashOffset = c.ReadInt32(4);
        int stringOffset = c.ReadInt32(8);
        int rootOffset = c.ReadInt32(12);

        var tables = new Tables(ReadStringTable(c, hashOffset), ReadStringTable(c, stringOffset));
        // A root offset of 0 means an empty document, which becomes the Null node and skips the
        // replay below.
        var root = rootOffset == 0 ? Byml.Null : ReadNode(c, tables, rootOffset, TypeAt(c, rootOffset));

        // Walk the tree in the writer's placement order against the source
        // bytes, starting after the string tables; the walk puts map entries
        // into the order in which their values are laid out.
        if (root.IsContainer)
        {
            // The later of the two table ends is taken because either table may come second in the
            // file; an absent table contributes 0, and the header size is the floor.
            var tableEnds = Math.Max(TableEnd(c, hashOffset), TableEnd(c, stringOffset));
            int start = Math.Max(tableEnds, HeaderSize);
            var replay = new Replay(big);
            // Rounds up to a multiple of 4, e.g. 0x2D becomes 0x30, since the writer aligns the
            // first node. Walk's result is not used; a failed walk leaves maps in the order
            // ReadMap gave them.
            replay.Walk(data, root, (start + 3) & ~3);
        }

        return new BymlFile(root, version, big);
    }

    // End of a string table, given where it starts; 0 when there is no table.
    static int TableEnd(in Cursor c, int offset) =>
        offset == 0 ? 0 : offset + c.ReadInt32(offset + 4 + CountAt(c, offset) * 4);

    /// <summary>
    /// A container's first byte is its type tag, so the root's type is read from the node itself.
    /// </summary>
    static BymlType TypeAt(in Cursor c, int offset) => (BymlType)c.ReadByte(offset);

    /// <summary>
    /// The element count is the 24-bit field that follows the type byte.
    /// </summary>
    static int CountAt(in Cursor c, int offset) => c.ReadUInt24(offset + 1);

    static string[] ReadStringTable(in Cursor c, int offset)
    {
        if (offset == 0)
        {
            return Array.Empty<string>();
        }

        var count = CountAt(c, offset);
        if (count == 0)
        {
            return Array.Empty<string>();
        }

        // Checks the whole offset array up front, count + 1 entries including the end entry, so a
        // truncated table throws before any string is decoded.
        _ = c.Slice(offset + 4, (count + 1) * 4);
        var strings = new string[count];
        for (var i = 0; i < count; i++)
        {
            // String offsets are relative to the table start, and string i ends where string i + 1
            // begins.
            var start = offset + c.ReadInt32(offset + 4 + i * 4);
            var end = offset + c.ReadInt32(offset + 4 + (i + 1) * 4);
            // An end before its start is clamped to a zero length, which yields an empty string
            // rather than an exception.
            var bytes = c.Slice(start, Math.Max(end - start, 0));
            // Strings are NUL-terminated and occasionally carry padding after
            // the terminator; keep only what precedes it.
            var nul = bytes.IndexOf((byte)0);
            strings[i] = Encoding.UTF8.GetString(nul >= 0 ? bytes[..nul] : bytes);
        }

        return strings;
    }

    sealed class Tables
    {
        public Tables(string[] keys, string[] strings)
        {
            Keys = keys;
            Strings = strings;
            // Keyed by type as well as offset, so the same offset read as two different types
            // gives two separate nodes.
            Nodes = new Dictionary<(int, BymlType), Byml>();
            // int.MaxValue stands for "no out-of-line value seen yet", so Math.Min leaves it
            // unchanged until a real offset arrives.
            FirstValue = int.MaxValue;
            LastNodeFirstValue = int.MaxValue;
        }

        public string[] Keys { get; }
        public string[] Strings { get; }

        // Decoded nodes by (value, type): a node at an offset is decoded
        // once, so every reference to it becomes the same object.
        public Dictionary<(int Value, BymlType Type), Byml> Nodes { get; }

        // FirstValue is the lowest value offset read so far within the
        // current container; LastNodeFirstValue is that offset for the node
        // read last.
        public int FirstValue { get; set; }
        public int LastNodeFirstValue { get; set; }
    }

    static Byml ReadNode(in Cursor c, Tables t, int value, BymlType type)
    {
        bool container = type is BymlType.HashMap32 or BymlType.HashMap64 or BymlType.Array or BymlType.Map;

        if (container)
        {
            // A cache hit gives no ceiling, so ReadMap falls back to comparing such an entry by
            // key.
            if (t.Nodes.TryGetValue((value, type), out var cached))
            {
                t.LastNodeFirstValue = int.MaxValue;
                return cached;
            }

            // The cache entry is stored only after decoding finishes, so a container that refers
            // to itself is not caught by the cache and recurses until this check throws.
            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            {
                throw new InvalidDataException(
                    $"BYML containers are nested too deeply at 0x{value:X}.");
            }

            // Saves the enclosing container's minimum and starts a fresh one, so the value
            // recorded below covers only this container. Example: the enclosing minimum is 0x200
            // and the children sit at 0x180 and 0x1C0; the node's ceiling becomes 0x180 and the
            // enclosing minimum drops to 0x180.
            var enclosingFirstValue = t.FirstValue;
            t.FirstValue = int.MaxValue;
            var node = ReadValue(c, t, value, type);
            t.Nodes[(value, type)] = node;
            t.LastNodeFirstValue = t.FirstValue;
            t.FirstValue = Math.Min(enclosingFirstValue, t.FirstValue);
            return node;
        }

        // Types that IsInline reports are decoded directly and neither lower FirstValue nor leave
        // a ceiling.
        if (BymlWriter.IsInline(type))
        {
            t.LastNodeFirstValue = int.MaxValue;
            return ReadValue(c, t, value, type);
        }

        // For other scalars the value is an offset to out-of-line data, so it becomes both this
        // node's ceiling and a candidate for the container's minimum. The cache makes a scalar
        // shared by several entries a single object.
        t.LastNodeFirstValue = value;
        t.FirstValue = Math.Min(t.FirstValue, value);
        if (!t.Nodes.TryGetValue((value, type), out var scalar))
        {
            t.Nodes[(value, type)] = scalar = ReadValue(c, t, value, type);
        }

        return scalar;
    }

    static Byml ReadValue(in Cursor c, Tables t, int value, BymlType type) => type switch
    {
        BymlType.Map => ReadMap(c, t, value),
        BymlType.Array => ReadArray(c, t, value),
        BymlType.HashMap32 => ReadHashMap(c, t, value, wide: false),
        BymlType.HashMap64 => ReadHashMap(c, t, value, wide: true),
        BymlType.String => Byml.Of(type, value >= 0 && value < t.Strings.Length ? t.Strings[value] : string.Empty),
        BymlType.Binary or BymlType.BinaryAligned => ReadBinary(c, value, type),
        BymlType.Bool => Byml.Of(type, value != 0),
        BymlType.Int => Byml.Of(type, value),
        BymlType.UInt => Byml.Of(type, unchecked((uint)value)),
        BymlType.Float => Byml.Of(type, BitConverter.Int32BitsToSingle(value)),
        BymlType.Int64 => Byml.Of(type, c.ReadInt64(value)),
        BymlType.UInt64 => Byml.Of(type, unchecked((ulong)c.ReadInt64(value))),
        BymlType.Double => Byml.Of(type, BitConverter.Int64BitsToDouble(c.ReadInt64(value))),
        BymlType.None or BymlType.Null => Byml.Null,
        _ => throw new InvalidDataException($"Unsupported BYML node type 0x{(byte)type:X2}."),
    };

    /// <summary>
    /// A plain binary is a 32-bit size followed by the payload; an aligned binary has a size, then
    /// an alignment, then the payload at offset + 8. ToArray copies the bytes so the node does not
    /// depend on the caller's span.
    /// </summary>
    static Byml ReadBinary(in Cursor c, int offset, BymlType type)
    {
        var size = c.ReadInt32(offset);
        if (type == BymlType.BinaryAligned)
        {
            return Byml.Of(type, (c.Slice(offset + 8, size).ToArray(), c.ReadInt32(offset + 4)));
        }

        return Byml.Of(BymlType.Binary, c.Slice(offset + 4, size).ToArray());
    }

    static Byml ReadMap(in Cursor c, Tables t, int offset)
    {
        var count = CountAt(c, offset);
        // Bounds-checks all 8-byte entries at once; each holds a 24-bit key index, a type byte and
        // a 32-bit value.
        _ = c.Slice(offset + ContainerHeaderSize, count * 8);
        var entries = new (string Key, BymlType Type, int Value)[count];
        for (var i = 0; i < count; i++)
        {
            var at = offset + ContainerHeaderSize + i * 8;
            var keyIndex = c.ReadUInt24(at);
            // A key index outside the key table gives a name such as "<7>" instead of throwing.
            var key = keyIndex >= 0 && keyIndex < t.Keys.Length ? t.Keys[keyIndex] : $"<{keyIndex}>";
            entries[i] = (key, (BymlType)c.ReadByte(at + 3), c.ReadInt32(at + 4));
        }

        var values = new Byml[count];
        var ceilings = new int[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = ReadNode(c, t, entries[i].Value, entries[i].Type);
            // The ceiling must be read right after each ReadNode, because the next call overwrites
            // LastNodeFirstValue.
            ceilings[i] = t.LastNodeFirstValue;
        }

        // Entries whose values live out of line are put in the order of their
        // values in the file: containers and other out-of-line values are each
        // sorted by offset, then merged, comparing a container by the lowest
        // offset it holds or, when it holds none, by key.
        var outOfLine = Enumerable.Range(0, count).Where(i => !BymlWriter.IsInline(entries[i].Type)).ToArray();
        var containers = outOfLine.Where(i => entries[i].Type is BymlType.HashMap32 or BymlType.HashMap64 or BymlType.Array or BymlType.Map)
            .OrderBy(i => entries[i].Value).ToArray();
        var scalars = outOfLine.Where(i => entries[i].Type is not (BymlType.HashMap32 or BymlType.HashMap64 or BymlType.Array or BymlType.Map))
            .OrderBy(i => entries[i].Value).ToArray();

        var sequence = new List<int>(outOfLine.Length);
        var i1 = 0;
        var i2 = 0;
        while (i1 < containers.Length || i2 < scalars.Length)
        {
            // Example: a container whose lowest inner offset is 0x140 and a scalar at 0x120 give
            // the scalar first, since 0x140 is not below 0x120. Once the scalars run out, the
            // remaining containers follow in offset order.
            var takeContainer = i2 == scalars.Length
                || (i1 < containers.Length
                    && (ceilings[containers[i1]] != int.MaxValue
                        ? ceilings[containers[i1]] < entries[scalars[i2]].Value
                        : string.CompareOrdinal(entries[containers[i1]].Key, entries[scalars[i2]].Key) < 0));
            sequence.Add(takeContainer ? containers[i1++] : scalars[i2++]);
        }

        // Inline entries stay at their original index, and only the positions held by out-of-line
        // entries are refilled, in the merged order.
        var slots = Enumerable.Range(0, count).ToArray();
        for (var i = 0; i < outOfLine.Length; i++)
        {
            slots[outOfLine[i]] = sequence[i];
        }

        var result = new Dictionary<string, Byml>(count, StringComparer.Ordinal);
        foreach (var slot in slots)
        {
            // A duplicate key overwrites the earlier value, so the map can hold fewer entries than
            // count.
            result[entries[slot].Key] = values[slot];
        }

        return Byml.Of(BymlType.Map, result);
    }

    static Byml ReadArray(in Cursor c, Tables t, int offset)
    {
        var count = CountAt(c, offset);
        var types = offset + ContainerHeaderSize;
        // Type bytes, one per element, are padded to 4 bytes before the value array starts; a
        // count of 5 puts the values 8 bytes after the types.
        var indexes = types + ((count + 3) & ~3);
        _ = c.Slice(indexes, count * 4);
        var array = new List<Byml>(count);
        for (var i = 0; i < count; i++)
        {
            array.Add(ReadNode(c, t, c.ReadInt32(indexes + i * 4), (BymlType)c.ReadByte(types + i)));
        }

        return Byml.Of(BymlType.Array, array);
    }

    static Byml ReadHashMap(in Cursor c, Tables t, int offset, bool wide)
    {
        var count = CountAt(c, offset);
        var entrySize = wide ? 12 : 8;
        // Covers the fixed-size entries and the trailing type bytes, one per entry; three narrow
        // entries need 3 * 8 + 3 = 27 bytes.
        _ = c.Slice(offset + ContainerHeaderSize, (entrySize + 1) * count);
        var result = new Dictionary<ulong, Byml>(count);
        var entries = offset + ContainerHeaderSize;
        var types = entries + entrySize * count;
        for (var i = 0; i < count; i++)
        {
            var at = entries + i * entrySize;
            // Wide hash maps have 8-byte keys with the value at +8; narrow ones have 4-byte keys
            // with the value at +4.
            var key = wide ? unchecked((ulong)c.ReadInt64(at)) : c.ReadUInt32(at);
            var value = c.ReadInt32(at + (wide ? 8 : 4));
            result[key] = ReadNode(c, t, value, (BymlType)c.ReadByte(types + i));
        }

        return Byml.Of(wide ? BymlType.HashMap64 : BymlType.HashMap32, result);
    }

    // Walks the tree in the writer's placement order without writing
    // anything and checks each out-of-line value against the source bytes.
    // For a map, the entries are tried in turn until one matches at the
    // current position; when the matching order differs from the map's own,
    // the map is rebuilt in that order.
    sealed class Replay
    {
        readonly bool _big;
        /// <summary>
        /// Visited containers are compared by reference, so only the very same shared object is
        /// skipped, not an equal copy. _visitOrder records the order in which they were marked, so
        /// a failed attempt can unmark them.
        /// </summary>
        readonly HashSet<Byml> _visited;
        readonly List<Byml> _visitOrder;
        /// <summary>
        /// _position is the offset at which the writer would place the next out-of-line value.
        /// </summary>
        int _position;

        public Replay(bool big)
        {
            _big = big;
            _visited = new HashSet<Byml>(ReferenceEqualityComparer.Instance);
            _visitOrder = new List<Byml>();
        }

        public bool Walk(ReadOnlySpan<byte> data, Byml root, int start)
        {
            _position = start;
            return Container(data, root);
        }

        bool Container(ReadOnlySpan<byte> data, Byml node)
        {
            if (!_visited.Add(node))
            {
                // Shared: already laid out, or in progress.
                return true;
            }

            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            {
                throw new InvalidDataException("BYML containers are nested too deeply.");
            }

            _visitOrder.Add(node);
            if (node.IsMap)
            {
                return Map(data, node);
            }

            foreach (var child in BymlWriter.PlacementOrder(node))
            {
                if (!Child(data, child))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An inline child takes no space in the data area, so it always matches.
        /// </summary>
        bool Child(ReadOnlySpan<byte> data, Byml child) =>
            child.IsContainer ? Container(data, child)
            : BymlWriter.IsInline(child.Type) || Value(data, child);

        bool Map(ReadOnlySpan<byte> data, Byml node)
        {
            var entries = node.AsMap.ToList();
            var outOfLine = Enumerable.Range(0, entries.Count)
                .Where(i => !BymlWriter.IsInline(entries[i].Value.Type))
                .ToArray();
            var remaining = outOfLine.Select(i => entries[i]).ToList();
            var chosen = new List<KeyValuePair<string, Byml>>(outOfLine.Length);
            // Greedy matching: each round takes the first remaining entry whose value matches at
            // the current position. If none matches, this map fails, and the caller undoes its own
            // attempt.
            while (remaining.Count > 0)
            {
                int picked = -1;
                for (var i = 0; i < remaining.Count; i++)
                {
                    var mark = _position;
                    var orderMark = _visitOrder.Count;
                    if (Child(data, remaining[i].Value))
                    {
                        picked = i;
                        break;
                    }

                    // Undoes a failed attempt: restores the position and unmarks every container
                    // first visited during it, so a later attempt can lay them out again.
                    _position = mark;
                    for (var u = _visitOrder.Count - 1; u >= orderMark; u--)
                    {
                        _visited.Remove(_visitOrder[u]);
                    }

                    _visitOrder.RemoveRange(orderMark, _visitOrder.Count - orderMark);
                }

                if (picked < 0)
                {
                    return false;
                }

                chosen.Add(remaining[picked]);
                remaining.RemoveAt(picked);
            }

            // When the matched order equals the map's own order, the map is left as it is.
            if (outOfLine.Select((slot, i) => entries[slot].Key == chosen[i].Key).All(same => same))
            {
                return true;
            }

            for (var i = 0; i < outOfLine.Length; i++)
            {
                entries[outOfLine[i]] = chosen[i];
            }

            var map = node.AsMap;
            // The map is cleared and refilled so that its enumeration follows the rebuilt entry
            // list; inline entries keep their original slots.
            map.Clear();
            foreach (var (key, value) in entries)
            {
                map.Add(key, value);
            }

            return true;
        }

        bool Value(ReadOnlySpan<byte> data, Byml node)
        {
            var at = _position;
            switch (node.Type)
            {
                case BymlType.Binary or BymlType.BinaryAligned:
                    var lengthGap = 4;
                    if (node.Type == BymlType.BinaryAligned)
                    {
                        lengthGap = 8;
                        var alignment = node.BinaryAlignment;
                        if (alignment > 1)
                        {
                            var payload = at + lengthGap;
                            // The payload must start on a multiple of the alignment. Example: at
                            // 0x34 with alignment 16 gives a payload at 0x3C, rounded up to 0x40,
                            // so the node starts at 0x38.
                            at = ((payload + alignment - 1) / alignment) * alignment - lengthGap;
                        }
                    }

                    var bytes = node.Binary;
                    // Also makes sure there are at least lengthGap bytes at the node start, so the
                    // length read below stays in range.
                    if (at + lengthGap + bytes.Length > data.Length)
                    {
                        return false;
                    }

                    var length = _big
                        ? BinaryPrimitives.ReadInt32BigEndian(data.Slice(at))
                        : BinaryPrimitives.ReadInt32LittleEndian(data.Slice(at));
                    if (length != bytes.Length || !data.Slice(at + lengthGap, length).SequenceEqual(bytes))
                    {
                        return false;
                    }

                    _position = at + lengthGap + length;
                    return true;

                case BymlType.Int64 or BymlType.UInt64 or BymlType.Double:
                    // 8-byte values are aligned to 4 bytes; for example, 0x3A becomes 0x3C.
                    at = (at + 3) & ~3;
                    if (at + 8 > data.Length)
                    {
                        return false;
                    }

                    var read = _big
                        ? BinaryPrimitives.ReadInt64BigEndian(data.Slice(at))
                        : BinaryPrimitives.ReadInt64LittleEndian(data.Slice(at));
                    // Raw bits are compared, so a Double matches only the exact bit pattern that
                    // was read, including the sign of zero and NaN payloads.
                    var written = node.Type switch
                    {
                        BymlType.Int64 => node.Int64,
                        BymlType.UInt64 => unchecked((long)node.UInt64),
                        _ => BitConverter.DoubleToInt64Bits(node.Double),
                    };
                    if (read != written)
                    {
                        return false;
                    }

                    _position = at + 8;
                    return true;

                default:
                    // Any other type fails the match, so the entry is not chosen at this position.
                    return false;
            }
        }
    }

    readonly ref struct Cursor
    {
        readonly ReadOnlySpan<byte> _data;
        readonly bool _big;

        public Cursor(ReadOnlySpan<byte> data, bool big)
        {
            _data = data;
            _big = big;
        }

        public byte ReadByte(int at) => At(at, 1)[0];

        public ushort ReadUInt16(int at) =>
            _big ? BinaryPrimitives.ReadUInt16BigEndian(At(at, 2)) : BinaryPrimitives.ReadUInt16LittleEndian(At(at, 2));

        public int ReadInt32(int at) =>
            _big ? BinaryPrimitives.ReadInt32BigEndian(At(at, 4)) : BinaryPrimitives.ReadInt32LittleEndian(At(at, 4));

        public uint ReadUInt32(int at) => unchecked((uint)ReadInt32(at));

        /// <summary>
        /// Big-endian puts the first byte highest: bytes 01 02 03 give 0x010203, while
        /// little-endian gives 0x030201.
        /// </summary>
        public int ReadUInt24(int at)
        {
            var bytes = At(at, 3);
            return _big
                ? unchecked((int)(((uint)bytes[0] << 16) | ((uint)bytes[1] << 8) | bytes[2]))
                : unchecked((int)(((uint)bytes[2] << 16) | ((uint)bytes[1] << 8) | bytes[0]));
        }

        public long ReadInt64(int at) =>
            _big ? BinaryPrimitives.ReadInt64BigEndian(At(at, 8)) : BinaryPrimitives.ReadInt64LittleEndian(At(at, 8));

        public ReadOnlySpan<byte> Slice(int at, int length) => At(at, length);

        ReadOnlySpan<byte> At(int at, int length)
        {
            // Writing the check as at > length of data - length avoids the overflow that at +
            // length could cause near int.MaxValue; a negative offset or length throws as well.
            if (at < 0 || length < 0 || at > _data.Length - length)
            {
                throw new InvalidDataException(
                    $"BYML node runs past the end of the document: {length} bytes at 0x{at:X}.");
            }

            return _data.Slice(at, length);
        }
    }
}
