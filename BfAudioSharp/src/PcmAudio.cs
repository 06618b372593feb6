/*
 * Decoded 16-bit PCM per channel; SampleCount is the first channel's length, or zero.
 */
using System;

namespace BfAudioSharp;

public sealed class PcmAudio
{
    public short[][] Channels = Array.Empty<short[]>();
    public int SampleRate;
    public int? LoopStart;
    public int? LoopEnd;
    public int SampleCount => Channels.Length > 0 ? Channels[0].Length : 0;
}
