/*
 * Plain data holders for audio metadata: per-file stream properties with their tracks and named
 * markers. An entry ties a name hash to that metadata and two offsets. There is no logic, only
 * defaults.
 */
using System.Collections.Generic;

namespace BfAudioSharp;

public sealed class TotkAmtaMarker {
    public string Name = "";
    public uint Id;
    public uint Start;
    public uint Length;
}

public sealed class TotkAmtaTrack {
    public uint ChannelCount;
    public float Volume;
}

public sealed class TotkAmta {
    public uint SampleRate;
    public int ChannelCount;
    public List<TotkAmtaTrack> StreamTracks = [];
    public uint SampleCount;
    public uint LoopStart;
    public bool IsLooped;
    public float VolumeDb;
    /// <summary>
    /// Defaults to 1, the linear gain matching the 0 dB default of VolumeDb.
    /// </summary>
    public double VolumeLinear = 1;
    public float? AmplitudePeak;
    public string Name = "";
    public string AudioType = "Stream";
    public List<TotkAmtaMarker> Markers = [];
}

public sealed class TotkBarsEntry {
    public uint NameHash;
    public int AmtaOffset;
    public string Name = "";
    public int BwavOffset = -1;
    public TotkAmta Metadata = new();
}
