/*
 * Converts between RIFF WAV bytes and PcmAudio. Parse checks the RIFF/WAVE tags with IsWav, then
 * walks the chunk list to collect the fmt, data and optional smpl chunks. It then turns each
 * interleaved sample into 16-bit values in per-channel arrays. Write emits a fixed 44-byte header
 * followed by interleaved 16-bit PCM, and does not write loop points.
 */
using System.Buffers.Binary;

namespace BfAudioSharp;

/// <summary>Minimal WAV read (16/24/32-bit PCM, 32-bit float) and 16-bit PCM write, any channel count.</summary>
public static class Wav
{
    public static bool IsWav(ReadOnlySpan<byte> data) =>
        data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WAVE"u8);

    public static PcmAudio Parse(ReadOnlySpan<byte> wav)
    {
        if (!IsWav(wav)) throw new InvalidDataException("Not a RIFF WAV file");
        ReadOnlySpan<byte> fmt = default, data = default;
        bool hasFmt = false, hasData = false;
        int? loopStart = null, loopEnd = null;

        int pos = 12;
        while (pos + 8 <= wav.Length)
        {
            var id = wav.Slice(pos, 4);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(wav[(pos + 4)..]);
            // The declared size is clamped to the bytes actually left, so a truncated final chunk
            // yields a short body instead of throwing. For example, size 1000 with 600 bytes
            // remaining gives a 600-byte body.
            int available = (int)Math.Min(size, (uint)(wav.Length - pos - 8));
            var body = wav.Slice(pos + 8, available);
            if (id.SequenceEqual("fmt "u8)) { fmt = body; hasFmt = true; }
            else if (id.SequenceEqual("data"u8)) { data = body; hasData = true; }
            else if (id.SequenceEqual("smpl"u8) && body.Length >= 52 && BinaryPrimitives.ReadUInt32LittleEndian(body[28..]) >= 1)
            {
                loopStart = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[44..]);
                loopEnd = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[48..]);
            }
            // The sum is taken in long and capped at the end so it can't overflow int, and odd-sized
            // chunks skip a pad byte as RIFF requires.
            pos = (int)Math.Min(pos + 8L + size + (size & 1), wav.Length);
        }
        if (!hasFmt || !hasData || fmt.Length < 16) throw new InvalidDataException("WAV file is missing fmt or data chunk");
        int format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
        int chans = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
        int rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..]);
        int bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
        // Tag 0xFFFE is WAVE_FORMAT_EXTENSIBLE, and the first two bytes of its sub-format GUID
        // hold the usable tag: 1 for PCM, 3 for float.
        if (format == 0xFFFE && fmt.Length >= 26)
            format = BinaryPrimitives.ReadUInt16LittleEndian(fmt[24..]);   // real tag in the extensible sub-format GUID
        if (chans < 1) throw new InvalidDataException("WAV has no channels");
        int bytesPerSample = bits / 8;
        bool pcm = format == 1 && bits is 16 or 24 or 32;
        if (!pcm && !(format == 3 && bits == 32))
            throw new InvalidDataException($"Unsupported WAV format (format={format}, bits={bits}); use 16-bit PCM, 24-bit PCM, or 32-bit float");
        // Integer division drops any trailing partial frame. For example, 10 data bytes of 16-bit
        // stereo give 10/2/2 = 2 frames, and the last 2 bytes are ignored.
        int frames = data.Length / bytesPerSample / chans;
        var channels = new short[chans][];
        for (int c = 0; c < chans; c++) channels[c] = new short[frames];
        for (int i = 0; i < frames * chans; i++)
        {
            var s = data[(i * bytesPerSample)..];
            short v;
            // Float 0.5 scales to 16383.5 and rounds to even, giving 16384, while out-of-range
            // floats are clamped. For 24-bit samples, bytes 00 80 FF build 0xFF800000, and the
            // arithmetic shift by 16 keeps the sign, giving -128.
            if (format == 3)   // IEEE float; WAV convention is a ±1.0 full scale
                v = (short)Math.Clamp((int)Math.Round(BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(s)) * 32767d, MidpointRounding.ToEven), short.MinValue, short.MaxValue);
            else if (bits == 16)
                v = BinaryPrimitives.ReadInt16LittleEndian(s);
            else if (bits == 24)   // keep the top 16 bits
                v = (short)(((s[2] << 24) | (s[1] << 16) | (s[0] << 8)) >> 16);
            else
                v = (short)(BinaryPrimitives.ReadInt32LittleEndian(s) >> 16);
            // Sample i belongs to channel i % chans at frame i / chans, so stereo sample 5 lands
            // in channel 1, frame 2.
            channels[i % chans][i / chans] = v;
        }
        return new PcmAudio { SampleRate = rate, Channels = channels, LoopStart = loopStart, LoopEnd = loopEnd };
    }

    public static byte[] Write(PcmAudio audio)
    {
        int chans = audio.Channels.Length, frames = audio.SampleCount;
        int dataSize = frames * chans * 2;
        var w = new byte[44 + dataSize];
        "RIFF"u8.CopyTo(w);
        // The RIFF size excludes the 8-byte RIFF header itself, so the remaining 36 header bytes
        // plus the data are counted.
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(4), (uint)(36 + dataSize));
        "WAVEfmt "u8.CopyTo(w.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(w.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(w.AsSpan(22), (ushort)chans);
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(24), (uint)audio.SampleRate);
        // The byte rate is rate × chans × 2 and the block align is chans × 2, both because every
        // sample is written as 16 bits.
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(28), (uint)(audio.SampleRate * chans * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(w.AsSpan(32), (ushort)(chans * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(w.AsSpan(34), 16);
        "data"u8.CopyTo(w.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(40), (uint)dataSize);
        int o = 44;
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < chans; c++)
            { BinaryPrimitives.WriteInt16LittleEndian(w.AsSpan(o), audio.Channels[c][f]); o += 2; }
        return w;
    }
}
