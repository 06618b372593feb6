namespace SarcSharp;

using System.Buffers.Binary;
using System.Globalization;
using System.Text;

/// A SARC archive.
///
/// The format:
///
/// * "SARC" header, 0x14 bytes: magic, header size, BOM, total size, data offset, version.
/// * "SFAT" table of 16-byte nodes, sorted by the hash of each file name: file-name hash,
///   attributes (whose top byte is nonzero when a name is attached), data begin, data end,
///   both relative to the data offset.
/// * "SFNT" table of NUL-terminated UTF-8 names, each 4-byte aligned, attached by string
///   offset; a node without a name is known only by its hash.
/// * The body, from the data offset.
public sealed class SarcFile
{
    /// The key names are hashed with by default.
    public const uint DefaultHashKey = 101;

    /// The default alignment of an entry.
    public const int DefaultAlignment = 8;

    /// The entries, in archive order — which is not alphabetical: the table is sorted by
    /// the name's hash.
    public List<SarcEntry> Entries { get; } = new();

    public uint HashKey { get; set; } = DefaultHashKey;

    /// Whether the archive is written big-endian.
    public bool BigEndian { get; set; }

    /// Finds an entry by name, or null.
    public SarcEntry? this[string name] => Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// An entry counts only when its name matches exactly, with case significant.
    /// </summary>
    public bool Contains(string name) => this[name] != null;

    public static SarcFile FromFile(string path) => FromBinary(File.ReadAllBytes(path));

    public static SarcFile FromBinary(ReadOnlySpan<byte> data)
    {
        if (data.Length < SarcHeaderSize || !data[..4].SequenceEqual("SARC"u8))
            throw new InvalidDataException("Not a SARC archive.");

        // The BOM fixes the archive's endianness; every other field is in that order.
        var big = BinaryPrimitives.ReadUInt16LittleEndian(data[6..]) != Bom;
        // A little-endian read of the BOM gives 0xFEFF only for bytes FF FE, so any other pair is
        // treated as big-endian. The check below then rejects what is neither order: bytes FE FF
        // pass when read big-endian, and anything else fails both ways.
        var r = new Reader(data, big);

        if (r.U16(6) != Bom)
            throw new InvalidDataException("SARC byte-order mark is neither FEFF nor FFFE.");

        var dataOffset = (int)r.U32(12);
        var sfat = r.U16(4);

        if (!data.Slice(sfat, 4).SequenceEqual("SFAT"u8))
            throw new InvalidDataException("SARC is missing its SFAT table.");

        var fileCount = r.U16(sfat + 6);
        var hashKey = r.U32(sfat + 8);

        var nodes = sfat + SfatHeaderSize;
        var sfnt = nodes + fileCount * NodeSize;

        if (!data.Slice(sfnt, 4).SequenceEqual("SFNT"u8))
            throw new InvalidDataException("SARC is missing its SFNT name table.");

        var names = sfnt + SfntHeaderSize;

        // The archive's key is kept so that a rewrite hashes names the same way.
        var sarc = new SarcFile { HashKey = hashKey, BigEndian = big };

        for (var i = 0; i < fileCount; i++)
        {
            var node = nodes + i * NodeSize;
            var attributes = r.U32(node + 4);

            // A stored offset of 0x80000000 or more wraps negative in the cast, which the range
            // check below catches.
            var begin = dataOffset + (int)r.U32(node + 8);
            var end = dataOffset + (int)r.U32(node + 12);

            if (begin < 0 || end > data.Length || end < begin)
                throw new InvalidDataException($"SARC entry {i} runs outside the archive.");

            // A nonzero top byte in the attributes marks that the low 24 bits are a string
            // offset.
            var name = attributes >> 24 != 0
                ? r.StringAt(names + (int)(attributes & 0xFFFFFF) * 4)
                : $"0x{r.U32(node):X8}"; // No name recorded; keep it addressable.

            // The bytes are copied out, so the entry does not depend on the caller's buffer.
            sarc.Entries.Add(new SarcEntry(name, data[begin..end].ToArray(), ObservedAlignment(begin)));
        }

        return sarc;
    }

