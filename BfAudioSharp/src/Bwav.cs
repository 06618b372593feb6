/*
 * Reads, decodes, builds and edits BWAV clips held as little-endian byte arrays. The layout is a
 * 16-byte file header, then one 0x4C-byte header per channel, then each channel's sample data. The
 * probe methods and Decode read fields straight out of those headers. Build encodes PCM through
 * DspAdpcmEncoder and lays out a new file, while MakePrefetch and SetLoop copy an existing file
 * and patch its channel headers. These writers fill the fields Decode reads back: the sample count
 * at channel offset 12, the data offset at 0x34, and the loop end and start at 0x3C and 0x40.
 * MatchChannelCount reshapes PCM channels to a wanted count and touches no file bytes.
 */
namespace BfAudioSharp;

using System.Buffers.Binary;

public static class Bwav
{
    /// <summary>
    /// Number of samples per channel that MakePrefetch keeps; longer channels are cut to this
    /// count.
    /// </summary>
    public const int PrefetchSamples = 14336;

    private const int HeaderSize = 16;

    private const int ChannelSize = 0x4C;

    public static bool IsBwav(ReadOnlySpan<byte> data)
    {
        return data.Length >= 4 && data[..4].SequenceEqual("BWAV"u8);
    }

    private static void Require(ReadOnlySpan<byte> data)
    {
        if (!IsBwav(data))
            throw new InvalidDataException("Not a BWAV file");
    }

    public static int ChannelCount(ReadOnlySpan<byte> data)
    {
        Require(data);
        // The channel count is the 16-bit field at 0x0E of the file header.
        return BinaryPrimitives.ReadUInt16LittleEndian(data[0x0E..]);
    }

    public static int SampleCount(ReadOnlySpan<byte> data)
    {
        Require(data);
        // 0x18 is HeaderSize + 8, the sample count field of the first channel header, so this
        // reports channel 0's count.
        return (int)BinaryPrimitives.ReadUInt32LittleEndian(data[0x18..]);
    }

    public static bool IsPrefetch(ReadOnlySpan<byte> data)
    {
        // A nonzero 16-bit value at 0x0C marks a prefetch clip; MakePrefetch writes 1 there and
        // Build writes 0.
        return BinaryPrimitives.ReadUInt16LittleEndian(data[0x0C..]) != 0;
    }

    public static bool IsDummy(ReadOnlySpan<byte> data)
    {
        // Short or non-BWAV input is reported as not dummy rather than throwing.
        if (data.Length < 0x20 || !IsBwav(data))
            return false;
        // A clip counts as dummy when it declares zero channels, or when the first channel
        // header's field at 0x1C (HeaderSize + 12, the count Decode uses) is zero.
        return BinaryPrimitives.ReadUInt16LittleEndian(data[0x0E..]) == 0
            || BinaryPrimitives.ReadUInt32LittleEndian(data[0x1C..]) == 0;
    }

    /// <summary>
    /// The loop is read from the first channel header only, its end at 0x3C and its start at 0x40;
    /// an end of -1 means the clip has no loop.
    /// </summary>
    public static (int Start, int End)? Loop(ReadOnlySpan<byte> data)
    {
        Require(data);
        var end = BinaryPrimitives.ReadInt32LittleEndian(data[(HeaderSize + 0x3C)..]);
        var start = BinaryPrimitives.ReadInt32LittleEndian(data[(HeaderSize + 0x40)..]);
        // An end of -1 yields null whatever the start holds; otherwise both values are returned
        // unchecked, and Decode validates them against the sample count.
        return end == -1 ? null : (start, end);
    }

