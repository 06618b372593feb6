/*
 * Parses a BFSAR sound archive from a byte span into plain record lists. FromBinary reads the
 * common header, checks the magic and reads the STRG block (string table and lookup tree). It then
 * hands the INFO body to ReadInfo, together with the body offset of the Info2 block so internal
 * file records can copy their bytes. ReadInfo dispatches each of INFO's eight refs by its type
 * tag, and ReadSound decodes one sound record plus its stream, wave or sequence detail. Every
 * offset is taken relative to the record or table it was read from, and all reads share one
 * NwReader in the header's byte order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BfAudioSharp;

/// <summary>
/// Sound archive (BFSAR). Holds the string table and tree, the sound, sound
/// group, bank, wave archive, group, player and file tables, and the player
/// limits.
/// </summary>
public sealed class BfsarFile
{
    public NwHeader Header = new();

    /// <summary>STRG root-tree node index.</summary>
    public int TreeRoot;

    /// <summary>
    /// Indexed by string ID, which is how NameOf resolves a StringId; order follows the STRG table.
    /// </summary>
    public List<string> Strings = new();
    /// <summary>
    /// Nodes in table order; TreeRoot and each node's Left/Right are indices into this list.
    /// </summary>
    public List<SarStringNode> Tree = new();
    public List<SarSoundInfo> Sounds = new();
    public List<SarSoundGroupInfo> SoundGroups = new();
    public List<SarBankInfo> Banks = new();
    public List<SarWaveArchiveInfo> WaveArchives = new();
    public List<SarGroupInfo> Groups = new();
    public List<SarPlayerInfo> Players = new();
    /// <summary>
    /// Stays null unless INFO holds a PlayerParam ref; if several appear, the last one read wins.
    /// </summary>
    public SarPlayerLimits? PlayerLimits;
    public List<SarFileInfo> Files = new();

    public bool BigEndian => Header.BigEndian;

    // ---- String lookup -------------------------------------------------------

    /// <summary>STRG string for a sound's StringId, or null if anonymous/unresolvable.</summary>
    public string? NameOf(uint? stringId) =>
        stringId is uint i && i < Strings.Count ? Strings[(int)i] : null;

    // ---- Parse ---------------------------------------------------------------

    public static BfsarFile FromBinary(ReadOnlySpan<byte> d)
    {
        var f = new BfsarFile { Header = NwHeader.Read(d) };
        if (f.Header.Magic != "FSAR")
            throw new InvalidDataException("not a BFSAR");
        // Every multi-byte read below follows the endianness flag from the header.
        var r = new NwReader(d, f.BigEndian);

        // Block bodies start 8 bytes past the block offset, after the block's own header.
        if (f.Header.Find(NwBlockType.Strg) is { } strg)
            f.ReadStrings(r, strg.Offset + 8);
        // Passing -1 when the Info2 block is absent tells ReadInfo to skip copying internal file
        // bytes.
        var file = f.Header.Find(NwBlockType.Info2);
        if (f.Header.Find(NwBlockType.Info) is { } info)
            f.ReadInfo(r, info.Offset + 8, file is { } fb ? fb.Offset + 8 : -1);
        return f;
    }

    /// <summary>
    /// b is the STRG body; it starts with two 8-byte refs, and both of their offsets are relative
    /// to b.
    /// </summary>
    private void ReadStrings(NwReader r, int b)
    {
        var tbl = r.Ref(b); // string table (an offset list of StringEntry)
        var ttbl = r.Ref(b + 8); // string tree
        if (!tbl.IsNull)
        {
            // The table is a u32 count followed by 12-byte sized refs, so with count 2 the entries
            // sit at e+4 and e+16.
            int e = b + tbl.Offset;
            int count = (int)r.U32(e);
            for (int i = 0; i < count; i++)
            {
                var sr = r.SizedRef(e + 4 + i * 12);
                // String offsets are relative to the table start e, not to b; the size half of
                // each sized ref is not used.
                Strings.Add(r.CStr(e + sr.Offset));
            }
        }

        if (!ttbl.IsNull)
        {
            int e = b + ttbl.Offset;
            // Tree header: s32 root index, then u32 node count, then 20-byte nodes.
            TreeRoot = r.S32(e);
            int count = (int)r.U32(e + 4);
            for (int i = 0; i < count; i++)
            {
                // Node 3, for example, starts at e+68; its fields are a u16 leaf flag, u16 bit,
                // s32 left, s32 right, s32 string ID and u32 item ID.
                int n = e + 8 + i * 20;
                Tree.Add(new SarStringNode
                {
                    Leaf = r.U16(n) != 0,
                    Bit = r.U16(n + 2),
                    Left = r.S32(n + 4),
                    Right = r.S32(n + 8),
                    StringId = r.S32(n + 12),
                    ItemId = r.U32(n + 16),
                });
            }
        }
    }

    /// <summary>
    /// Reads a u32 count followed by that many u32 IDs, throwing before allocation when the count
    /// cannot fit in the remaining data.
    /// </summary>
    private static uint[] IdTable(NwReader r, int at)
    {
        uint count = r.U32(at);
        // Capacity is (bytes after at, minus the count field) / 4, clamped at zero, so with 20
        // bytes left a count of 4 passes and 5 throws; comparing as uint keeps a huge count from
        // turning negative.
        if (count > (uint)Math.Max(0, r.D.Length - at - 4) / 4)
            throw new InvalidDataException("ID table extends past the end of the data");
        int n = (int)count;
        var a = new uint[n];
        for (int i = 0; i < n; i++)
            a[i] = r.U32(at + 4 + i * 4);
        return a;
    }

    /// <summary>
    /// b is the INFO body; fileBody is the Info2 body, or -1 when there is none.
    /// </summary>
    private void ReadInfo(NwReader r, int b, int fileBody)
    {
        // 8 NwRefs, one per entry kind, in block order.
        var t = new NwRef[8];
        // The eight refs sit at b, b+8, ... b+56.
        for (int i = 0; i < 8; i++)
            t[i] = r.Ref(b + i * 8);
        // Tables are chosen by ref type, not position; null refs and unknown types are skipped,
        // and a repeated type appends to the same list.
        foreach (var table in t)
        {
            if (table.IsNull)
                continue;
            // Table offsets are relative to the INFO body; entry offsets from RefTable are
            // relative to tableAt.
            int tableAt = b + table.Offset;
            switch (table.Type)
            {
                case NwBlockType.SoundInfo:
                    foreach (var e in r.RefTable(tableAt))
                        Sounds.Add(ReadSound(r, tableAt + e.Offset));
                    break;
                // Sound group record: start ID and end ID, a file-ID table ref at +8, a
                // wave-archive ref at +16, and optional params at +24.
                case NwBlockType.SoundGroupInfo:
                    foreach (var e in r.RefTable(tableAt))
                    {
                        int at = tableAt + e.Offset;
                        var g = new SarSoundGroupInfo { StartId = r.U32(at), EndId = r.U32(at + 4) };
                        var rf = r.Ref(at + 8);
                        if (!rf.IsNull)
                            g.FileIds = IdTable(r, at + rf.Offset);
                        var rwa = r.Ref(at + 16);
                        if (!rwa.IsNull) // double Ref → table
                        {
                            // The ref at +16 points to a second ref, so the table position adds
                            // both offsets to the record start: at + rwa.Offset + p.Offset.
                            var p = r.Ref(at + rwa.Offset);
                            if (!p.IsNull)
                                g.WaveArchiveIds = IdTable(r, at + rwa.Offset + p.Offset);
                        }
                        g.Params = SarOptionalParams.Read(r, at + 24);
                        SoundGroups.Add(g);
                    }

                    break;
                // Bank record: file ID, a wave-archive ID table ref at +4 (relative to the
                // record), and params at +12.
                case NwBlockType.BankInfo:
                    foreach (var e in r.RefTable(tableAt))
                    {
                        int at = tableAt + e.Offset;
                        var bk = new SarBankInfo { FileId = r.U32(at) };
                        var rf = r.Ref(at + 4);
                        if (!rf.IsNull)
                            bk.WaveArchiveIds = IdTable(r, at + rf.Offset);
                        bk.Params = SarOptionalParams.Read(r, at + 12);
                        Banks.Add(bk);
                    }

                    break;
                // Wave archive record: file ID, a u32 where any nonzero value sets LoadIndividual,
                // and params at +8.
                case NwBlockType.WaveArchiveInfo:
                    foreach (var e in r.RefTable(tableAt))
                    {
                        int at = tableAt + e.Offset;
                        WaveArchives.Add(new SarWaveArchiveInfo
                        {
                            FileId = r.U32(at),
                            LoadIndividual = r.U32(at + 4) != 0,
                            Params = SarOptionalParams.Read(r, at + 8),
                        });
                    }

                    break;
                // Group and player records share one shape: a leading u32 followed by params at
                // +4.
                case NwBlockType.GroupInfo:
                    foreach (var e in r.RefTable(tableAt))
                    {
                        int at = tableAt + e.Offset;
                        Groups.Add(new SarGroupInfo { FileId = r.U32(at), Params = SarOptionalParams.Read(r, at + 4) });
                    }

                    break;
                case NwBlockType.PlayerInfo:
                    foreach (var e in r.RefTable(tableAt))
                    {
                        int at = tableAt + e.Offset;
                        Players.Add(new SarPlayerInfo { PlayableSoundMax = r.U32(at), Params = SarOptionalParams.Read(r, at + 4) });
                    }

                    break;
                // Each file record opens with one ref whose type tells internal data from an
                // external path.
                case NwBlockType.FileInfo:
                    foreach (var e in r.RefTable(tableAt))
                    {
                        int at = tableAt + e.Offset;
                        var loc = r.Ref(at); // internal data or external path
                        // LocationType is kept even when the ref is null, so callers can still see
                        // the tag.
                        var fi = new SarFileInfo { LocationType = loc.Type };
                        if (!loc.IsNull)
                        {
                            int dat = at + loc.Offset;
                            if (loc.Type == NwBlockType.InternalFileDataInfo)
                            {
                                // Internal info is a 12-byte sized ref followed by a ref at +12 to
                                // the attached group ID table.
                                var d = r.SizedRef(dat);
                                fi.Internal = d;
                                var ag = r.Ref(dat + 12);
                                if (!ag.IsNull)
                                    fi.AttachedGroups = IdTable(r, dat + ag.Offset);
                                // Bytes are copied only when FILE exists and offset+size fits the
                                // data; the long cast stops the sum from wrapping, e.g. body 0x40,
                                // offset 0x100, size 0x20 needs length of at least 0x160,
                                // otherwise Data is left unset.
                                if (!d.IsNull && fileBody >= 0
                                    && fileBody + d.Offset + (long)d.Size <= r.D.Length)
                                    fi.Data = r.D.Slice(fileBody + d.Offset, (int)d.Size).ToArray();
                            }
                            else if (loc.Type == NwBlockType.ExternalFilePathInfo)
                            {
                                // The path string is read directly at the ref target.
                                fi.ExternalPath = r.CStr(dat);
                            }
                        }

                        Files.Add(fi);
                    }

                    break;
                // PlayerParam is a single fixed record rather than a table: seven u16 limits at 0
                // to 12, a u8 at 14, byte 15 skipped, and a u32 at 16.
                case NwBlockType.PlayerParam:
                    PlayerLimits = new SarPlayerLimits
                    {
                        SequenceSoundMax = r.U16(tableAt),
                        SequenceTrackMax = r.U16(tableAt + 2),
                        StreamSoundMax = r.U16(tableAt + 4),
                        StreamTrackMax = r.U16(tableAt + 6),
                        StreamChannelMax = r.U16(tableAt + 8),
                        WaveSoundMax = r.U16(tableAt + 10),
                        WaveTrackMax = r.U16(tableAt + 12),
                        StreamBufferTimes = r.U8(tableAt + 14),
                        Options = r.U32(tableAt + 16),
                    };
                    break;
            }
        }
    }

    // ---- Sound record ----------------------------------------------------------

    private static SarSoundInfo ReadSound(NwReader r, int at)
    {
        // Record layout: file ID, player ID, u8 volume, u8 remote filter, u16 padding, detail ref
        // at +12, params at +20.
        var s = new SarSoundInfo
        {
            FileId = r.U32(at),
            PlayerId = r.U32(at + 4),
            Volume = r.U8(at + 8),
            RemoteFilter = r.U8(at + 9),
            Padding = r.U16(at + 10),
        };
        // Detail ref; its type selects stream, wave or sequence info.
        var det = r.Ref(at + 12);
        // DetailType and Params are filled before the null check, so a sound without detail still
        // carries both.
        s.DetailType = det.Type;
        s.Params = SarOptionalParams.Read(r, at + 20);
        if (det.IsNull)
            return s;
        // The detail offset is relative to the sound record start.
        int a = at + det.Offset;
        switch (det.Type)
        {
            // Stream detail: u16 valid tracks, u16 channel count, track table ref at +4, f32 pitch
            // at +12, send ref at +16, extension ref at +24 and prefetch file ID at +32.
            case NwBlockType.StreamSoundInfo:
                var st = new SarStreamSoundInfo
                {
                    ValidTracks = r.U16(a),
                    ChannelCount = r.U16(a + 2),
                    Pitch = r.F32(a + 12),
                };
                var tt = r.Ref(a + 4); // table of StreamTrackInfo
                if (!tt.IsNull)
                {
                    int t = a + tt.Offset;
                    foreach (var e in r.RefTable(t))
                    {
                        int tr = t + e.Offset;
                        var tk = new SarStreamTrack
                        {
                            Volume = r.U8(tr),
                            Pan = r.U8(tr + 1),
                            Span = r.U8(tr + 2),
                            Flags = r.U8(tr + 3),
                        };
                        // The channel list is a u32 count followed by that many one-byte channel
                        // indices, copied as is.
                        var rc = r.Ref(tr + 4);
                        if (!rc.IsNull)
                            tk.Channels = r.D.Slice(tr + rc.Offset + 4,
                                (int)r.U32(tr + rc.Offset)).ToArray();
                        // Track send offsets are relative to the track start; the LPF and biquad
                        // bytes follow at +20 to +22.
                        var se = r.Ref(tr + 12);
                        if (!se.IsNull)
                            tk.Send = SarSendValue.Read(r, tr + se.Offset, SarSoundReferenceType.StreamSound);
                        tk.LpfFrequency = r.U8(tr + 20);
                        tk.BiquadType = r.U8(tr + 21);
                        tk.BiquadValue = r.U8(tr + 22);
                        st.Tracks.Add(tk);
                    }
                }

                var sen = r.Ref(a + 16);
                if (!sen.IsNull)
                    st.Send = SarSendValue.Read(r, a + sen.Offset, SarSoundReferenceType.StreamSound);
                // The extension ref is stored without being followed.
                st.ExtensionRef = r.Ref(a + 24);
                st.PrefetchFileId = r.U32(a + 32);
                s.Stream = st;
                break;
            case NwBlockType.WaveSoundInfo:
                s.Wave = new SarWaveSoundInfo
                {
                    Index = r.U32(a),
                    TrackCount = r.U32(a + 4),
                    Params = SarOptionalParams.Read(r, a + 8),
                };
                break;
            // Sequence detail: bank ID table ref at +0, allocate-track flags at +8, params at +12.
            case NwBlockType.SequenceSoundInfo:
                var sq = new SarSequenceSoundInfo();
                var bt = r.Ref(a); // table of u32 bank IDs
                if (!bt.IsNull)
                    sq.BankIds = IdTable(r, a + bt.Offset);
                sq.AllocateTrackFlags = r.U32(a + 8);
                sq.Params = SarOptionalParams.Read(r, a + 12);
                s.Sequence = sq;
                // Any other detail type leaves only DetailType and Params set.
                break;
        }

        return s;
    }
}
