using System.Buffers.Binary;

namespace Yaz0Sharp;

/// <summary>
/// Yaz0 compression. Yaz0-compressed data begins with the magic "Yaz0", a big-endian
/// uncompressed size and a big-endian alignment, continuing with a stream of
/// literal-or-back-reference commands over a 4096-byte sliding window.
/// </summary>
public static class Yaz0
{
    /// <summary>The compression level <see cref="Compress(ReadOnlySpan{byte}, uint, int)" />
    /// uses when given none.</summary>
    public const int DefaultLevel = 7;

    private const int HeaderSize = 0x10;
    private const int WindowSize = 0x1000;
    private const int MinMatch = 3;
    private const int MaxMatch = 0x111; // 273
    private const int HashBits = 15;

    /// <summary>How many earlier positions to examine per hash bucket, per level.</summary>
    private static readonly int[] ChainLimits = [1, 4, 8, 16, 32, 64, 128, 512, 2048, WindowSize];

    /// <summary>Whether <paramref name="data"/> starts with the Yaz0 magic.</summary>
    public static bool IsCompressed(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize && data[..4].SequenceEqual("Yaz0"u8);

    /// <summary>
    /// The uncompressed size declared in <paramref name="data"/>'s header, without
    /// decompressing it. Throws <see cref="InvalidDataException"/> if it is not Yaz0.
    /// </summary>
    public static int GetDecompressedSize(ReadOnlySpan<byte> data)
    {
        CheckHeader(data);
        // checked turns a declared size above int.MaxValue into an OverflowException instead of a
        // negative length.
        return checked((int)BinaryPrimitives.ReadUInt32BigEndian(data[4..]));
    }

    /// <summary>
    /// The alignment preserved in <paramref name="data"/>'s header, or 0 when none was
    /// recorded. Throws <see cref="InvalidDataException"/> if it is not Yaz0.
    /// </summary>
    public static uint GetAlignment(ReadOnlySpan<byte> data)
    {
        CheckHeader(data);
        return BinaryPrimitives.ReadUInt32BigEndian(data[8..]);
    }

    /// <summary>Decompress a file known to hold Yaz0 data.</summary>
    public static byte[] DecompressFile(string path) => Decompress(File.ReadAllBytes(path));

    /// <summary>
    /// <paramref name="data"/> decompressed when it holds Yaz0 data, returned unchanged
    /// otherwise.
    /// </summary>
    public static byte[] DecompressIfNeeded(byte[] data) => IsCompressed(data) ? Decompress(data) : data;

    /// <summary>
    /// Decompress Yaz0 data into a new buffer. Throws <see cref="InvalidDataException"/> on
    /// any input the format cannot produce: a bad header, or a command stream that runs past
    /// either buffer's end.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> data)
    {
        var output = new byte[GetDecompressedSize(data)];
        Decompress(data, output);
        return output;
    }

    /// <summary>Decompress Yaz0 data into a caller-supplied buffer.</summary>
    public static void Decompress(ReadOnlySpan<byte> data, Span<byte> output)
    {
        var size = GetDecompressedSize(data);
        if (output.Length < size)
        {
            throw new ArgumentException($"Output buffer holds {output.Length} bytes but Yaz0 data expands to {size}.",
                nameof(output));
        }

        var source = data[HeaderSize..];
        // Bytes of output past the declared size are left untouched.
        var destination = output[..size];
        var position = 0; // Next compressed byte read
        var written = 0;

        try
        {
            while (written < size)
            {
                // Each group header covers up to eight commands, most significant bit first; the
                // inner loop stops early once the declared size is reached.
                var groupHeader = source[position++];
                for (var bit = 0x80; bit != 0 && written < size; bit >>= 1)
                {
                    if ((groupHeader & bit) != 0)
                    {
                        destination[written++] = source[position++];
                        continue;
                    }

                    var first = source[position++];
                    var second = source[position++];
                    // The 12-bit field stores distance minus one, so back-references reach 1 to
                    // 4096 bytes behind the write cursor.
                    var back = written - (((first & 0x0F) << 8 | second) + 1);
                    // A long back-reference when the high nibble is 0: its length travels in an extra byte.
                    var length = first >> 4 == 0 ? source[position++] + 0x12 : (first >> 4) + 2;

                    // Checked before copying so a corrupt distance or length fails as bad data
                    // rather than reading before the start of the output.
                    if (back < 0 || written + length > size)
                    {
                        throw new InvalidDataException($"Yaz0 back-reference at 0x{written:X} runs outside the output.");
                    }

                    // When the distance is at least the length the two ranges do not overlap, so a
                    // block copy gives the same bytes as the byte-at-a-time loop.
                    if (written - back >= length)
                    {
                        // The source lies wholly behind the write cursor, so it copies as-is.
                        destination.Slice(back, length).CopyTo(destination[written..]);
                        written += length;
                    }
                    else
                    {
                        // Overlapping back-reference: Yaz0 reads bytes it has just written, so
                        // this must advance one byte at a time.
                        var end = written + length;
                        while (written < end)
                        {
                            destination[written++] = destination[back++];
                        }
                    }
                }
            }
        }
        catch (IndexOutOfRangeException)
        {
            throw new InvalidDataException("Yaz0 stream ends before its declared size.");
        }
    }

    /// <summary>
    /// Compress <paramref name="data"/> and write it to <paramref name="path"/>.
    /// <paramref name="alignment"/> is recorded in the header; 0 preserves none.
    /// </summary>
    public static void CompressFile(string path, ReadOnlySpan<byte> data, uint alignment = 0,
        int level = DefaultLevel)
    {
        File.WriteAllBytes(path, Compress(data, alignment, level));
    }

    /// <summary>
    /// Compress <paramref name="data"/> into a new buffer plus its 0x10-byte header.
    /// <paramref name="alignment"/> is recorded in the header; 0 preserves none.
    /// <paramref name="level"/>: 0 stores, 1-9 compress, trading speed for size.
    /// </summary>
    public static byte[] Compress(ReadOnlySpan<byte> data, uint alignment = 0, int level = DefaultLevel)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(level, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(level, ChainLimits.Length - 1);

        // Worst case is all literals: every eight input bytes cost one group-header byte, so 100
        // bytes need 100 + 13 + 16 bytes here; matches only shrink that.
        var output = new byte[HeaderSize + data.Length + ((data.Length + 7) / 8)];
        "Yaz0"u8.CopyTo(output);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(4), (uint)data.Length);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(8), alignment);

