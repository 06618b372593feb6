/*
 * Converts fonts between plain TrueType/OpenType bytes and an encrypted form with an 8-byte
 * header. The header's two big-endian words are a fixed seed and the payload length, each XORed
 * with a platform key. The payload is the font XORed with the key's four bytes, repeating.
 * DetectPlatform recovers the key, TryDecrypt and Encrypt apply it, and PrepareReplacement uses
 * the target path and any existing target bytes to pass an import through, decrypt it or encrypt
 * it.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace BFontSharp;

public enum BFontPlatform : uint
{
    NX = 0x49621806u,
    Cafe = 0x8CF2DCD9u,
    Win = 0xA6018502u,
}

public static partial class BFont
{
    /// <summary>
    /// Each header's first word is this value XORed with the platform key, so XORing it back yields
    /// the key.
    /// </summary>
    private const uint MagicSeed = 0x7F9A0218u;
    private const int HeaderSize = 8;

    /// <summary>
    /// Returns null for input shorter than the full header, or when the recovered key is not one of
    /// the enum's values.
    /// </summary>
    public static BFontPlatform? DetectPlatform(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            return null;
        }

        uint key = BinaryPrimitives.ReadUInt32BigEndian(data) ^ MagicSeed;
        return Enum.IsDefined(typeof(BFontPlatform), key) ? (BFontPlatform)key : null;
    }

    /// <summary>An encrypted font is one whose header names a platform.</summary>
    public static bool IsEncrypted(ReadOnlySpan<byte> data) => DetectPlatform(data) is not null;

    public static bool IsOpenFont(ReadOnlySpan<byte> data)
    {
        return data.Length >= 4 && Array.IndexOf(OpenFontMagics, BinaryPrimitives.ReadUInt32BigEndian(data)) >= 0;
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> data)
    {
        if (!TryDecrypt(data, out byte[]? font))
        {
            throw new InvalidDataException("Not a BFTTF/BFOTF font.");
        }

        return font;
    }

    public static bool TryDecrypt(ReadOnlySpan<byte> data, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? font)
    {
        font = null;
        if (DetectPlatform(data) is not BFontPlatform platform)
        {
            return false;
        }

        uint seed = (uint)platform;
        // The length word is unmasked with the same key; for example, a 1000-byte payload under
        // key K is stored as 1000 ^ K.
        uint storedLength = BinaryPrimitives.ReadUInt32BigEndian(data[4..]) ^ seed;
        ReadOnlySpan<byte> encrypted = data[HeaderSize..];

        // A few shipped BFTTF files use seed^total-length instead.
        if (storedLength > encrypted.Length)
        {
            if (encrypted.Length < 4)
            {
                return false;
            }

            uint firstMagic = BinaryPrimitives.ReadUInt32BigEndian(encrypted);
            uint alternateSeed = seed ^ (uint)encrypted.Length;
            if (Array.IndexOf(OpenFontMagics, firstMagic ^ alternateSeed) >= 0)
            {
                seed = alternateSeed;
            }
            else if (Array.IndexOf(OpenFontMagics, firstMagic ^ seed) < 0)
            {
                return false;
            }

            storedLength = (uint)encrypted.Length;
        }

        // If the recorded length is shorter than the payload, only that prefix is decoded and the
        // trailing bytes are dropped.
        font = new byte[storedLength];
        Xor(encrypted[..(int)storedLength], font, seed);
        return true;
    }

    public static bool IsFontPath(string path) => HasExtension(path, ".bfotf", ".bfttf", ".ttf", ".otf");

    public static bool IsEncryptedFontPath(string path) => HasExtension(path, ".bfotf", ".bfttf");

    /// <summary>
    /// Fallback key for when no existing target header is available: .bfotf maps to Win, and every
    /// other path maps to NX.
    /// </summary>
    public static BFontPlatform PlatformFor(string path)
    {
        return HasExtension(path, ".bfotf") ? BFontPlatform.Win : BFontPlatform.NX;
    }

    /// <summary>
    /// Input that does not decrypt is returned as the same array, not a copy.
    /// </summary>
    public static byte[] ToOpenFont(byte[] data) => TryDecrypt(data, out byte[]? font) ? font : data;

    public static byte[] PrepareReplacement(ReadOnlySpan<byte> imported, string targetPath, ReadOnlySpan<byte> existingTarget = default)
    {
        bool targetEncrypted = IsEncryptedFontPath(targetPath);
        if (IsEncrypted(imported))
        {
            if (targetEncrypted)
            {
                return imported.ToArray();
            }

            return TryDecrypt(imported, out byte[]? plain) && IsOpenFont(plain)
                ? plain
                : throw new InvalidDataException("Not a valid font file.");
        }

        if (!IsOpenFont(imported))
        {
            throw new InvalidDataException("Not a valid TrueType or OpenType font file.");
        }

        if (!targetEncrypted)
        {
            return imported.ToArray();
        }

        // The existing target's own header key takes precedence over the extension, so a
        // replacement keeps the platform of the file it replaces.
        BFontPlatform platform = DetectPlatform(existingTarget) ?? PlatformFor(targetPath);
        return Encrypt(imported, platform);
    }

    /// <summary>
    /// A trailing ".zs" is stripped first, so "a.bfttf.zs" matches ".bfttf". Comparisons ignore
    /// case.
    /// </summary>
    private static bool HasExtension(string path, params string[] extensions)
    {
        var name = path.AsSpan();
        if (name.EndsWith(".zs", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^3];
        }

        foreach (string extension in extensions)
        {
            if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static byte[] Encrypt(ReadOnlySpan<byte> font, BFontPlatform platform = BFontPlatform.NX)
    {
        // Rejects undefined numbers cast to the enum, since DetectPlatform could not recognise the
        // resulting header.
        if (!Enum.IsDefined(typeof(BFontPlatform), platform))
        {
            throw new ArgumentOutOfRangeException(nameof(platform));
        }

        if (!IsOpenFont(font))
        {
            throw new InvalidDataException("Not a TrueType or OpenType font.");
        }

        uint seed = (uint)platform;
        byte[] encrypted = new byte[HeaderSize + font.Length];
        BinaryPrimitives.WriteUInt32BigEndian(encrypted, MagicSeed ^ seed);
        BinaryPrimitives.WriteUInt32BigEndian(encrypted.AsSpan(4), (uint)font.Length ^ seed);
        Xor(font, encrypted.AsSpan(HeaderSize), seed);
        return encrypted;
    }

    /// <summary>
    /// Source byte i uses key byte i &amp; 3, so position 5 takes keyBytes[1]. Applying the same
    /// key twice restores the input.
    /// </summary>
    private static void Xor(ReadOnlySpan<byte> source, Span<byte> destination, uint key)
    {
        Span<byte> keyBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(keyBytes, key);
        for (int i = 0; i < source.Length; i++)
        {
            destination[i] = (byte)(source[i] ^ keyBytes[i & 3]);
        }
    }

    /// <summary>
    /// Accepted first words of a plain font, looked up both by IsOpenFont and by the decryption
    /// fallback.
    /// </summary>
    private static readonly uint[] OpenFontMagics = [0x00010000u, 0x4F54544Fu, 0x74727565u, 0x74746366u, 0x774F4646u, 0x774F4632u]; // OTTO, true, ttcf, wOFF, wOF2
}
