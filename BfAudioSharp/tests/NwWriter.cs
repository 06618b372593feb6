namespace BfAudioSharp.Tests;

using System.Text;

/// <summary>Lays out NW4F files, their blocks and references in either byte order.</summary>
sealed class NwWriter(bool big)
{
    public readonly List<byte> B = [];
    public int Pos => B.Count;

    // Writes v in `size` bytes at the end, or over the bytes at `at`.
    public NwWriter Put(long v, int size, int at = -1)
    {
        if (at < 0)
            B.AddRange(new byte[size]);
        for (int i = 0; i < size; i++)
            B[(at < 0 ? Pos - size : at) + (big ? size - 1 - i : i)] = (byte)(v >> 8 * i);
        return this;
    }

    public NwWriter U8(params int[] v) { foreach (var x in v) Put(x, 1); return this; }
    public NwWriter U16(params int[] v) { foreach (var x in v) Put(x, 2); return this; }
    public NwWriter U32(params long[] v) { foreach (var x in v) Put(x, 4); return this; }
    public NwWriter F32(float v) => U32(BitConverter.SingleToInt32Bits(v));
    public NwWriter Raw(IEnumerable<byte> b) { B.AddRange(b); return this; }
    public NwWriter Str(string s) => Raw(Encoding.UTF8.GetBytes(s));
    public NwWriter Align(int n) { while (Pos % n != 0) B.Add(0); return this; }

    // A reference {u16 type, pad, s32 offset}; a sized one adds a u32 size. -1 is null.
    public NwWriter Ref(int type, int off = -1) => U16(type, 0).U32(off);
    public NwWriter SRef(int type, int off, int size) => Ref(type, off).U32(size);

    // Sets the offset of the reference at `refAt` to the current position, relative to `from`.
    public NwWriter Link(int refAt, int from) => Put(Pos - from, 4, refAt + 4);

    // A reference table of n entries; returns the entries' positions (the table starts 4 before the first).
    public int[] Table(int n)
    {
        U32(n);
        return [.. Enumerable.Range(0, n).Select(_ => { int at = Pos; Ref(0); return at; })];
    }

    // Links entry i of a table made by Table to the current position.
    public NwWriter Link(int[] table, int i) => Link(table[i], table[0] - 4);

    public byte[] ToArray() => [.. B];

    // Header (magic, BOM, header size, version, file size, block table) then 32-byte aligned blocks.
    public static byte[] File(string magic, bool big, uint version, params (int Type, string Magic, NwWriter Body)[] blocks)
    {
        var w = new NwWriter(big);
        int off = (0x14 + blocks.Length * 12 + 31) & ~31;
        w.Str(magic).U16(0xFEFF, off).U32(version, 0).U16(blocks.Length, 0);
        foreach (var b in blocks)
        {
            b.Body.Align(32);
            w.U16(b.Type, 0).U32(off, b.Body.Pos + 8);
            off += b.Body.Pos + 8;
        }
        w.Align(32);
        foreach (var b in blocks)
            w.Str(b.Magic).U32(b.Body.Pos + 8).Raw(b.Body.B);
        return w.Put(w.Pos, 4, 0x0c).ToArray();
    }
}
