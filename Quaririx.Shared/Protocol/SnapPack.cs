/*
 * Packs actor snapshot entries into a compact little-endian packet and unpacks them again,
 * quantising each float to a fixed-width field. Write and Read must be given the same zone size,
 * or positions come back scaled.
 */
using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>
/// Binary snapshot of actors: type byte, entry count (ushort), then per entry the id, X and Z as
/// fractions of the zone size, yaw as a fraction of a turn, air in centimetres, HP as 0..255, the
/// anim, mark and status bytes and the level (0 = unchanged). Little-endian, 18 bytes an entry.
/// </summary>
public static partial class SnapPack
{
    /// <summary>
    /// Id 4, X/Z/yaw/air 2 each, five single bytes, level 2: 4 + 8 + 5 + ... totals 18.
    /// </summary>
    public const int EntrySize = 18;
    private const float Turn = (float)(Math.PI * 2);

    public partial struct Entry
    {
        public int Id { get; set; }
        public float X { get; set; }
        public float Z { get; set; }
        public float Yaw { get; set; }
        public float Air { get; set; }
        public float HpPct { get; set; }
        public byte Anim { get; set; }
        public byte Mark { get; set; }
        public byte Status { get; set; }
        public int Level { get; set; }
    }

    public static byte[] Write(IReadOnlyList<Entry> entries, float zoneSize)
    {
        // The header holds the count in two bytes, so entries past 65535 are dropped.
        var count = Math.Min(entries.Count, ushort.MaxValue);
        var data = new byte[3 + count * EntrySize];
        data[0] = (byte)PacketType.Snap;
        PutU16(data, 1, (ushort)count);
        // A zero or negative zone size is treated as 1, matching Read.
        var size = zoneSize > 0 ? zoneSize : 1f;
        for (int i = 0, at = 3; i < count; i++, at += EntrySize)
        {
            var e = entries[i];
            PutU32(data, at, (uint)e.Id);
            // Positions outside 0..size are clamped to the zone edges.
            PutU16(data, at + 4, Fraction(e.X / size));
            PutU16(data, at + 6, Fraction(e.Z / size));
            var turns = e.Yaw / Turn;
            // Yaw is wrapped into [0, 1) turns first: -π/2 gives -0.25 turns, then 0.75, then
            // 49152. A value that rounds to 65536 wraps to 0 through the mask.
            PutU16(data, at + 8, (ushort)((int)Math.Round((turns - Math.Floor(turns)) * 65536) & 0xFFFF));
            // Air is stored in centimetres as a signed short: 1.234 becomes 123 and reads back as
            // 1.23.
            PutU16(data, at + 10, (ushort)(short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(e.Air * 100f))));
            data[at + 12] = (byte)Math.Round(Math.Max(0f, Math.Min(1f, e.HpPct)) * 255f);
            data[at + 13] = e.Anim;
            data[at + 14] = e.Mark;
            data[at + 15] = e.Status;
            // Level is clamped to 0..65535.
            PutU16(data, at + 16, (ushort)Math.Max(0, Math.Min(e.Level, ushort.MaxValue)));
        }
        return data;
    }

    /// <summary>Appends the entries of a Snap packet (type byte included); a cut-off tail is ignored.</summary>
    public static void Read(byte[] data, float zoneSize, List<Entry> entries)
    {
        if (data == null || data.Length < 3) return;
        // The count is capped by the bytes actually present, so a cut-off last entry is skipped.
        int count = Math.Min(U16(data, 1), (data.Length - 3) / EntrySize);
        var size = zoneSize > 0 ? zoneSize : 1f;
        for (int i = 0, at = 3; i < count; i++, at += EntrySize)
        {
            entries.Add(new Entry
            {
                Id = (int)(data[at] | data[at + 1] << 8 | data[at + 2] << 16 | data[at + 3] << 24),
                X = U16(data, at + 4) / 65535f * size,
                Z = U16(data, at + 6) / 65535f * size,
                Yaw = U16(data, at + 8) / 65536f * Turn,
                Air = (short)U16(data, at + 10) / 100f,
                HpPct = data[at + 12] / 255f,
                Anim = data[at + 13],
                Mark = data[at + 14],
                Status = data[at + 15],
                Level = U16(data, at + 16),
            });
        }
    }

    /// <summary>
    /// Uses 65535 steps so 1.0 reads back as exactly the zone size; yaw uses 65536 because a full
    /// turn equals zero.
    /// </summary>
    private static ushort Fraction(float f) => (ushort)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 65535f);

    private static ushort U16(byte[] d, int at) => (ushort)(d[at] | d[at + 1] << 8);

    private static void PutU16(byte[] d, int at, ushort v)
    {
        d[at] = (byte)v;
        d[at + 1] = (byte)(v >> 8);
    }

    private static void PutU32(byte[] d, int at, uint v)
    {
        PutU16(d, at, (ushort)v);
        PutU16(d, at + 2, (ushort)(v >> 16));
    }
}
