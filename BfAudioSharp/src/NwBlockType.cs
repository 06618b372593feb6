namespace BfAudioSharp;

/// <summary>The 16-bit block and reference type ids of the NW4F formats.</summary>
public static class NwBlockType
{
    // BFSAR blocks: string table, INFO, and FILE (the body internal files are relative to).
    public const ushort Strg = 0x2000;
    public const ushort Info = 0x2001;
    public const ushort Info2 = 0x2002;

    // The eight tables at the start of a BFSAR INFO block.
    public const ushort SoundInfo = 0x2100;
    public const ushort BankInfo = 0x2101;
    public const ushort PlayerInfo = 0x2102;
    public const ushort WaveArchiveInfo = 0x2103;
    public const ushort SoundGroupInfo = 0x2104;
    public const ushort GroupInfo = 0x2105;
    public const ushort FileInfo = 0x2106;
    public const ushort PlayerParam = 0x220B;

    // A sound's detail reference.
    public const ushort StreamSoundInfo = 0x2201;
    public const ushort WaveSoundInfo = 0x2202;
    public const ushort SequenceSoundInfo = 0x2203;

    // A file's location reference.
    public const ushort InternalFileDataInfo = 0x220C;
    public const ushort ExternalFilePathInfo = 0x220D;

    // A channel's codec-parameter reference.
    public const ushort DspAdpcm = 0x0300;
    public const ushort ImaAdpcm = 0x0301;

    // BFSTM/BFSTP blocks.
    public const ushort StreamInfo = 0x4000;
    public const ushort StreamSeek = 0x4001;
    public const ushort StreamData = 0x4002;
    public const ushort StreamRegion = 0x4003;
    public const ushort StreamPdat = 0x4004;

    // BFWAV blocks.
    public const ushort WaveInfo = 0x7000;
    public const ushort WaveData = 0x7001;

    // BFWAR blocks.
    public const ushort WarInfo = 0x6800;
    public const ushort WarFile = 0x6801;

    // BFGRP blocks: INFO, FILE and INFX (dependencies).
    public const ushort GrpInfo = 0x7800;
    public const ushort GrpFile = 0x7801;
    public const ushort GrpDeps = 0x7802;
}