    public static PcmAudio Decode(ReadOnlySpan<byte> data)
    {
        Require(data);
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(data[0x0E..]);
        // Every channel header must fit before any is read; for two channels that is 16 + 2 * 0x4C
        // = 168 bytes.
        if (data.Length < HeaderSize + channels * ChannelSize)
            throw new InvalidDataException("The BWAV ends inside its header.");
        if (channels == 0)
            throw new InvalidDataException("The BWAV has no channels.");
        var audio = new PcmAudio { Channels = new short[channels][] };
        for (var c = 0; c < channels; c++)
        {
            var header = data[(HeaderSize + c * ChannelSize)..];
            var codec = (BwavCodec)BinaryPrimitives.ReadUInt16LittleEndian(header);
            var rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
            // Decode takes the count at channel offset 12, which MakePrefetch sets to the kept
            // count while leaving the full count at offset 8.
            var samples = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[12..]);
            // 52 is 0x34, the read offset that MakePrefetch rewrites, not the start offset at
            // 0x30.
            var offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[52..]);
            if (c == 0)
            {
                audio.SampleRate = rate;
                if (Loop(data) is { } loop)
                    (audio.LoopStart, audio.LoopEnd) = (loop.Start, loop.End);
            }
            if (samples < 0)
                throw new InvalidDataException($"Channel {c} has an invalid sample count.");
            // A loop that does not fit channel 0 is dropped rather than rejected: with 1000
            // samples, a loop of 200 to 1200 or of 500 to 500 leaves both loop fields null.
            if (c == 0 && audio.LoopEnd is { } endSample && (endSample > samples || audio.LoopStart >= endSample))
                audio.LoopStart = audio.LoopEnd = null;
            short[] pcm;
            switch (codec)
            {
                case BwavCodec.DspAdpcm:
                    // Sixteen coefficients, stored at channel-header offset 0x10.
                    var coefficients = new short[16];
                    for (var i = 0; i < coefficients.Length; i++)
                        coefficients[i] = BinaryPrimitives.ReadInt16LittleEndian(header[(0x10 + i * 2)..]);
                    var gain = BinaryPrimitives.ReadInt16LittleEndian(header[0x46..]);
                    var history = BinaryPrimitives.ReadInt16LittleEndian(header[0x48..]);
                    // The byte length comes from the Dsp helper, and the bounds check uses long
                    // arithmetic so offset plus length cannot wrap past int range.
                    var length = Dsp.ByteLength(samples);
                    if (offset < 0 || (long)offset + length > data.Length)
                        throw new InvalidDataException($"Channel {c} reaches past the end of the file.");
                    pcm = new short[samples];
                    Dsp.Decode(data.Slice(offset, (int)length), coefficients, gain, history, pcm);
                    break;
                case BwavCodec.Pcm16:
                    // Two bytes per sample, computed as long for the same overflow reason.
                    var pcmLength = samples * 2L;
                    if (offset < 0 || offset + pcmLength > data.Length)
                        throw new InvalidDataException($"Channel {c} reaches past the end of the file.");
                    pcm = new short[samples];
                    for (var i = 0; i < samples; i++)
                        pcm[i] = BinaryPrimitives.ReadInt16LittleEndian(data[(offset + i * 2)..]);
                    break;
                case BwavCodec.Opus:
                    // Opus data has no byte length known here, so only the start offset is
                    // checked, and the decoder receives everything from there on along with the
                    // expected sample count.
                    if (offset < 0 || offset >= data.Length)
                        throw new InvalidDataException($"Channel {c} reaches past the end of the file.");
                    pcm = OpusChannel.Decode(data[offset..], samples);
                    break;
                default:
                    throw new NotSupportedException($"BWAV codec {codec} is not supported.");
            }
            audio.Channels[c] = pcm;
        }
        return audio;
    }

    /// <summary>
    /// Rounds up to a multiple of alignment, e.g. Align(168, 0x40) = 192; values already aligned
    /// are returned unchanged.
    /// </summary>
    private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

    /// <summary>
    /// Per-channel value written at channel offset 2: a single channel gets 2, a pair gets 0 and 1,
    /// and any other count gets 2 for every channel.
    /// </summary>
    private static ushort[] Pans(int count) => count switch
    {
        1 => [2],
        2 => [0, 1],
        _ => [.. Enumerable.Repeat((ushort)2, count)],
    };

    /// <summary>
    /// Builds a complete DSP-ADPCM BWAV from PCM.
    /// </summary>
    public static byte[] Build(short[][] channels, int sampleRate, int? loopStart = null, int? loopEnd = null)
    {
        // Channel 0 sets the length every other channel must match.
        if (channels.Length == 0 || channels[0].Length == 0)
            throw new InvalidDataException("No audio samples to encode");
        var samples = channels[0].Length;
        if (channels.Any(c => c.Length != samples))
            throw new InvalidDataException("All channels must have the same length");
        // The loop end is clamped to the clip, then the loop is dropped unless both points exist
        // and start is below end. With 500 samples, 100 to 900 becomes 100 to 500, while 600 to
        // 900 becomes 600 to 500 and is dropped.
        if (loopEnd is { } end && end > samples)
            loopEnd = samples;
        if (!(loopStart is { } s && loopEnd is { } e && s < e))
            loopStart = loopEnd = null;

        // Channels are encoded in parallel; AsOrdered keeps the results in channel order, so
        // headers and offsets line up with the input.
        var encoded = channels.AsParallel().AsOrdered().Select(c => DspAdpcmEncoder.Encode(c)).ToArray();
        // Sample data starts after the headers, rounded up to 0x40; for two channels 168 becomes
        // 192.
        var layoutEnd = Align(HeaderSize + ChannelSize * channels.Length, 0x40);
        var offsets = new int[encoded.Length];
        var cursor = layoutEnd;
        for (var i = 0; i < encoded.Length; i++)
        {
            offsets[i] = cursor;
            // Each channel's data starts on a 0x40 boundary, and the file ends right after the
            // last channel's data with no trailing padding.
            cursor = Align(cursor + encoded[i].Data.Length, 0x40);
        }
        // The header CRC covers all channels' encoded data in channel order; chaining Update calls
        // gives the same value as one CRC over the concatenated bytes.
        var crc = 0u;
        foreach (var (_, data) in encoded)
            crc = Crc32.Update(crc, data);

        var pans = Pans(channels.Length);
        var file = new byte[offsets[^1] + encoded[^1].Data.Length];
        "BWAV"u8.CopyTo(file);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan()[4..], 0xFEFF);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan()[6..], 1); // version major
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan()[8..], crc);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan()[0xC..], 0); // not prefetch
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan()[0xE..], (ushort)channels.Length);
        for (var c = 0; c < encoded.Length; c++)
        {
            var header = file.AsSpan(HeaderSize + c * ChannelSize, ChannelSize);
            var (coefficients, data) = encoded[c];
            BinaryPrimitives.WriteUInt16LittleEndian(header, (ushort)BwavCodec.DspAdpcm);
            BinaryPrimitives.WriteUInt16LittleEndian(header[2..], pans[c]);
            BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)sampleRate);
            BinaryPrimitives.WriteUInt32LittleEndian(header[8..], (uint)samples);
            // Both sample count fields get the full count; MakePrefetch later lowers only the one
            // at offset 12.
            BinaryPrimitives.WriteUInt32LittleEndian(header[12..], (uint)samples);
            for (var i = 0; i < coefficients.Length; i++)
                BinaryPrimitives.WriteInt16LittleEndian(header[(0x10 + i * 2)..], coefficients[i]);
            // In a built file the start offset and the read offset are equal.
            BinaryPrimitives.WriteUInt32LittleEndian(header[0x30..], (uint)offsets[c]); // start offset
            BinaryPrimitives.WriteUInt32LittleEndian(header[0x34..], (uint)offsets[c]); // initial read offset
            BinaryPrimitives.WriteUInt32LittleEndian(header[0x38..], 1);
            // No loop is written as end -1 and start 0, the same form Loop reads and SetLoop
            // writes.
            BinaryPrimitives.WriteInt32LittleEndian(header[0x3C..], loopEnd ?? -1);
            BinaryPrimitives.WriteInt32LittleEndian(header[0x40..], loopStart ?? 0);
            // Copies the first byte of the encoded data into the field at 0x44; the fields at 0x46
            // and 0x48, which Decode reads as gain and history, stay zero.
            BinaryPrimitives.WriteUInt16LittleEndian(header[0x44..], (ushort)data[0]);
            data.CopyTo(file.AsSpan(offsets[c]));
        }
        return file;
    }

    /// <summary>
    /// Turns a full DSP clip into a prefetch clip: same header, same coefficients, but
    /// only 14,336 samples of audio, and channel start offsets that point at wherever
    /// each stream's slice of the shared data block now lands.
    /// </summary>
    public static byte[] MakePrefetch(ReadOnlySpan<byte> full)
    {
        Require(full);
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(full[0x0E..]);
        // Only the first channel header's codec is checked.
        if (BinaryPrimitives.ReadUInt16LittleEndian(full[HeaderSize..]) != (ushort)BwavCodec.DspAdpcm)
            throw new InvalidDataException("Only DSP-ADPCM BWAVs can be turned into prefetch clips");

        var layoutEnd = HeaderSize + ChannelSize * channels;
        // Copies the file header and every channel header, so the coefficients and loop fields
        // carry over unchanged.
        var result = full[..layoutEnd].ToArray();
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan()[0x0C..], 1); // is prefetch
        var slices = new List<byte[]>();
        var offsets = new int[channels];
        // The data layout restarts from the aligned end of the headers, as in Build.
        var cursor = Align(layoutEnd, 0x40);
        for (var c = 0; c < channels; c++)
        {
            var p = HeaderSize + c * ChannelSize;
            var samples = BinaryPrimitives.ReadUInt32LittleEndian(result.AsSpan()[(p + 8)..]);
            var oldOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(full[(p + 0x34)..]);
            // A channel of 20000 samples keeps 14336; a shorter one keeps all of its samples.
            var kept = (int)Math.Min(samples, (uint)PrefetchSamples);
            // Rounds the kept samples up to whole DSP frames, so a partial last frame still takes
            // a full FrameBytes.
            var size = (kept + Dsp.FrameSamples - 1) / Dsp.FrameSamples * Dsp.FrameBytes;
            // Only offset 12 is lowered; offset 8 still holds the full count, which SampleCount
            // and SetLoop read.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan()[(p + 12)..], (uint)kept);
            // Only the read offset at 0x34 moves; the start offset at 0x30 keeps the full clip's
            // value.
            BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan()[(p + 0x34)..], (uint)cursor);
            // The slice is cut short if the source ends before the full size, so a slice can be
            // smaller than the space reserved for it.
            slices.Add(full.Slice(oldOffset, Math.Min(size, full.Length - oldOffset)).ToArray());
            offsets[c] = cursor;
            cursor = Align(cursor + size, 0x40);
        }
        // Gaps between slices stay zero from the new array.
        var file = new byte[offsets[^1] + slices[^1].Length];
        result.CopyTo(file, 0);
        for (var c = 0; c < channels; c++)
            slices[c].CopyTo(file, offsets[c]);
        return file;
    }

    /// <summary>Changes the loop points the same way <see cref="Build"/> writes them.</summary>
    public static byte[] SetLoop(ReadOnlySpan<byte> bwav, int? loopStart, int? loopEnd)
    {
        Require(bwav);
        var channels = BinaryPrimitives.ReadUInt16LittleEndian(bwav[0x0E..]);
        var output = bwav.ToArray();
        for (var c = 0; c < channels; c++)
        {
            var p = HeaderSize + c * ChannelSize;
            // Clamping uses each channel's own full count at offset 8, so channels of different
            // lengths can get different loop ends.
            var samples = BinaryPrimitives.ReadUInt32LittleEndian(output.AsSpan()[(p + 8)..]);
            int? end = loopEnd;
            // A null end stays null, because a lifted comparison with null is false.
            if (end > samples)
                end = (int)samples;
            var start = 0;
            var stored = -1;
            // Without a valid loop the channel gets end -1 and start 0; with 3000 samples, 100 to
            // 5000 becomes 100 to 3000.
            if (loopStart is { } realStart && end is { } realEnd && realStart < realEnd)
            {
                start = realStart;
                stored = realEnd;
            }
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan()[(p + 0x3C)..], stored);
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan()[(p + 0x40)..], start);
        }
        return output;
    }

    /// <summary>
    /// Turns a clip with any number of <paramref name="channels"/> into one with
    /// <paramref name="target"/> channels. Fewer averages each group of source channels
    /// whose index modulo the target matches, more clones round-robin, and equal counts
    /// are left alone.
    /// </summary>
    public static short[][] MatchChannelCount(short[][] channels, int target)
    {
        var source = channels.Length;
        // A target below 1, or equal to the current count, returns the same array rather than a
        // copy.
        if (target < 1 || source == target)
            return channels;
        if (target > source)
            return [.. Enumerable.Range(0, target).Select(c => (short[])channels[c % source].Clone())];

        // Every merged channel takes channel 0's length.
        var length = channels[0].Length;
        var result = new short[target][];
        for (var c = 0; c < target; c++)
        {
            // Shrinking 5 channels to 2 averages sources 0, 2 and 4 into channel 0, and sources 1
            // and 3 into channel 1.
            var group = channels.Where((_, i) => i % target == c).ToArray();
            var merged = new short[length];
            for (var s = 0; s < length; s++)
            {
                double sum = 0;
                foreach (var g in group)
                    sum += g[s];
                // Averages round half to even, so -2.5 becomes -2 and 3.5 becomes 4; the clamp
                // keeps the result in 16-bit range.
                var value = (int)Math.Round(sum / group.Length, MidpointRounding.ToEven);
                merged[s] = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
            }
            result[c] = merged;
        }
        return result;
    }
}
