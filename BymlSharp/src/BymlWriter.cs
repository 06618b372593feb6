/*
 * Serializes a Byml tree into a byte array made of a 16-byte header, a key table, a string table,
 * then the out-of-line leaf values and finally the containers. Write first gathers every map key
 * and string value into ordinal sorted sets, so a string's table index is its sorted position.
 * WriteValues then places each non-inline leaf and records its offset. WriteContainer writes
 * container bodies, filling each 32-bit slot with an inline value, a leaf offset from that map, or
 * the offset of a child container written after the parent's body. The header fields are set last,
 * once the offsets are known, and Buffer applies the chosen endianness to every multi-byte write.
 */
using System.Text;

namespace BymlSharp;

/// <summary>Serializes <see cref="Byml"/> documents to BYML.</summary>
internal static class BymlWriter
{
    /// <summary>
    /// Two magic bytes, a 16-bit version and three 32-bit offsets at 4, 8 and 12.
    /// </summary>
    const int HeaderSize = 16;
    /// <summary>
    /// One type byte plus a 24-bit count; also the alignment unit for tables, containers and most
    /// out-of-line values.
    /// </summary>
    const int ContainerHeaderSize = 4;

    /// <summary>Serializes a document with ordinally sorted key and string tables.</summary>
    /// <remarks>
    /// <para>
    /// <paramref name="shareIdenticalContainers"/> additionally writes structurally equal
    /// containers once; otherwise only a container instance that is referenced more than once
    /// is shared.
    /// </para>
    /// </remarks>
    public static byte[] Write(Byml root, int version, bool bigEndian, bool shareIdenticalContainers = false)
    {
        // The sets drop duplicates, so each distinct key or string gets exactly one table entry.
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        var strings = new SortedSet<string>(StringComparer.Ordinal);
        Collect(root, keys, strings);
        string[] keyValues = [.. keys];
        string[] stringValues = [.. strings];
        var keyIndex = Index(keyValues);
        var stringIndex = Index(stringValues);

        var buffer = new Buffer(bigEndian);
        // Placeholder zeros; the header is filled in at the end, when the table and root offsets
        // are known.
        buffer.Reserve(HeaderSize);
        // Either table offset stays 0 when its table has no entries.
        int hashOffset = WriteStringTable(buffer, keyValues);
        int stringOffset = WriteStringTable(buffer, stringValues);

        // Chooses what counts as "the same container": with ContentComparer, distinct but equal
        // containers collapse into one entry in both the visited set and the placed map, so they
        // are written once.
        IEqualityComparer<Byml> identity = shareIdenticalContainers
            ? ContentComparer.Instance
            : ReferenceEqualityComparer.Instance;
        int rootOffset = 0;
        if (root.IsContainer)
        {
            buffer.Align(ContainerHeaderSize);
            // Leaf offsets are always keyed by instance, even when containers are shared by
            // content.
            var placedValues = new Dictionary<Byml, int>(ReferenceEqualityComparer.Instance);
            // All leaves go before any container, so the root body starts after the last leaf.
            WriteValues(buffer, root, placedValues, new HashSet<Byml>(identity));
            buffer.Align(ContainerHeaderSize);
            rootOffset = buffer.Length;
            // Placed starts empty and the root is not added to it.
            WriteContainer(buffer, root, new(keyIndex, stringIndex, placedValues, new Dictionary<Byml, int>(identity)));
        }
        else if (!root.IsNull)
        {
            // A null root writes nothing after the tables and leaves the root offset at 0.
            throw new InvalidOperationException($"A BYML document's root must be a container or null, not {root.Type}.");
        }

        // "BY" marks a big-endian file, "YB" a little-endian one.
        buffer.SetU8(0, bigEndian ? (byte)'B' : (byte)'Y');
        buffer.SetU8(1, bigEndian ? (byte)'Y' : (byte)'B');
        // Only the low 16 bits of the version are stored.
        buffer.SetU16(2, (ushort)version);
        buffer.SetI32(4, hashOffset);
        buffer.SetI32(8, stringOffset);
        buffer.SetI32(12, rootOffset);
        return buffer.ToArray();
    }

