/*
 * Reads and writes the binary MSBT container. FromBinary checks the magic, reads the 32-byte
 * header, then walks the 16-byte-aligned section headers. It decodes TXT2 into messages first,
 * because LBL1, ATR1, TSY1 and NLI1 attach labels, attributes, styles and line numbers to those
 * messages by index, and labels are checked against Messages.Count. Sections it does not parse are
 * kept as raw bytes. ToBinary replays SectionOrder, rebuilds each known section from Messages and
 * the stored counts, copies unknown sections back, and fills in the header last. Byte order
 * follows BigEndian throughout: SpanReader handles it on reading and the Put helpers on writing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MsbtSharp;

public sealed partial class MsbtFile
{
	/// <summary>
	/// A file shorter than the 32-byte header is rejected even when it starts with the magic.
	/// </summary>
	public static bool IsMsbt(ReadOnlySpan<byte> data)
		=> data.Length >= 32 && data[..8].SequenceEqual("MsgStdBn"u8);

	public static MsbtFile FromBinary(ReadOnlySpan<byte> data)
	{
		if (!IsMsbt(data))
			throw new InvalidDataException("Not an MSBT file.");

		// The byte-order mark sits at offset 8; 0xFE there means FE FF (big-endian), and any other
		// value is read as little-endian.
		var big = data[8] == 0xFE;
		var r = new SpanReader(data, big);

		// The file size at 0x12 is not read here; ToBinary recomputes it. The remaining header
		// fields are stored only so they can be written back unchanged.
		var file = new MsbtFile
		{
			BigEndian = big,
			HeaderReserved = r.U16(0x0A),
			Encoding = (MsbtEncoding)data[12],
			Version = data[13],
			HeaderPadding = data.Slice(0x16, 10).ToArray(),
		};
		var sectionCount = r.U16(0x0E);

		// Sections: name at +0, size at +4, data at +0x10, next section 16-byte aligned.
		var sections = new Dictionary<string, (int Offset, int Size)>();
		// Section headers start right after the 32-byte file header; each is 16 bytes: magic, u32
		// size, then 8 unused bytes.
		var cursor = 0x20;
		for (var i = 0; i < sectionCount; i++)
		{
			if (cursor > data.Length - 16)
				throw new InvalidDataException("MSBT section header runs past the end of the file.");
			var magic = System.Text.Encoding.ASCII.GetString(data.Slice(cursor, 4));
			var size = (int)r.U32(cursor + 4);
			// The size is a u32 cast to int, so values above int.MaxValue turn negative; the size
			// < 0 test catches them.
			if (size < 0 || size > data.Length - cursor - 16)
				throw new InvalidDataException($"MSBT section {magic} runs past the end of the file.");
			file.SectionOrder.Add(magic);
			// If a magic repeats, the later section wins in the dictionary, while SectionOrder
			// still lists both.
			sections[magic] = (cursor + 16, size);
			if (magic is not ("LBL1" or "ATR1" or "TXT2" or "NLI1" or "TSY1"))
				file.UnknownSections.Add(new MsbtSection(magic, data.Slice(cursor + 16, size).ToArray()));
			// Rounds up to the next multiple of 16; for example, cursor 0x20 with size 0x25 gives
			// 0x55, plus 15 is 0x64, masked to 0x60.
			cursor = (cursor + 16 + size + 15) & ~15;
		}

		if (!sections.TryGetValue("TXT2", out var text))
			throw new InvalidDataException("MSBT has no TXT2 section.");
		if (text.Size < 4)
			throw new InvalidDataException("TXT2 section is too small.");
		// TXT2 holds a u32 count followed by count u32 offsets, each relative to the start of the
		// section data.
		var count = (int)r.U32(text.Offset);
		if (count < 0 || count > (text.Size - 4) / 4)
			throw new InvalidDataException("TXT2 message count exceeds the section.");
		for (var i = 0; i < count; i++)
		{
			var startRel = r.U32(text.Offset + 4 + i * 4);
			// A message ends where the next one starts, so offsets must ascend. For example,
			// offsets 12 and 20 in a 30-byte section give messages [12,20) and [20,30).
			var endRel = i + 1 < count
				? r.U32(text.Offset + 8 + i * 4)
				: (uint)text.Size; // last message runs to the end of TXT2
			if (startRel > endRel || endRel > (uint)text.Size)
				throw new InvalidDataException($"TXT2 message {i} lies outside the section.");
			var start = text.Offset + (int)startRel;
			var end = text.Offset + (int)endRel;
			file.Messages.Add(file.ReadMessage(data[start..end], big));
		}

		if (sections.TryGetValue("LBL1", out var labels))
		{
			if (labels.Size < 4)
				throw new InvalidDataException("LBL1 section is too small.");
			file.LabelSlotCount = r.U32(labels.Offset);
			if (file.LabelSlotCount > (uint)(labels.Size - 4) / 8)
				throw new InvalidDataException("LBL1 slot count exceeds the section.");
			var labelEnd = labels.Offset + labels.Size;
			// Each label entry is a length byte, the name and a u32 id. No valid file can hold
			// more than Size/5 entries, and this budget caps the total that all slots may claim.
			var remaining = labels.Size / 5; // every label entry takes at least five bytes
			for (var slot = 0; slot < file.LabelSlotCount; slot++)
			{
				var usedRaw = r.U32(labels.Offset + 4 + slot * 8);
				var bucketRel = r.U32(labels.Offset + 8 + slot * 8);
				if (usedRaw > (uint)remaining || bucketRel > (uint)labels.Size)
					throw new InvalidDataException($"LBL1 slot {slot} lies outside the section.");
				var used = (int)usedRaw;
				remaining -= used;
				var bucket = labels.Offset + (int)bucketRel;
				for (var j = 0; j < used; j++)
				{
					if (bucket >= labelEnd)
						throw new InvalidDataException($"LBL1 slot {slot} runs past the section.");
					var length = data[bucket];
					// The entry needs the name plus four id bytes after the length byte.
					if (length > labelEnd - bucket - 5)
						throw new InvalidDataException($"LBL1 slot {slot} runs past the section.");
					var name = System.Text.Encoding.UTF8.GetString(data.Slice(bucket + 1, length));
					var id = (int)r.U32(bucket + 1 + length);
					bucket += 5 + length;
					if (id < 0 || id >= file.Messages.Count)
						throw new InvalidDataException($"Label {name} points past the message table.");
					// If two labels point to the same message, the later one overwrites the
					// earlier.
					file.Messages[id].Label = name;
				}
			}
		}

		if (sections.TryGetValue("ATR1", out var attributes))
		{
			if (attributes.Size < 8)
				throw new InvalidDataException("ATR1 section is too small.");
			// ATR1 layout: u32 entry count, u32 entry size, the entry table, and then a shared
			// pool that fills the rest of the section.
			var atrCount = (int)r.U32(attributes.Offset);
			file.AttributeCount = atrCount;
			file.AttributeSize = (int)r.U32(attributes.Offset + 4);
			if (atrCount < 0 || file.AttributeSize < 0 || (long)atrCount * file.AttributeSize > attributes.Size - 8)
				throw new InvalidDataException("ATR1 entries exceed the section.");
			var entries = attributes.Offset + 8;
			// Entries beyond the message count are dropped; messages beyond the entry count keep a
			// null Attribute.
			for (var i = 0; i < Math.Min(atrCount, file.Messages.Count); i++)
				file.Messages[i].Attribute = data.Slice(entries + i * file.AttributeSize, file.AttributeSize).ToArray();
			// The pool offset is relative to the section data. For example, 3 entries of 4 bytes
			// put the pool at 8 + 12 = 20.
			var pool = 8 + atrCount * file.AttributeSize;
			file.AttributePool = pool < attributes.Size
				? data.Slice(attributes.Offset + pool, attributes.Size - pool).ToArray()
				: Array.Empty<byte>();
		}

		// TSY1 has no count header: it holds one u32 per message, read by index.
		if (sections.TryGetValue("TSY1", out var styles))
			for (var i = 0; i < Math.Min(styles.Size / 4, file.Messages.Count); i++)
				file.Messages[i].Style = r.U32(styles.Offset + i * 4);

		if (sections.TryGetValue("NLI1", out var lines))
		{
			// Entries are keyed by id, so a repeated id keeps its last line. The sorted map writes
			// ids back in ascending order.
			file.NumberLines = new SortedDictionary<uint, int>();
			if (lines.Size < 4)
				throw new InvalidDataException("NLI1 section is too small.");
			var lineCount = (int)r.U32(lines.Offset);
			if (lineCount < 0 || lineCount > (lines.Size - 4) / 8)
				throw new InvalidDataException("NLI1 entry count exceeds the section.");
			for (var i = 0; i < lineCount; i++)
				file.NumberLines[r.U32(lines.Offset + 4 + i * 8)] = (int)r.U32(lines.Offset + 8 + i * 8);
		}

		return file;
	}

	/// <summary>Reads the string in the shared attribute pool that a 4-byte attribute points to.</summary>
	public string? AttributeString(MsbtMessage m)
	{
		var a = m.Attribute;
		if (a is not { Length: 4 } || AttributePool.Length == 0)
			return null;
		var offset = BigEndian ? BinaryPrimitives.ReadUInt32BigEndian(a) : BinaryPrimitives.ReadUInt32LittleEndian(a);
		// Stored offsets count from the start of ATR1 data, so the pool's own start is subtracted.
		// For example, with AttributeCount 3 the pool starts at 20, so an offset of 28 means pool
		// byte 8.
		var poolStart = 8 + AttributeCount * 4;
		var rel = (int)offset - poolStart;
		if (rel < 0 || rel > AttributePool.Length)
			return null; // not a shared-pool reference (e.g. zero-filled entry)
		return ReadString(AttributePool.AsSpan(rel), out _);
	}

	private string ReadString(ReadOnlySpan<byte> d, out int consumed)
	{
		// Any encoding other than Utf8 or Utf16 is handled as 4-byte code units.
		var unit = Encoding switch { MsbtEncoding.Utf8 => 1, MsbtEncoding.Utf16 => 2, _ => 4 };
		var at = 0;
		while (at + unit <= d.Length && Unit(d, at, unit) != 0)
			at += unit;
		// Math.Min keeps consumed inside the span when no terminator is found before the end.
		consumed = Math.Min(d.Length, at + unit); // include terminator
		return Decode(d[..at]);
	}

	private uint Unit(ReadOnlySpan<byte> d, int at, int unit) => unit switch
	{
		1 => d[at],
		2 => BigEndian ? BinaryPrimitives.ReadUInt16BigEndian(d[at..]) : BinaryPrimitives.ReadUInt16LittleEndian(d[at..]),
		_ => BigEndian ? BinaryPrimitives.ReadUInt32BigEndian(d[at..]) : BinaryPrimitives.ReadUInt32LittleEndian(d[at..]),
	};

	private string Decode(ReadOnlySpan<byte> d) => Encoding switch
	{
		MsbtEncoding.Utf8 => System.Text.Encoding.UTF8.GetString(d),
		MsbtEncoding.Utf16 => (BigEndian ? System.Text.Encoding.BigEndianUnicode : System.Text.Encoding.Unicode).GetString(d),
		_ => new UTF32Encoding(BigEndian, false).GetString(d),
	};

	/// <summary>
	/// Splits one message slice into runs. Code unit 14 opens a tag, 15 closes a tag, 0 ends the
	/// message, and all other units are text. Bytes after the terminator go to Trailing so that
	/// EncodeMessage can reproduce them.
	/// </summary>
	private MsbtMessage ReadMessage(ReadOnlySpan<byte> d, bool big)
	{
		var msg = new MsbtMessage();
		var unit = Encoding switch { MsbtEncoding.Utf8 => 1, MsbtEncoding.Utf16 => 2, _ => 4 };
		var r = new SpanReader(d, big);
		var at = 0;
		var textStart = 0; // text begins right after the previous control element
		// Decodes the pending text from textStart up to the given offset and adds it as a run only
		// when it is non-empty, so adjacent tags produce no empty text runs.
		void FlushText(MsbtMessage msg, int to, ReadOnlySpan<byte> src)
		{
			if (to > textStart)
				msg.Runs.Add(new MsbtText(Decode(src[textStart..to])));
		}
		while (at + unit <= d.Length)
		{
			var element = Unit(d, at, unit);
			if (element == 0)
			{
				FlushText(msg, at, d);
				at += unit;
				textStart = at;
				msg.Trailing = d[textStart..].ToArray();
				return msg;
			}
			if (element == 14)
			{
				FlushText(msg, at, d);
				var p = at + unit;
				// The tag header after the control unit is always three u16 values (group, type,
				// parameter byte count) in file byte order, whatever the code unit width.
				var group = r.U16(p);
				var type = r.U16(p + 2);
				var size = r.U16(p + 4);
				msg.Runs.Add(new MsbtTag(group, type, d.Slice(p + 6, size).ToArray()));
				at = p + 6 + size;
				textStart = at;
				continue;
			}
			if (element == 15)
			{
				FlushText(msg, at, d);
				var p = at + unit;
				msg.Runs.Add(new MsbtTagEnd(r.U16(p), r.U16(p + 2)));
				at = p + 4;
				textStart = at;
				continue;
			}
			at += unit;
		}
		// If the slice ends without a terminator, the pending text is still kept and Trailing
		// stays untouched.
		FlushText(msg, at, d);
		return msg;
	}

	/// <summary>The editable text form. <paramref name="tags"/> describes the game-specific tags (default: TotK).</summary>
	public string ToEditorText(MsbtTags? tags = null) => MsbtTextFormat.Write(this, tags ?? MsbtTags.TotK);

	/// <summary>Applies editor text to this file in place.</summary>
	/// <param name="addNewLabels">When true, labels not yet in this file are added to the catalog.</param>
	public void ApplyEditorText(string text, MsbtTags? tags = null, bool addNewLabels = false)
		=> MsbtTextFormat.Apply(this, text, tags ?? MsbtTags.TotK, addNewLabels);

	public byte[] ToBinary()
	{
		// A copy is used so that adding TXT2 (at the end) or LBL1 (at the front) does not change
		// SectionOrder itself.
		var order = SectionOrder.ToList();
		if (Messages.Count > 0 && !order.Contains("TXT2"))
			order.Add("TXT2");
		if (Messages.Any(m => m.Label != null) && !order.Contains("LBL1"))
			order.Insert(0, "LBL1");

		var bytes = new List<byte>(32);
		bytes.AddRange(new byte[32]); // header written at the end

		foreach (var magic in order)
		{
			var data = magic switch
			{
				"LBL1" => BuildLabels(),
				"ATR1" => BuildAttributes(),
				"TXT2" => BuildText(),
				"NLI1" => BuildNumberLines(),
				"TSY1" => BuildStyles(),
				_ => UnknownSections.FirstOrDefault(s => s.Magic == magic)?.Data ?? Array.Empty<byte>(),
			};
			// The section header assumes a four-character magic; its size counts only the data,
			// not the header or the padding.
			bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(magic));
			AddU32(bytes, (uint)data.Length);
			bytes.AddRange(new byte[8]);
			bytes.AddRange(data);
			while (bytes.Count % 16 != 0)
				bytes.Add(SectionPadding);
		}

		var output = bytes.ToArray();
		"MsgStdBn"u8.CopyTo(output);
		output[8] = BigEndian ? (byte)0xFE : (byte)0xFF;
		output[9] = BigEndian ? (byte)0xFF : (byte)0xFE;
		Put(output, 0x0A, HeaderReserved);
		output[0x0C] = (byte)Encoding;
		output[0x0D] = Version;
		Put(output, 0x0E, (ushort)order.Count);
		// The length is taken after padding, so the stored file size includes the trailing pad
		// bytes.
		Put(output, 0x12, (uint)output.Length);
		// A HeaderPadding shorter than 10 bytes leaves the remaining header bytes zero.
		HeaderPadding.AsSpan(0, Math.Min(10, HeaderPadding.Length)).CopyTo(output.AsSpan(0x16));
		return output;
	}

	private byte[] BuildLabels()
	{
		// A file read without LBL1, or built new, has LabelSlotCount 0 and falls back to 101
		// slots.
		var slots = LabelSlotCount == 0 ? DefaultLabelSlots : LabelSlotCount;
		var buckets = new List<(string Label, int Id)>[slots];
		for (var i = 0; i < buckets.Length; i++)
			buckets[i] = new();
		for (var i = 0; i < Messages.Count; i++)
			if (Messages[i].Label is { } label)
				buckets[LabelHash(label, slots)].Add((label, i));

		var head = new byte[4 + slots * 8];
		Put(head, 0, slots);
		var body = new List<byte>();
		var bodyOffset = head.Length;
		for (var slot = 0; slot < slots; slot++)
		{
			Put(head, 4 + slot * 8, (uint)buckets[slot].Count);
			// Bucket offsets are relative to the LBL1 data, counting the slot table itself. An
			// empty bucket still points at where the next entries begin.
			Put(head, 8 + slot * 8, (uint)(bodyOffset + body.Count));
			foreach (var (name, id) in buckets[slot])
			{
				var utf8 = System.Text.Encoding.UTF8.GetBytes(name);
				body.Add((byte)utf8.Length);
				body.AddRange(utf8);
				AddU32(body, (uint)id);
			}
		}
		return head.Concat(body).ToArray();
	}

	/// <summary>MSBT label hash: the accumulator is multiplied by 1170 and each UTF-8 byte added, modulo <paramref name="slots"/>.</summary>
	internal static int LabelHash(string label, uint slots)
	{
		uint hash = 0;
		foreach (var b in System.Text.Encoding.UTF8.GetBytes(label))
			hash = hash * 1170u + b;
		return (int)(hash % slots);
	}

	private byte[] BuildAttributes()
	{
		var count = Messages.Count;
		var size = AttributeSize;
		var data = new List<byte>();
		AddU32(data, (uint)count);
		AddU32(data, (uint)size);
		// 4-byte attributes hold an offset into the shared pool;
		// shift it when the entry table changes size.
		var delta = size == 4 && AttributePool.Length != 0
			? (8 + count * 4) - (8 + AttributeCount * 4)
			: 0;
		foreach (var msg in Messages)
		{
			// A missing attribute becomes zero bytes; a wrong-sized one is zero-extended or cut to
			// size.
			var buf = msg.Attribute ?? new byte[size];
			if (buf.Length != size)
				Array.Resize(ref buf, size);
			if (delta != 0 && size == 4)
			{
				// The clone leaves the message's own array holding the original offset, so calling
				// ToBinary again does not shift it twice.
				buf = (byte[])buf.Clone();
				var offset = BigEndian ? BinaryPrimitives.ReadUInt32BigEndian(buf) : BinaryPrimitives.ReadUInt32LittleEndian(buf);
				Put(buf, 0, offset + (uint)delta);
			}
			data.AddRange(buf);
		}
		data.AddRange(AttributePool);
		return data.ToArray();
	}

	private byte[] BuildText()
	{
		var count = Messages.Count;
		var data = new List<byte>();
		var messages = new List<byte>();
		AddU32(data, (uint)count);
		// The first message starts right after the count and the offset table. For example, 2
		// messages start at 4 + 8 = 12.
		var messageBase = 4 + count * 4;
		foreach (var msg in Messages)
		{
			AddU32(data, (uint)(messageBase + messages.Count));
			messages.AddRange(EncodeMessage(msg));
		}
		data.AddRange(messages);
		return data.ToArray();
	}

	private byte[] EncodeMessage(MsbtMessage message)
	{
		// Inverse of ReadMessage: control values and the terminator are written at the code unit
		// width, while tag fields are always u16.
		var unit = Encoding switch { MsbtEncoding.Utf8 => 1, MsbtEncoding.Utf16 => 2, _ => 4 };
		var bytes = new List<byte>();
		void Unit(uint value)
		{
			var one = new byte[4];
			switch (unit)
			{
				case 1: one[0] = (byte)value; break;
				case 2: Put(one, 0, (ushort)value); break;
				default: Put(one, 0, value); break;
			}
			bytes.AddRange(one.AsSpan(0, unit).ToArray());
		}
		foreach (var run in message.Runs)
		{
			switch (run)
			{
				case MsbtText text:
					bytes.AddRange(EncodeText(text.Text));
					break;
				case MsbtTag tag:
					Unit(14);
					AddU16(bytes, tag.Group);
					AddU16(bytes, tag.Type);
					AddU16(bytes, (ushort)tag.Params.Length);
					bytes.AddRange(tag.Params);
					break;
				case MsbtTagEnd tagEnd:
					Unit(15);
					AddU16(bytes, tagEnd.Group);
					AddU16(bytes, tagEnd.Type);
					break;
			}
		}
		Unit(0); // terminator
		// Whatever followed the terminator when the file was read is written back after it.
		bytes.AddRange(message.Trailing);
		return bytes.ToArray();
	}

	private byte[] EncodeText(string text) => Encoding switch
	{
		MsbtEncoding.Utf8 => System.Text.Encoding.UTF8.GetBytes(text),
		MsbtEncoding.Utf16 => (BigEndian ? System.Text.Encoding.BigEndianUnicode : System.Text.Encoding.Unicode).GetBytes(text),
		_ => new UTF32Encoding(BigEndian, false).GetBytes(text),
	};

	private byte[] BuildNumberLines()
	{
		var data = new List<byte>();
		// A null map still produces a valid NLI1 with count 0 when the section is in the order.
		var map = NumberLines ?? new SortedDictionary<uint, int>();
		AddU32(data, (uint)map.Count);
		foreach (var (id, line) in map)
		{
			AddU32(data, id);
			AddU32(data, (uint)line);
		}
		return data.ToArray();
	}

	private byte[] BuildStyles()
	{
		var data = new List<byte>();
		foreach (var m in Messages)
			AddU32(data, m.Style ?? 0);
		return data.ToArray();
	}

	private void AddU16(List<byte> to, ushort value) { var b = new byte[2]; Put(b, 0, value); to.AddRange(b); }
	private void AddU32(List<byte> to, uint value) { var b = new byte[4]; Put(b, 0, value); to.AddRange(b); }
	private void Put(byte[] at, int offset, ushort value)
	{
		if (BigEndian) BinaryPrimitives.WriteUInt16BigEndian(at.AsSpan(offset), value);
		else BinaryPrimitives.WriteUInt16LittleEndian(at.AsSpan(offset), value);
	}
	private void Put(byte[] at, int offset, uint value)
	{
		if (BigEndian) BinaryPrimitives.WriteUInt32BigEndian(at.AsSpan(offset), value);
		else BinaryPrimitives.WriteUInt32LittleEndian(at.AsSpan(offset), value);
	}

	/// <summary>
	/// Reads values at absolute offsets in the chosen byte order; an offset outside the span throws
	/// rather than returning a partial value.
	/// </summary>
	private readonly ref struct SpanReader
	{
		private readonly bool _big;
		private readonly ReadOnlySpan<byte> _d;

		public SpanReader(ReadOnlySpan<byte> d, bool big) { _big = big; _d = d; }

		public ushort U16(int at) => !_big ? BinaryPrimitives.ReadUInt16LittleEndian(_d[at..]) : BinaryPrimitives.ReadUInt16BigEndian(_d[at..]);

		public uint U32(int at) => !_big ? BinaryPrimitives.ReadUInt32LittleEndian(_d[at..]) : BinaryPrimitives.ReadUInt32BigEndian(_d[at..]);
	}
}
