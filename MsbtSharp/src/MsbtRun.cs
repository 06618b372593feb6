using System;
using System.Collections.Generic;
using System.Linq;

namespace MsbtSharp;

/// <summary>
/// Represents a decoded portion of an in‑game message.
/// A message consists of plain text and inline tags.
/// </summary>
public abstract record MsbtRun;

/// <summary>
/// A run of plain text within a message.
/// </summary>
public sealed record MsbtText(string Text) : MsbtRun;

/// <summary>
/// A tag opening, identified by its group and type, with its raw parameters.
/// </summary>
public sealed record MsbtTag(ushort Group, ushort Type, byte[] Params) : MsbtRun;

/// <summary>
/// A tag closing, identified by its group and type.
/// </summary>
public sealed record MsbtTagEnd(ushort Group, ushort Type) : MsbtRun;

/// <summary>
/// A single message: optional label, attribute and style, with its contents held as an ordered list
/// of runs. PlainText concatenates only the MsbtText runs, so tags and tag closings contribute
/// nothing; a message with no text runs yields an empty string.
/// </summary>
public sealed class MsbtMessage
{
    /// <summary>
    /// The label for the message.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// The raw attribute for the message.
    /// </summary>
    public byte[]? Attribute { get; set; }

    /// <summary>
    /// The style for the message, if present.
    /// </summary>
    public uint? Style { get; set; }

    /// <summary>
    /// The runs that make up the message contents.
    /// </summary>
    public List<MsbtRun> Runs { get; } = [];

    /// <summary>
    /// The plain‑text representation of <see cref="Runs"/> with markup removed.
    /// </summary>
    public string PlainText =>
        string.Concat(Runs.OfType<MsbtText>().Select(t => t.Text));

    /// <summary>
    /// Bytes kept after the message contents, stored as given. Defaults to an empty array, so it is
    /// never null for a new message, unlike Label, Attribute and Style.
    /// </summary>
    public byte[] Trailing { get; set; } = [];
}

public sealed record MsbtSection(string Magic, byte[] Data);