    /// <summary>
    /// Maps each string to its array position; the input comes from a set, so there are no
    /// duplicate keys.
    /// </summary>
    static Dictionary<string, int> Index(string[] values)
    {
        var index = new Dictionary<string, int>(values.Length, StringComparer.Ordinal);
        for (int i = 0; i < values.Length; i++)
            index[values[i]] = i;
        return index;
    }

    /// <summary>
    /// Hash-map keys are numbers, not table strings, so only their children are walked; non-string
    /// leaves add nothing.
    /// </summary>
    static void Collect(Byml node, SortedSet<string> keys, SortedSet<string> strings)
    {
        switch (node.Type)
        {
            case BymlType.Map:
                foreach (var (key, child) in node.AsMap)
                {
                    keys.Add(key);
                    Collect(child, keys, strings);
                }
                break;
            case BymlType.Array:
                foreach (var child in node.AsArray)
                    Collect(child, keys, strings);
                break;
            case BymlType.HashMap64:
            case BymlType.HashMap32:
                foreach (var child in node.AsHashMap.Values)
                    Collect(child, keys, strings);
                break;
            case BymlType.String:
                strings.Add(node.String);
                break;
        }
    }

    /// <summary>
    /// Layout: header, count + 1 offsets measured from the table start, then NUL-terminated UTF-8
    /// strings. For ["a", "bc"], end starts at 4 + 3 * 4 = 16 and the offsets written are 16, 18
    /// and 21, the last marking the end of the final string. Returns the table's start offset.
    /// </summary>
    static int WriteStringTable(Buffer buffer, string[] values)
    {
        if (values.Length == 0) return 0;
        buffer.Align(ContainerHeaderSize);
        int offset = buffer.Length;
        AddHeader(buffer, BymlType.StringTable, values.Length);
        int end = ContainerHeaderSize + (values.Length + 1) * 4;
        buffer.AddI32(end);
        foreach (string value in values)
            buffer.AddI32(end += Encoding.UTF8.GetByteCount(value) + 1);
        foreach (string value in values)
        {
            buffer.AddBytes(Encoding.UTF8.GetBytes(value));
            buffer.AddU8(0);
        }
        buffer.Align(ContainerHeaderSize);
        return offset;
    }

    /// <summary>
    /// The count occupies three bytes, so only its low 24 bits are stored.
    /// </summary>
    static void AddHeader(Buffer buffer, BymlType type, int count)
    {
        buffer.AddU8((byte)type);
        buffer.AddU24(count);
    }

    /// <summary>Order in which a container's children are placed; hash maps by ascending key.</summary>
    internal static IEnumerable<Byml> PlacementOrder(Byml node) => node.Type switch
    {
        BymlType.Array => node.AsArray,
        BymlType.Map => node.AsMap.Values,
        _ => node.AsHashMap.OrderBy(e => e.Key).Select(e => e.Value),
    };

    /// <summary>
    /// Placement order here does not have to match WriteContainer's slot order, because slots look
    /// leaves up by instance.
    /// </summary>
    static void WriteValues(Buffer buffer, Byml node, Dictionary<Byml, int> offsets, HashSet<Byml> visited)
    {
        // Add fails for a container already seen under the chosen comparer, so its leaves are not
        // written twice.
        if (!visited.Add(node))
            return;
        foreach (var child in PlacementOrder(node))
        {
            if (child.IsContainer)
            {
                WriteValues(buffer, child, offsets, visited);
                continue;
            }
            if (IsInline(child.Type))
                continue;
            // Aligned binary is padded so its payload, which follows two 4-byte fields, starts on
            // the requested boundary: at Length 20 with alignment 16, the node starts at 24 and
            // the payload at 32. Plain binary gets no padding; the 64-bit values are aligned to 4.
            if (child.Type == BymlType.BinaryAligned)
                buffer.AlignPayload(8, child.BinaryAlignment);
            else if (child.Type != BymlType.Binary)
                buffer.Align(ContainerHeaderSize);
            offsets[child] = buffer.Length;
            WriteOutOfLine(buffer, child);
        }
    }