    public void WriteTo(string path) => File.WriteAllBytes(path, Write());

    public byte[] Write()
    {
        // SFAT is binary-searched by hash, so the nodes must be sorted by it. Names are a
        // tie-break for names whose hashes collide.
        var ordered = Entries.OrderBy(e => NodeHash(e.Name)).ThenBy(e => e.Name, StringComparer.Ordinal).ToList();

        var sfat = SarcHeaderSize;
        var nodes = sfat + SfatHeaderSize;
        var sfnt = nodes + ordered.Count * NodeSize;
        var names = sfnt + SfntHeaderSize;

        var nameOffsets = new List<int>(ordered.Count);
        var nameBytes = 0;
        foreach (var entry in ordered)
        {
            nameOffsets.Add(nameBytes);
            // Each name takes its UTF-8 length plus a NUL, rounded up to 4. "abc" takes 4 bytes
            // and "abcd" takes 8, so every offset stays a multiple of 4. A node read without a
            // name takes none.
            if (StoredHash(entry.Name) == null)
                nameBytes = Align(nameBytes + Encoding.UTF8.GetByteCount(entry.Name) + 1, 4);
        }

        // The body's data offset is set by the first file's alignment.
        var dataOffset = Align(names + nameBytes, ordered.Count > 0 ? Math.Max(ordered[0].Alignment, MinimumAlignment) : MinimumAlignment);

        var bodies = new List<(int Begin, int End)>(ordered.Count);
        var cursor = dataOffset;
        foreach (var entry in ordered)
        {
            cursor = Align(cursor, Math.Max(entry.Alignment, MinimumAlignment));
            bodies.Add((cursor, cursor + entry.Data.Length));
            cursor += entry.Data.Length;
        }

        // The total size is where the last body ends. Nothing pads the archive past it.
        var output = new byte[cursor];
        var w = new Writer(output, BigEndian);

        "SARC"u8.CopyTo(output);
        w.U16(4, SarcHeaderSize);
        w.U16(6, Bom);
        w.U32(8, (uint)output.Length);
        w.U32(12, (uint)dataOffset);
        w.U16(16, Version);
        // This field is written as 0 and never read.
        w.U16(18, 0);

        "SFAT"u8.CopyTo(output.AsSpan(sfat));
        w.U16(sfat + 4, SfatHeaderSize);
        w.U16(sfat + 6, (ushort)ordered.Count);
        w.U32(sfat + 8, HashKey);

        for (var i = 0; i < ordered.Count; i++)
        {
            var node = nodes + i * NodeSize;
            w.U32(node, NodeHash(ordered[i].Name));
            // The offset is stored in 4-byte units, which is exact because every name offset is a
            // multiple of 4. The reader multiplies it back by 4.
            w.U32(node + 4, StoredHash(ordered[i].Name) == null ? 0x01000000 | (uint)(nameOffsets[i] / 4) : 0); // Top byte 1: a string offset.
            w.U32(node + 8, (uint)(bodies[i].Begin - dataOffset));
            w.U32(node + 12, (uint)(bodies[i].End - dataOffset));
        }

        "SFNT"u8.CopyTo(output.AsSpan(sfnt));
        w.U16(sfnt + 4, SfntHeaderSize);
        // This field is written as 0 and never read.
        w.U16(sfnt + 6, 0);

        // The output array starts zero-filled, so each name's NUL terminator and its padding to 4
        // bytes need no writing. The same holds for the gaps between aligned bodies.
        for (var i = 0; i < ordered.Count; i++)
            if (StoredHash(ordered[i].Name) == null)
                Encoding.UTF8.GetBytes(ordered[i].Name).CopyTo(output.AsSpan(names + nameOffsets[i]));

        for (var i = 0; i < ordered.Count; i++)
            ordered[i].Data.CopyTo(output.AsSpan(bodies[i].Begin));

        return output;
    }

