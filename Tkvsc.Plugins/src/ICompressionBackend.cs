/*
 * Compression contract: IsCompressed detects packed data, and Decompress and Compress convert it.
 */
using System;

namespace Tkvsc.Plugins;

public interface ICompressionBackend
{
    bool IsCompressed(ReadOnlySpan<byte> data);
    byte[] Decompress(byte[] data, string logicalPath);
    byte[] Compress(byte[] data, string logicalPath);
}