    /// <summary>
    /// Writes the node's body at the current Length. Child containers are only staged, so their
    /// bodies follow the parent's body instead of interleaving with it.
    /// </summary>
    static void WriteContainer(Buffer buffer, Byml node, Placement placement)
    {
        var staged = new List<(int At, Byml Child)>();
        void WriteChild(Byml child, int patchAt)
        {
            if (Inline(buffer, child, placement.Strings, patchAt))
                return;
            if (child.IsContainer)
            {
                staged.Add((patchAt, child));
                return;
            }
            // Out-of-line leaves were placed by WriteValues, so their offsets are already known.
            buffer.SetI32(patchAt, placement.Values[child]);
        }
        switch (node.Type)
        {
            case BymlType.Array:
            {
                var items = node.AsArray;
                // Array layout: header, one type byte per item, padding to 4, then one 32-bit slot
                // per item; with 3 items the slots start at relative offset 8.
                AddHeader(buffer, BymlType.Array, items.Count);
                foreach (var item in items)
                    buffer.AddU8((byte)item.Type);
                buffer.Align(ContainerHeaderSize);
                for (int i = 0; i < items.Count; i++)
                {
                    int offset = buffer.Length;
                    buffer.AddI32(0);
                    WriteChild(items[i], offset);
                }
                break;
            }
            case BymlType.Map:
            {
                // Entries are written in ordinal key order, eight bytes each: a 24-bit key index,
                // a type byte and a 32-bit slot.
                var entries = node.AsMap.OrderBy(e => e.Key, StringComparer.Ordinal).ToList();
                AddHeader(buffer, BymlType.Map, entries.Count);
                var patchAt = new Dictionary<string, int>(entries.Count, StringComparer.Ordinal);
                foreach (var (key, child) in entries)
                {
                    buffer.AddU24(placement.Keys[key]);
                    buffer.AddU8((byte)child.Type);
                    patchAt[key] = buffer.Length;
                    buffer.AddI32(0);
                }
                // Slots are found by key, so children are staged in the map's enumeration order,
                // not the sorted order.
                foreach (var (key, child) in node.AsMap)
                    WriteChild(child, patchAt[key]);
                break;
            }
            case BymlType.HashMap32:
            case BymlType.HashMap64:
            {
                // Entries are sorted by key; each is the key (8 bytes for HashMap64, 4 for
                // HashMap32) followed by a slot, and all the type bytes come after the last entry.
                var entries = node.AsHashMap.OrderBy(e => e.Key).ToList();
                AddHeader(buffer, node.Type, entries.Count);
                bool sixtyFourBit = node.Type == BymlType.HashMap64;
                for (int i = 0; i < entries.Count; i++)
                {
                    var (hash, child) = entries[i];
                    if (sixtyFourBit)
                        buffer.AddI64((long)hash);
                    else
                        buffer.AddI32(unchecked((int)(uint)hash));
                    int offset = buffer.Length;
                    buffer.AddI32(0);
                    WriteChild(child, offset);
                }
                foreach (var (_, child) in entries)
                    buffer.AddU8((byte)child.Type);
                buffer.Align(ContainerHeaderSize);
                break;
            }
            default:
                throw new InvalidOperationException($"{node.Type} is not a container.");
        }
        // Staged children are handled in the order their slots were filled.
        foreach (var (patchAt, child) in staged)
        {
            if (placement.Placed.TryGetValue(child, out int existing))
            {
                // Container already written; every reference points there.
                buffer.SetI32(patchAt, existing);
                continue;
            }
            // The offset is recorded in Placed before recursing, so any later reference to an
            // equal container, including one inside this child, reuses it.
            buffer.Align(ContainerHeaderSize);
            buffer.SetI32(patchAt, buffer.Length);
            placement.Placed.Add(child, buffer.Length);
            WriteContainer(buffer, child, placement);
        }
    }

    /// <summary>
    /// These types fit in a 32-bit slot; Inline must handle exactly the same set, and every other
    /// non-container type must be handled by WriteOutOfLine.
    /// </summary>
    internal static bool IsInline(BymlType type) => type
        is BymlType.None
        or BymlType.String
        or BymlType.Bool
        or BymlType.Int
        or BymlType.Float
        or BymlType.UInt
        or BymlType.Null;

