namespace BfAudioSharp;

/// <summary>Codec of a BWAV block's data region.</summary>
public enum BwavCodec : ushort { Pcm16 = 0, DspAdpcm = 1, Opus = 2 }

/// <summary>Sample codec of an audio data region.</summary>
public enum NwCodec : byte { Pcm8 = 0, Pcm16 = 1, DspAdpcm = 2, ImaAdpcm = 3 }

/// <summary>Send-record sizes of BFSAR sound references: a stream sound's records carry three effect sends.</summary>
public static class SarSoundReferenceType
{
    public const int StreamSound = 3;
}
