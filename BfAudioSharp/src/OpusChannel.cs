/*
 * Decodes one mono Opus channel from a chunked layout. A little-endian header chunk (magic, size,
 * then channel count, sample rate and pre-skip) is followed by a data chunk of length-prefixed
 * packets. Each packet is decoded with Concentus and the first pre-skip samples are dropped.
 * Samples are copied until the requested count is reached, and any shortfall stays zero.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Concentus;

namespace BfAudioSharp;

// Decodes an Opus channel of a .bwav into little-endian PCM16.
internal static class OpusChannel {
    const uint HeaderMagic = 0x8000_0001;
    const uint DataMagic = 0x8000_0004;

    public static short[] Decode(ReadOnlySpan<byte> data, int samples) {
        if (data.Length < 8 || BinaryPrimitives.ReadUInt32LittleEndian(data) != HeaderMagic)
            throw new InvalidDataException("The Opus channel does not start with a header chunk.");
        int headerSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        if (headerSize < 24 || data.Length < 8 + headerSize)
            throw new InvalidDataException("The Opus header chunk is truncated.");

        // the Opus header, after the magic and size words
        var header = data.Slice(8, headerSize);
        int channels = header[1];
        uint inputRate = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        // Pre-skip is read at offset 20 of the header chunk body, so a headerSize of at least 24
        // covers it.
        int preSkip = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
        if (channels != 1)
            throw new NotSupportedException($"Opus channel with {channels} channels (only mono is used in a BWAV).");

        int at = 8 + headerSize;
        if (data.Length < at + 8 || BinaryPrimitives.ReadUInt32LittleEndian(data[at..]) != DataMagic)
            throw new InvalidDataException("The Opus channel has no data chunk.");
        int packetBytes = (int)BinaryPrimitives.ReadUInt32LittleEndian(data[(at + 4)..]);
        at += 8;
        int end = Math.Min(data.Length, at + packetBytes);

        var decoder = OpusCodecFactory.CreateDecoder((int)inputRate, 1);
        var output = new short[samples];
        var frame = new short[5760];          // 120 ms at 48 kHz, the Opus maximum
        int written = 0;
        int skip = preSkip;
        var packet = new byte[1283];          // 255 * 5 + 8
        while (at + 8 <= end && written < samples) {
            // Each packet has an 8-byte prefix whose first word is its big-endian byte size; the
            // second word is skipped. A zero or overrunning size stops decoding.
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(data[at..]);
            at += 8;
            if (size <= 0 || at + size > end)
                break;
            data.Slice(at, size).CopyTo(packet);
            at += size;
            int n = decoder.Decode(packet.AsSpan(0, size), frame, frame.Length, false);
            // For example, with preSkip 312 and a first packet of 960 samples, 312 are dropped and
            // 648 kept. Later packets are kept whole.
            int drop = Math.Min(skip, n);
            skip -= drop;
            int take = Math.Min(n - drop, samples - written);
            Array.Copy(frame, drop, output, written, take);
            written += take;
        }
        return output;
    }
}
