using System;

namespace BfAudioSharp;

public static class NwAudio {
    // Bytes a channel of `samples` occupies, per family.
    public static long DataLength(NwCodec codec, long samples) => codec switch {
        NwCodec.Pcm8 => samples,
        NwCodec.Pcm16 => samples * 2,
        NwCodec.DspAdpcm => Dsp.ByteLength(samples),
        NwCodec.ImaAdpcm => (samples + 1) / 2,
        _ => samples
    };

    // Canonical channel bytes: little-endian PCM16 (ADPCM stays ADPCM, PCM8 stays PCM8).
    public static void CopyCanonical(NwCodec codec, bool big, ReadOnlySpan<byte> src, Span<byte> dst) {
        // dst must be at least as long as src. The swap works on dst only, so src is left
        // unchanged.
        src.CopyTo(dst);
        if (codec == NwCodec.Pcm16 && big) {
            // An odd trailing byte is left unswapped.
            for (int i = 0; i + 1 < dst.Length; i += 2)
                (dst[i], dst[i + 1]) = (dst[i + 1], dst[i]);
        }
    }
}
