/*
 * Services a plugin can call: the game id, romfs and plugin directories, archive-name checks,
 * decompression, recompression against an original, and listing, reading and writing files inside
 * archives.
 */
using System.Collections.Generic;

namespace Tkvsc.Plugins;

public interface IPluginHost
{
    string GameId { get; }
    string RomfsPath { get; }
    string PluginDirectory { get; }
    bool IsArchiveName(string name);
    byte[] Decompress(byte[] data, string logicalPath);
    byte[] CompressLike(byte[] original, byte[] data, string logicalPath);
    IReadOnlyList<string> ListArchive(string archivePath, string innerPath = "");
    byte[] ReadArchiveFile(string archivePath, string innerPath);
    void WriteArchiveFile(string archivePath, string innerPath, byte[] data);
}
