using System;

namespace BymlSharp;

/// <summary>BYML wire version constants.</summary>
/// <remarks>
/// Version information is passed around as a plain <see cref="int"/>;
/// <see cref="BymlFile.Version"/> is an int, and the named values live in
/// <see cref="BymlVersion"/>.
/// </remarks>
public static class BymlVersion
{
    /// <summary>Wii U version.</summary>
    public const int WiiU = 2;

    /// <summary>Switch version.</summary>
    public const int Switch = 3;

    /// <summary>The newest supported version.</summary>
    public const int Latest = 7;

    /// <summary>The version written when none is given.</summary>
    public const int Default = Latest;

    public const int Minimum = 1;
    public const int Maximum = Latest;

    /// <summary>
    /// Both bounds are inclusive, so 1 through 7 pass; 0, negatives and 8 or above are rejected,
    /// and writing such a version throws.
    /// </summary>
    public static bool IsSupported(int version) => version is >= Minimum and <= Maximum;
}
