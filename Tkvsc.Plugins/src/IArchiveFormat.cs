/*
 * Contract for an archive format: Matches tests raw bytes, Read unpacks named files, and Write
 * repacks them alongside the original bytes.
 */
using System;
using System.Collections.Generic;

namespace Tkvsc.Plugins;

public sealed record ArchiveFile(string Name, byte[] Data);

public interface IArchiveFormat
{
    bool Matches(ReadOnlySpan<byte> data);
    IReadOnlyList<ArchiveFile> Read(byte[] data, string logicalPath);
    byte[] Write(IReadOnlyList<ArchiveFile> files, byte[] original, string logicalPath);
}
