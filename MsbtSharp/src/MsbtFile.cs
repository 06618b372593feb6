using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace MsbtSharp;

/// <summary>Binary MSBT dialog file: messages, labels and attributes.</summary>
public sealed partial class MsbtFile
{
	/// <summary>
	/// Filler written after each section up to the next 16-byte boundary.
	/// </summary>
	private const byte SectionPadding = 0xAB;
	/// <summary>
	/// Bucket count used when writing LBL1 for a file that had none.
	/// </summary>
	private const uint DefaultLabelSlots = 101;

	/// <summary>MSBT version.</summary>
	public byte Version { get; set; } = 3;

	/// <summary>True when the file is stored big-endian.</summary>
	public bool BigEndian { get; set; }

	/// <summary>Unknown header field kept for round-tripping.</summary>
	public ushort HeaderReserved { get; set; }

	public MsbtEncoding Encoding { get; set; } = MsbtEncoding.Utf16;

	/// <summary>Bytes 22..31 of the header (10 extra bytes).</summary>
	public byte[] HeaderPadding { get; set; } = new byte[10];

	/// <summary>
	/// Section magics in file order; ToBinary writes sections in this order.
	/// </summary>
	public List<string> SectionOrder { get; } = new();
	public List<MsbtMessage> Messages { get; } = new();
	/// <summary>
	/// Sections other than LBL1, ATR1, TXT2, NLI1 and TSY1, kept as raw bytes and written back
	/// unchanged.
	/// </summary>
	public List<MsbtSection> UnknownSections { get; } = new();

	/// <summary>LBL1 hash bucket count, 0 when LBL1 is absent.</summary>
	public uint LabelSlotCount { get; set; }

	/// <summary>Number of entries in the ATR1 section.</summary>
	public int AttributeCount { get; set; }

	/// <summary>Size in bytes of each ATR1 entry, 0 when no ATR1 section.</summary>
	public int AttributeSize { get; set; }

	/// <summary>Shared ATR1 string pool, referenced by 4-byte attributes.</summary>
	public byte[] AttributePool { get; set; } = Array.Empty<byte>();

	/// <summary>NLI1 map: id → message line, null when NLI1 is absent.</summary>
	public SortedDictionary<uint, int>? NumberLines { get; set; }
}