        var dst = output.AsSpan(HeaderSize);
        var compressedSize = HeaderSize +
                             (level == 0 ? Store(data, dst) : new Matcher(data, ChainLimits[level]).Encode(dst));

        // Copied out so the returned array is exactly header plus encoded length.
        return output.AsSpan(0, compressedSize).ToArray();
    }

    /// <summary>The no-match fallback: every eight bytes led by an all-literal group header.</summary>
    private static int Store(ReadOnlySpan<byte> data, Span<byte> dst)
    {
        var read = 0;
        var written = 0;
        while (read < data.Length)
        {
            // The final group may hold fewer than eight literals; its header still sets all eight
            // bits, and the decoder stops at the declared size.
            var run = Math.Min(8, data.Length - read);
            dst[written++] = 0xFF;
            data.Slice(read, run).CopyTo(dst[written..]);
            read += run;
            written += run;
        }

        return written;
    }

    private static void CheckHeader(ReadOnlySpan<byte> data)
    {
        if (!IsCompressed(data))
        {
            throw new InvalidDataException("Not Yaz0 compressed data.");
        }
    }

    /// <summary>
    /// LZSS match search over a 15-bit hash of each 3-byte prefix, chaining earlier
    /// positions off per-slot previous pointers, with one position of lazy lookahead.
    /// </summary>
    private ref struct Matcher(ReadOnlySpan<byte> data, int chainLimit)
    {
        private const int PrevMask = WindowSize - 1;

        /// <summary>Most earlier positions examined per match attempt.</summary>
        private readonly int _chainLimit = chainLimit;

        private readonly ReadOnlySpan<byte> _data = data;

        /// <summary>Most recent position whose first three bytes hashed to each bucket,
        /// -1 meaning none.</summary>
        private readonly int[] _head = CreateHead();

        /// <summary>Previous position in the same bucket, one slot per window position.
        /// Stale entries from older wraps are caught by the ordering check in
        /// <see cref="Find"/>.</summary>
        private readonly int[] _prev = new int[WindowSize];

        /// <summary>First position not yet entered into <see cref="_head"/>.</summary>
        private int _inserted;

        /// <summary>A bucket table with every slot empty, built once per matcher.</summary>
        private static int[] CreateHead()
        {
            var head = new int[1 << HashBits];
            Array.Fill(head, -1);
            return head;
        }

        public int Encode(Span<byte> dst)
        {
            var pos = 0;
            var written = 0;
            var groupHeader = 0;
            var groupBitsLeft = 0;

            // The match a lazy lookahead already found, handed to the next round instead
            // of being searched for twice.
            (int Length, int Distance) deferred = default;
            var haveDeferred = false;

            while (pos < _data.Length)
            {
                if (groupBitsLeft == 0)
                {
                    // The header byte's slot is reserved before its eight commands are written and
                    // filled in bit by bit as they go.
                    groupHeader = written++;
                    dst[groupHeader] = 0;
                    groupBitsLeft = 0x80;
                }

                var found = haveDeferred ? deferred : Find(pos);
                haveDeferred = false;

                // Lazy matching: when the next position offers a clearly longer match,
                // emit this byte as a literal instead and take that one.
                if (found.Length is >= MinMatch and < MaxMatch && pos + 1 < _data.Length)
                {
                    var ahead = Find(pos + 1);
                    // A lead of more than one byte is required because deferring spends a literal
                    // on this position.
                    if (ahead.Length > found.Length + 1)
                    {
                        deferred = ahead;
                        haveDeferred = true;
                        // Clearing found sends this byte out as a literal; the deferred match is
                        // used on the next pass at pos + 1.
                        found = default;
                    }
                }

                if (found.Length < MinMatch)
                {
                    // A set bit marks a literal; a clear bit, left from the zeroed header, marks a
                    // back-reference.
                    dst[groupHeader] |= (byte)groupBitsLeft;
                    dst[written++] = _data[pos++];
                }
                else
                {
                    var back = found.Distance - 1;
                    // Lengths of 18 or more take the three-byte form, whose extra byte holds
                    // length minus 18; 273 is the most it carries (255 + 18).
                    if (found.Length >= 18)
                    {
                        dst[written++] = (byte)(back >> 8);
                        dst[written++] = (byte)back;
                        dst[written++] = (byte)(found.Length - 18);
                    }
                    else
                    {
                        // The high nibble stores length minus 2, giving 1 to 15 for lengths 3 to
                        // 17; 0 is left to mark the three-byte form.
                        dst[written++] = (byte)((found.Length - 2) << 4 | back >> 8);
                        dst[written++] = (byte)back;
                    }

                    pos += found.Length;
                }

                groupBitsLeft >>= 1;
            }

            return written;
        }

        /// <summary>
        /// The longest match starting at <paramref name="pos"/>, and the distance to it -
        /// a distance of 0 means none of the minimum length exists. Equal lengths keep the
        /// nearest source (the first one found walking back from newest).
        /// </summary>
        private (int Length, int Distance) Find(int pos)
        {
            InsertUpTo(pos);

            var maxLength = Math.Min(MaxMatch, _data.Length - pos);
            if (maxLength < MinMatch)
            {
                return default;
            }

            var window = _data.Slice(pos, maxLength);
            var bestLength = 0;
            var bestDistance = 0;

            var candidate = _head[Hash(pos)];
            var tries = _chainLimit;
            // Only candidates at most 4096 bytes back are reachable, matching the 12-bit distance
            // field; tries caps work at the level's chain limit.
            while (candidate >= 0 && pos - candidate <= WindowSize && tries > 0)
            {
                // A candidate can only beat the best found if it also matches the byte just
                // past the best length, and any match must agree on the first byte; both
                // are checked before the full comparison.
                if (_data[candidate + bestLength] == window[bestLength] && _data[candidate] == window[0])
                {
                    // The comparison may run into bytes at or past pos, which is how overlapping
                    // matches such as a run of one repeated byte are found.
                    var length = _data.Slice(candidate).CommonPrefixLength(window);
                    if (length > bestLength)
                    {
                        bestLength = length;
                        bestDistance = pos - candidate;
                        if (bestLength == maxLength)
                        {
                            break;
                        }
                    }
                }

                var previous = _prev[candidate & PrevMask];

                // The chain strictly decreases, so an equal-or-newer entry can only be a
                // leftover of an older window wrap.
                if (previous >= candidate)
                {
                    break;
                }

                candidate = previous;
                tries--;
            }

            return bestLength < MinMatch ? default : (bestLength, bestDistance);
        }

        /// <summary>Enter every position in [<see cref="_inserted"/>, pos) into the table.</summary>
        private void InsertUpTo(int pos)
        {
            // The last two positions have no three full bytes to hash and are never entered.
            while (_inserted < pos && _inserted + MinMatch <= _data.Length)
            {
                var key = Hash(_inserted);
                // _prev holds one slot per window position, so an entry 4096 positions older is
                // overwritten; the ordering check in Find stops at such a slot.
                _prev[_inserted & PrevMask] = _head[key];
                _head[key] = _inserted;
                _inserted++;
            }
        }

        /// <summary>The bucket for the three bytes at <paramref name="pos"/> - a
        /// multiplicative hash of the packed bytes, its top bits kept.</summary>
        private readonly int Hash(int pos)
        {
            const uint knuth32 = 0x9E3779B1; // Knuth's multiplicative constant, near 2³² / φ.

            var value = (uint)(_data[pos] << 16 | _data[pos + 1] << 8 | _data[pos + 2]);
            // Keeps the top 15 bits of the 32-bit product, giving a bucket in 0 to 32767.
            return (int)(value * knuth32 >> 32 - HashBits);
        }
    }
}
