namespace BfAudioSharp;

/// <summary>One block inside an NW4F container: its type id, offset and size.</summary>
public readonly record struct NwBlock(ushort Type, int Offset, int Size);