    /// <summary>
    /// Returns false for containers and out-of-line types so WriteChild can handle them. UInt and
    /// Float are stored as their raw 32-bit patterns; None and Null as 0.
    /// </summary>
    static bool Inline(Buffer buffer, Byml node, Dictionary<string, int> strings, int patchAt)
    {
        switch (node.Type)
        {
            case BymlType.String:
                buffer.SetI32(patchAt, strings[node.String]);
                return true;
            case BymlType.Bool:
                buffer.SetI32(patchAt, node.Bool ? 1 : 0);
                return true;
            case BymlType.Int:
                buffer.SetI32(patchAt, node.Int);
                return true;
            case BymlType.UInt:
                buffer.SetI32(patchAt, unchecked((int)node.UInt));
                return true;
            case BymlType.Float:
                buffer.SetI32(patchAt, BitConverter.SingleToInt32Bits(node.Float));
                return true;
            case BymlType.None:
            case BymlType.Null:
                buffer.SetI32(patchAt, 0);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The caller has already applied any alignment. Binary is a 4-byte length then the bytes;
    /// aligned binary adds a 4-byte alignment field before the bytes.
    /// </summary>
    static void WriteOutOfLine(Buffer buffer, Byml node)
    {
        switch (node.Type)
        {
            case BymlType.Int64:
                buffer.AddI64(node.Int64);
                break;
            case BymlType.UInt64:
                buffer.AddI64(unchecked((long)node.UInt64));
                break;
            case BymlType.Double:
                buffer.AddI64(BitConverter.DoubleToInt64Bits(node.Double));
                break;
            case BymlType.Binary:
                buffer.AddI32(node.Binary.Length);
                buffer.AddBytes(node.Binary);
                break;
            case BymlType.BinaryAligned:
                buffer.AddI32(node.Binary.Length);
                buffer.AddI32(node.BinaryAlignment);
                buffer.AddBytes(node.Binary);
                break;
            default:
                // Reached for types that are neither inline nor out-of-line.
                throw new InvalidOperationException($"{node.Type} is not written out of line.");
        }
    }

    /// <summary>
    /// Structural equality and hashing for BYML nodes, used to write containers that compare
    /// equal only once.
    /// </summary>
    internal sealed class ContentComparer : IEqualityComparer<Byml>
    {
        /// <summary>
        /// The comparer is stateless, so one shared instance serves all writes.
        /// </summary>
        public static readonly ContentComparer Instance = new();

        public bool Equals(Byml? a, Byml? b)
        {
            if (ReferenceEquals(a, b))
                return true;
            // Type and Count must match before children are compared, so the per-entry checks
            // below only need to look one way.
            if (a is null || b is null || a.Type != b.Type || a.Count != b.Count)
                return false;
            // Maps and hash maps compare by key lookup, so entry order is ignored; arrays compare
            // pairwise in order; binaries compare alignment and bytes; other leaves compare their
            // Value.
            return a.Type switch
            {
                BymlType.Map => a.AsMap.All(e => b.AsMap.TryGetValue(e.Key, out var other) && Equals(e.Value, other)),
                BymlType.Array => a.AsArray.Zip(b.AsArray).All(p => Equals(p.First, p.Second)),
                BymlType.HashMap32 or BymlType.HashMap64 =>
                    a.AsHashMap.All(e => b.AsHashMap.TryGetValue(e.Key, out var other) && Equals(e.Value, other)),
                BymlType.Binary or BymlType.BinaryAligned =>
                    a.BinaryAlignment == b.BinaryAlignment && a.Binary.AsSpan().SequenceEqual(b.Binary),
                _ => Equals(a.Value, b.Value),
            };
        }

        /// <summary>
        /// Must agree with Equals: equal nodes have the same Type, Count and children, so they hash
        /// alike.
        /// </summary>
        public int GetHashCode(Byml node)
        {
            var hash = new HashCode();
            hash.Add(node.Type);
            hash.Add(node.Count);
            switch (node.Type)
            {
                // Map entries are hashed in sorted key order so two maps with the same entries in
                // different insertion order hash alike.
                case BymlType.Map:
                    // Order-independent, as map keys are written sorted.
                    foreach (var (key, child) in node.AsMap.OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        hash.Add(key, StringComparer.Ordinal);
                        hash.Add(GetHashCode(child));
                    }
                    break;
                case BymlType.Array:
                    foreach (var child in node.AsArray)
                        hash.Add(GetHashCode(child));
                    break;
                case BymlType.HashMap32 or BymlType.HashMap64:
                    foreach (var (key, child) in node.AsHashMap.OrderBy(e => e.Key))
                    {
                        hash.Add(key);
                        hash.Add(GetHashCode(child));
                    }
                    break;
                case BymlType.Binary or BymlType.BinaryAligned:
                    // Alignment is left out of the hash; equal nodes still hash alike, since
                    // Equals also requires equal bytes.
                    hash.AddBytes(node.Binary);
                    break;
                default:
                    hash.Add(node.Value);
                    break;
            }
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// Lookups shared by every recursive WriteContainer call: key and string table indices, leaf
    /// offsets by instance, and container offsets under the chosen comparer.
    /// </summary>
    sealed record Placement(
        Dictionary<string, int> Keys,
        Dictionary<string, int> Strings,
        Dictionary<Byml, int> Values,
        Dictionary<Byml, int> Placed);

    /// <summary>
    /// A growable byte array whose Length is the logical size; new arrays and Array.Resize
    /// zero-fill, so reserved gaps and padding are zeros.
    /// </summary>
    sealed class Buffer
    {
        byte[] _data;
        readonly bool _big;

        public Buffer(bool bigEndian)
        {
            _data = new byte[4096];
            _big = bigEndian;
        }

        public int Length { get; private set; }

        public void Reserve(int count)
        {
            Ensure(count);
            Length += count;
        }

        /// <summary>
        /// Rounds Length up to a multiple of to: with Length 7 and to 4, the target is 8 and one
        /// byte is reserved.
        /// </summary>
        public void Align(int to)
        {
            int target = (Length + to - 1) / to * to;
            Reserve(target - Length);
        }

        /// <summary>
        /// The padding is computed for the position skip bytes ahead, so the data written after
        /// those bytes lands aligned; an alignment of 0 or 1 adds none.
        /// </summary>
        public void AlignPayload(int skip, int to)
        {
            if (to <= 1) return;
            int target = Length + skip;
            Reserve((target + to - 1) / to * to - target);
        }

        public void AddU8(byte value)
        {
            Ensure(1);
            _data[Length++] = value;
        }

        public void AddBytes(ReadOnlySpan<byte> value)
        {
            Ensure(value.Length);
            value.CopyTo(_data.AsSpan(Length));
            Length += value.Length;
        }

        /// <summary>
        /// Writes the low three bytes of value in the buffer's byte order.
        /// </summary>
        public void AddU24(int value)
        {
            if (_big)
            {
                AddU8((byte)(value >> 16));
                AddU8((byte)(value >> 8));
                AddU8((byte)value);
            }
            else
            {
                AddU8((byte)value);
                AddU8((byte)(value >> 8));
                AddU8((byte)(value >> 16));
            }
        }

        /// <summary>
        /// Reserves first so SetI32 writes inside the valid range.
        /// </summary>
        public void AddI32(int value)
        {
            int at = Length;
            Reserve(4);
            SetI32(at, value);
        }

        public void AddI64(long value)
        {
            int at = Length;
            Reserve(8);
            var span = _data.AsSpan(at, 8);
            if (_big)
                System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(span, value);
            else
                System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span, value);
        }

        /// <summary>
        /// The Set methods overwrite bytes already reserved; they do not grow the buffer.
        /// </summary>
        public void SetU8(int at, byte value) => _data[at] = value;

        public void SetU16(int at, ushort value)
        {
            var span = _data.AsSpan(at, 2);
            if (_big)
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(span, value);
            else
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(span, value);
        }

        public void SetI32(int at, int value)
        {
            var span = _data.AsSpan(at, 4);
            if (_big)
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(span, value);
            else
                System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span, value);
        }

        /// <summary>
        /// Copies only the used prefix, not the spare capacity.
        /// </summary>
        public byte[] ToArray() => _data.AsSpan(0, Length).ToArray();

        /// <summary>
        /// Doubles the capacity until Length + more fits.
        /// </summary>
        void Ensure(int more)
        {
            if (Length + more <= _data.Length)
                return;
            int size = _data.Length;
            while (size < Length + more)
                size *= 2;
            Array.Resize(ref _data, size);
        }
    }
}