    /// The smallest alignment used: 4 for big-endian archives, 8 otherwise.
    private int MinimumAlignment => BigEndian ? 4 : DefaultAlignment;

    /// The alignment a file was aligned to, recovered from where it starts: the largest
    /// power of two that divides the offset, capped at 0x2000 (an offset of 0 gives 0x2000).
    private static int ObservedAlignment(int start) =>
        start == 0 ? 0x2000 : Math.Min(start & -start, 0x2000);

    /// <summary>
    /// This rounds up to a multiple of a positive step. Align(13, 4) gives 16, and Align(16, 4)
    /// stays 16.
    /// </summary>
    private static int Align(int value, int to) => (value + to - 1) / to * to;

    /// The hash a node is written with: the stored one for a node read without a name, else the
    /// name's.
    private uint NodeHash(string name) => StoredHash(name) ?? Hash(name, HashKey);

    /// The hash kept in the name the reader gives a node without one: "0x" and the hash in eight
    /// hex digits. Null for any other name.
    private static uint? StoredHash(string name) =>
        name.StartsWith("0x", StringComparison.Ordinal)
        && uint.TryParse(name.AsSpan(2), NumberStyles.AllowHexSpecifier, null, out var hash)
        && name == $"0x{hash:X8}" ? hash : null;

    /// The hash over file names: the running hash is multiplied by the key and each
    /// character added, wrapping.
    public static uint Hash(string name, uint key = DefaultHashKey)
    {
        // The multiply is meant to wrap modulo 2^32, so it must not throw even when the build uses
        // checked arithmetic. With key 101, "ab" hashes to 97 * 101 + 98 = 9895.
        unchecked
        {
            var hash = 0U;
            // This hashes UTF-16 code units, not UTF-8 bytes. A character outside the BMP counts
            // as two surrogates.
            foreach (var c in name)
                hash = hash * key + c;
            return hash;
        }
    }

    private const ushort Bom = 0xFEFF;
    private const ushort Version = 0x0100;

    private const int SarcHeaderSize = 0x14;
    private const int SfatHeaderSize = 0x0C;
    private const int SfntHeaderSize = 0x08;
    private const int NodeSize = 0x10;

    private readonly ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _data;
        private readonly bool _big;

        public Reader(ReadOnlySpan<byte> data, bool big) { _data = data; _big = big; }

        public ushort U16(int at) => _big
            ? BinaryPrimitives.ReadUInt16BigEndian(_data[at..])
            : BinaryPrimitives.ReadUInt16LittleEndian(_data[at..]);

        public uint U32(int at) => _big
            ? BinaryPrimitives.ReadUInt32BigEndian(_data[at..])
            : BinaryPrimitives.ReadUInt32LittleEndian(_data[at..]);

        public string StringAt(int at)
        {
            var tail = _data[at..];
            var end = tail.IndexOf((byte)0);
            // Without a NUL, the name runs to the end of the archive.
            return Encoding.UTF8.GetString(end < 0 ? tail : tail[..end]);
        }
    }

    private readonly ref struct Writer
    {
        private readonly Span<byte> _data;
        private readonly bool _big;

        public Writer(Span<byte> data, bool big) { _data = data; _big = big; }

        public void U16(int at, ushort value)
        {
            if (_big) BinaryPrimitives.WriteUInt16BigEndian(_data[at..], value);
            else BinaryPrimitives.WriteUInt16LittleEndian(_data[at..], value);
        }

        public void U32(int at, uint value)
        {
            if (_big) BinaryPrimitives.WriteUInt32BigEndian(_data[at..], value);
            else BinaryPrimitives.WriteUInt32LittleEndian(_data[at..], value);
        }
    }
}
