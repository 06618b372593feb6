/*
 * Builds RIFF WAVE files by hand and checks that Wav.Parse reads several formats into the same
 * 16-bit channels: 16-, 24- and 32-bit integer PCM, the extensible form, and 32-bit float. It also
 * checks the sample rate and the smpl loop. A second test round-trips Wav.Write, clips a data
 * chunk that declares more bytes than are present, and expects 8-bit PCM and format tag 2 to be
 * rejected.
 */
namespace BfAudioSharp.Tests;

using System.Buffers.Binary;

public class WavTests
{
    /// <summary>
    /// short.MaxValue and short.MinValue are included so that converting back from the wider and
    /// float forms must hit the extremes exactly.
    /// </summary>
    static readonly short[] Left = [0x1234, -2, short.MaxValue], Right = [-300, short.MinValue, 7];

    // fmt (40 bytes when extensible, sub-format tag at 24), an odd-sized chunk with its pad byte,
    // a smpl loop, then the data.
    static byte[] Riff(int format, int bits, byte[] data)
    {
        var fmt = new byte[format == 0xFFFE ? 40 : 16];
        BinaryPrimitives.WriteUInt16LittleEndian(fmt, (ushort)format);
        // Channel count 2 goes at byte 2, the sample rate at 4 and bits per sample at 14; byte
        // rate and block align stay 0.
        fmt[2] = 2;
        BinaryPrimitives.WriteInt32LittleEndian(fmt.AsSpan(4), 22050);
        fmt[14] = (byte)bits;
        if (format == 0xFFFE)
            fmt[24] = 1;
        var smpl = new byte[60];
        // In smpl, byte 28 is the loop count and the first loop's start and end sit at 44 and 48,
        // so the file loops from sample 1 to sample 3.
        smpl[28] = 1;
        smpl[44] = 1;
        smpl[48] = 3;
        var w = new MemoryStream();
        w.Write("RIFF\0\0\0\0WAVE"u8);
        foreach (var (id, body) in new[] { ("fmt ", fmt), ("junk", new byte[3]), ("smpl", smpl), ("data", data) })
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes(id));
            w.Write(BitConverter.GetBytes(body.Length));
            w.Write(body);
            // Chunks are padded to an even length, so the 3-byte junk chunk gets one pad byte that
            // the parser has to step over.
            if (body.Length % 2 == 1)
                w.WriteByte(0);
        }
        return w.ToArray();
    }

    [Theory]
    [InlineData(1, 16)]
    [InlineData(1, 24)]
    [InlineData(0xFFFE, 24)]
    [InlineData(1, 32)]
    [InlineData(3, 32)]
    public void ParsesEverySupportedSampleFormat(int format, int bits)
    {
        var data = new MemoryStream();
        // Frames are interleaved left then right. Each wider form keeps the 16-bit value in its
        // top bits: 24-bit puts filler 0xAB below it, and 32-bit integer puts 0xABCD below it.
        // Float stores s / 32767. In every case the parser must drop the filler or scale back to
        // the exact short.
        for (var i = 0; i < 3; i++)
            foreach (var s in new[] { Left[i], Right[i] })
                data.Write(bits switch
                {
                    16 => BitConverter.GetBytes(s),
                    24 => [0xAB, .. BitConverter.GetBytes(s)],
                    _ when format == 3 => BitConverter.GetBytes(s / 32767f),
                    _ => BitConverter.GetBytes(s << 16 | 0xABCD),
                });
        var audio = Wav.Parse(Riff(format, bits, data.ToArray()));
        Assert.Equal((22050, 1, 3), (audio.SampleRate, audio.LoopStart, audio.LoopEnd));
        Assert.Equal([Left, Right], audio.Channels);
    }

    [Fact]
    public void WriteParsesBackAndOtherFormatsAreRejected()
    {
        // With no loop set, LoopEnd reads back as null.
        var audio = Wav.Parse(Wav.Write(new PcmAudio { SampleRate = 32000, Channels = [Left, Right] }));
        Assert.Equal((32000, null), (audio.SampleRate, audio.LoopEnd));
        Assert.Equal([Left, Right], audio.Channels);
        // A streamed file declares the largest data size; the data is clipped to the bytes present.
        var streamed = Wav.Write(new PcmAudio { SampleRate = 32000, Channels = [Left, Right] });
        BinaryPrimitives.WriteUInt32LittleEndian(streamed.AsSpan(40), uint.MaxValue);
        Assert.Equal([Left, Right], Wav.Parse(streamed).Channels);
        // 8-bit PCM and format tag 2 are outside the supported set, so both throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Wav.Parse(Riff(1, 8, new byte[6])));
        Assert.Throws<InvalidDataException>(() => Wav.Parse(Riff(2, 16, new byte[6])));
    }
}
