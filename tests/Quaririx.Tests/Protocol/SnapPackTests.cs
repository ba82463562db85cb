/*
 * Checks that SnapPack.Write and SnapPack.Read round-trip snapshot entries against a zone size.
 * Positions must come back within 0.02, yaw only up to whole turns, and air and health fraction
 * within 0.01, while the small fields must match exactly. It also checks that Read adds nothing
 * for an empty or header-only packet, and that it keeps only whole entries when the buffer is cut
 * short.
 */
using Quaririx.Shared;
using Xunit;

namespace Quaririx.Tests;

public class SnapPackTests
{
    [Fact]
    public void EntriesRoundTripAgainstTheZoneSize()
    {
        var sent = new List<SnapPack.Entry>
        {
            new() { Id = 7, X = 1000.5f, Z = 3.25f, Yaw = -1f, Air = 2.5f, HpPct = 0.5f, Anim = 3, Mark = 0xA0, Status = 5, Level = 42 },
            new() { Id = int.MaxValue, X = 0, Z = 1024, Yaw = 7f, Air = -0.4f, HpPct = 1f, Level = 0 },
        };
        // Write and Read both get the same zone size of 1024.
        var data = SnapPack.Write(sent, 1024f);
        Assert.Equal((byte)PacketType.Snap, data[0]);
        var read = new List<SnapPack.Entry>();
        SnapPack.Read(data, 1024f, read);
        Assert.Equal(2, read.Count);
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(sent[i].Id, read[i].Id);
            Assert.InRange(read[i].X - sent[i].X, -0.02f, 0.02f);
            Assert.InRange(read[i].Z - sent[i].Z, -0.02f, 0.02f);
            // The yaw difference is divided by 2π to count turns, so a yaw read back shifted by a
            // whole turn still passes. The second entry sends 7 rad, which is more than one full
            // turn.
            var turn = (read[i].Yaw - sent[i].Yaw) / (2 * Math.PI);
            Assert.InRange(turn - Math.Round(turn), -0.001, 0.001);
            Assert.InRange(read[i].Air - sent[i].Air, -0.01f, 0.01f);
            Assert.InRange(read[i].HpPct - sent[i].HpPct, -0.01f, 0.01f);
            Assert.Equal((sent[i].Anim, sent[i].Mark, sent[i].Status, sent[i].Level), (read[i].Anim, read[i].Mark, read[i].Status, read[i].Level));
        }
    }

    [Fact]
    public void EmptyAndCutOffSnapshotsReadOnlyWholeEntries()
    {
        var read = new List<SnapPack.Entry>();
        // Both reads share the same list, and neither the empty packet nor the lone type byte may
        // add to it.
        SnapPack.Read(SnapPack.Write(new List<SnapPack.Entry>(), 256f), 256f, read);
        SnapPack.Read(new[] { (byte)PacketType.Snap }, 256f, read);
        Assert.Empty(read);
        var data = SnapPack.Write(new List<SnapPack.Entry> { new() { Id = 1 }, new() { Id = 2 } }, 256f);
        // With the last byte dropped, the second entry is incomplete, so only Id 1 may come out.
        SnapPack.Read(data.Take(data.Length - 1).ToArray(), 256f, read);
        Assert.Equal(new[] { 1 }, read.Select(e => e.Id));
    }
}
