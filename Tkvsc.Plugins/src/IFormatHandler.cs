using System;

namespace Tkvsc.Plugins;

public interface IFormatHandler
{
    /// <summary>Matches encrypted/obfuscated payloads by magic. Plaintext formats return false.</summary>
    bool Matches(ReadOnlySpan<byte> data) => false;
    string Read(byte[] data, string logicalPath);
    byte[] Write(byte[] original, string text, string logicalPath);
}
