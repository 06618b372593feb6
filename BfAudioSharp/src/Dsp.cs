/*
 * Decodes DSP ADPCM channels into 16-bit samples, and converts PCM16 and PCM8 channels the same
 * way. It also converts between sample counts and byte sizes for the 8-byte, 14-sample DSP frame.
 * DspAdpcmInfo.Read pulls the 16 coefficients and two decode contexts from a reader at a given
 * offset. Dsp.Decode then predicts each sample from those coefficients and the two previous
 * samples, starting from a context. Output that the input cannot fill is zeroed.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace BfAudioSharp;

/// <summary>A channel's decode start point.</summary>
public readonly record struct DspContext(ushort PredScale, short Yn1, short Yn2);

public sealed class DspAdpcmInfo {
    public short[] Coefs = new short[16]; // nibble r uses the pair (2r, 2r+1)
    public DspContext Context;
    public DspContext LoopContext;
    public ushort Padding;

    /// <summary>
    /// Layout from at: 16 signed coefficients in bytes 0-31, the start context in 32-37 and the
    /// loop context in 38-43. The padding word at 44 is read only when the buffer reaches at+46;
    /// otherwise it stays 0.
    /// </summary>
    public static DspAdpcmInfo Read(NwReader r, int at) {
        var info = new DspAdpcmInfo();
        for (int i = 0; i < 16; i++)
            info.Coefs[i] = r.S16(at + i * 2);
        info.Context = new DspContext(r.U16(at + 32), r.S16(at + 34), r.S16(at + 36));
        info.LoopContext = new DspContext(r.U16(at + 38), r.S16(at + 40), r.S16(at + 42));
        if (at + 46 <= r.D.Length)
            info.Padding = r.U16(at + 44);
        return info;
    }
}

public static class Dsp {
    public const int FrameSamples = 14;
    public const int FrameBytes = 8;

    public static long Frames(long samples) => (samples + FrameSamples - 1) / FrameSamples;

    // what a channel of `samples` occupies in its file (extra decode bytes excluded)
    public static long ByteLength(long samples) {
        long whole = samples / FrameSamples;
        int rem = (int)(samples % FrameSamples);
        // A partial frame still needs its header byte plus one byte per two samples. For example,
        // 20 samples take one whole frame (8 bytes) plus 1 + (6+1)/2 = 4 bytes, so 12 in all.
        return whole * FrameBytes + (rem == 0 ? 0 : 1 + (rem + 1) / 2);
    }

    // the largest decodable sample count of a channel occupying `bytes` bytes
    public static long SamplesOf(long bytes) => (bytes / FrameBytes) * FrameSamples
        + Math.Max(0, (bytes % FrameBytes - 1) * 2);

    // Decode `data` into `output`, little-endian shorts, continuing from a context.
    public static void Decode(ReadOnlySpan<byte> data, ReadOnlySpan<short> coefs, short yn1, short yn2, Span<short> output) {
        int a = yn1; // newest
        int b = yn2;
        int total = output.Length;
        int written = 0;
        for (int f = 0; written < total && f * FrameBytes < data.Length; f++) {
            int at = f * FrameBytes;
            // The low four bits of the header give the scale as a power of two. Bits 4-6 pick one
            // of the eight coefficient pairs.
            int header = data[at];
            int scale = 1 << (header & 0xf);
            int index = (header >> 4) & 7;
            int c0 = coefs[index * 2];
            int c1 = coefs[index * 2 + 1];
            for (int j = 0; j < FrameSamples && written < total; j++) {
                // Seven data bytes follow the header, two nibbles each, high nibble first. A frame
                // cut short by the end of data ends decoding and zeroes the rest of the output.
                int bp = at + 1 + (j >> 1);
                if (bp >= data.Length) {
                    output[written..].Clear();
                    return;
                }
                int nibble = (j & 1) == 0 ? data[bp] >> 4 : data[bp] & 0xf;
                if (nibble >= 8)
                    nibble -= 16;
                // Coefficients are fixed point with 11 fractional bits. The nibble is scaled into
                // that range and the two prediction terms are added, then 1024 rounds before
                // shifting back.
                int v = ((nibble * scale << 11) + 1024 + c0 * a + c1 * b) >> 11;
                v = Math.Clamp(v, short.MinValue, short.MaxValue);
                output[written++] = (short)v;
                b = a;
                a = v;
            }
        }
        // Reached when the data runs out of frames before the output is full.
        if (written < total)
            output[written..].Clear();
    }

    // One canonical channel -> little-endian shorts: ADPCM decode, PCM16 byteswap, PCM8 <<8.
    public static void Decode(NwCodec codec, ReadOnlySpan<byte> data, DspAdpcmInfo? dsp, Span<short> output) {
        switch (codec) {
            case NwCodec.DspAdpcm:
                if (dsp == null)
                    throw new InvalidDataException("DSP channel without ADPCM info");
                // Decoding always starts from Context; LoopContext is not used here.
                Decode(data, dsp.Coefs, dsp.Context.Yn1, dsp.Context.Yn2, output);
                break;
            // The bytes are read as little-endian, so big-endian data must be swapped first, as
            // NwAudio.CopyCanonical does.
            case NwCodec.Pcm16:
                int n16 = Math.Min(output.Length, data.Length / 2);
                for (int i = 0; i < n16; i++)
                    output[i] = BinaryPrimitives.ReadInt16LittleEndian(data[(i * 2)..]);
                output[n16..].Clear();
                break;
            case NwCodec.Pcm8:
                int n8 = Math.Min(output.Length, data.Length);
                for (int i = 0; i < n8; i++)
                    output[i] = (short)((sbyte)data[i] << 8);
                output[n8..].Clear();
                break;
            default:
                throw new NotSupportedException($"codec {codec}");
        }
    }
}
