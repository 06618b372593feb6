namespace BfAudioSharp;

using System.Buffers.Binary;
using System.Text;

/// <summary>A reference into the string or chunk host of an NW4F container.</summary>
public readonly record struct NwRef(ushort Type, int Offset)
{
    /// <summary>
    /// An offset of -1 marks an absent reference; a zero offset is a valid one.
    /// </summary>
    public bool IsNull => Offset == -1;
}

/// <summary>An inline reference that also carries a size.</summary>
public readonly record struct NwSizedRef(ushort Type, int Offset, uint Size)
{
    public bool IsNull => Offset == -1;
}

/// <summary>
/// A cursor over one NW4F container. Every offset the format uses is relative to the
/// start of <see cref="D"/>, so the slice handed in must start at the FSAR/FSTM/... magic.
/// </summary>
public readonly ref struct NwReader
{
    public readonly ReadOnlySpan<byte> D;
    public readonly bool Big;

    public NwReader(ReadOnlySpan<byte> d, bool big)
    {
        D = d;
        Big = big;
    }

    /// <summary>
    /// The mark FE FF read in file order means big-endian, and anything else is treated as
    /// little-endian.
    /// </summary>
    public static bool IsBig(ReadOnlySpan<byte> d, int bomAt) =>
        d[bomAt] == 0xFE && d[bomAt + 1] == 0xFF;

    public byte U8(int at) => D[at];

    public ushort U16(int at) =>
        Big ? BinaryPrimitives.ReadUInt16BigEndian(D[at..]) : BinaryPrimitives.ReadUInt16LittleEndian(D[at..]);

    public short S16(int at) => (short)U16(at);

    public uint U32(int at) =>
        Big ? BinaryPrimitives.ReadUInt32BigEndian(D[at..]) : BinaryPrimitives.ReadUInt32LittleEndian(D[at..]);

    public int S32(int at) => (int)U32(at);

    public float F32(int at) => BitConverter.Int32BitsToSingle(S32(at));

    /// <summary>
    /// The layout is a 16-bit type, 2 bytes of padding, then a 32-bit signed offset, 8 bytes in
    /// all.
    /// </summary>
    public NwRef Ref(int at) => new(U16(at), S32(at + 4));

    /// <summary>
    /// The same as Ref with a 32-bit size added, 12 bytes in all.
    /// </summary>
    public NwSizedRef SizedRef(int at) => new(U16(at), S32(at + 4), U32(at + 8));

    public string Magic(int at) => Encoding.ASCII.GetString(D.Slice(at, 4));

    /// <summary>Reads a NUL-terminated string, which is how the container stores names.</summary>
    public string CStr(int at)
    {
        // An out-of-range offset, including a null reference's -1, yields an empty string instead
        // of throwing.
        if (at < 0 || at >= D.Length)
            return "";
        var end = D[at..].IndexOf((byte)0);
        // A string with no terminator runs to the end of the container.
        return Encoding.UTF8.GetString(end < 0 ? D[at..] : D.Slice(at, end));
    }

    /// <summary>A count followed by count 8-byte references, the shape most containers use.</summary>
    public NwRef[] RefTable(int at)
    {
        var stored = U32(at);
        // The count is checked against the bytes that remain, computed in long so that a corrupt
        // count cannot cause a huge allocation or an overflow.
        var available = Math.Max(0L, (long)D.Length - at - 4) / 8;
        if (stored > available)
            throw new InvalidDataException("The reference table reaches past the end of the container.");
        var count = (int)stored;
        var refs = new NwRef[count];
        for (var i = 0; i < count; i++)
            refs[i] = Ref(at + 4 + i * 8);
        return refs;
    }
}
