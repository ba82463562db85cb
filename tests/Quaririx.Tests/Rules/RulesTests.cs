/*
 * Exercises the shared rule helpers directly, with no server involved. They cover rank gates,
 * copper text, auction deposit and bid step, loot mode ids, class limits on gear, the appearance
 * string and the slab built from it, socket rotation matrices, socket set normalizing, and facing
 * angles. Each test calls the static helpers and compares them with fixed worked values.
 */
using System;
using System.Numerics;
using Quaririx.Shared;
using Xunit;

namespace Quaririx.Tests;

public class RulesTests
{
    [Fact]
    public void RanksOpenToolsFromTheirLevelUp()
    {
        // The asserts fix the ladder as Player, then Seer, Builder, Gm and Admin. Seer opens Staff
        // and Tickets but not Build, Builder opens Build but not Guide, Gm opens Guide and Build
        // but not Owner, and Admin opens Owner.
        Assert.False(AccountRanks.Staff(AccountRanks.Player));
        Assert.True(AccountRanks.Staff(AccountRanks.Seer) && AccountRanks.Tickets(AccountRanks.Seer));
        Assert.False(AccountRanks.Build(AccountRanks.Seer));
        Assert.True(AccountRanks.Build(AccountRanks.Builder));
        Assert.False(AccountRanks.Guide(AccountRanks.Builder));
        Assert.True(AccountRanks.Guide(AccountRanks.Gm) && AccountRanks.Build(AccountRanks.Gm));
        Assert.False(AccountRanks.Owner(AccountRanks.Gm));
        Assert.True(AccountRanks.Owner(AccountRanks.Admin));
    }

    [Fact]
    public void MoneyFormatsCopper()
    {
        Assert.Equal("0c", Money.Text(0));
        Assert.Equal("5c", Money.Text(5));
        // 10203 copper splits into 1 gold (10000), 2 silver (200) and 3 copper, so 100 goes to
        // each step. Parts that are zero are left out, as 20000 giving "2g" and 101 giving "1s 1c"
        // show.
        Assert.Equal("1g 2s 3c", Money.Text(10203));
        Assert.Equal("2g", Money.Text(20000));
        Assert.Equal("1s 1c", Money.Text(101));
        Assert.Equal((1, 2, 3), Money.Split(10203));
    }

    [Fact]
    public void DepositIsFivePercentOfTheStackPerTwelveHours()
    {
        var ore = new ItemDef { SellValue = 40 };
        // One ore at SellValue 40 for 12 hours gives 40 × 5% = 2. Ten for 24 hours gives 400 × 5%
        // × 2 = 40, and 48 hours doubles that to 80. An item with default values still costs 1.
        Assert.Equal(2, Auction.Deposit(ore, 1, 12));
        Assert.Equal(40, Auction.Deposit(ore, 10, 24));
        Assert.Equal(80, Auction.Deposit(ore, 10, 48));
        Assert.Equal(1, Auction.Deposit(new ItemDef(), 1, 12));
        // A bid of 1000 steps by 50, which is five percent, while a bid of 10 still steps by 1.
        Assert.Equal(1, Auction.MinBidIncrement(10));
        Assert.Equal(50, Auction.MinBidIncrement(1000));
    }

    [Fact]
    public void LootModesCycleThroughTheirIds()
    {
        Assert.Equal(4, LootModes.All.Length);
        foreach (var mode in LootModes.All)
            Assert.Equal(mode, LootModes.Parse(LootModes.Id(mode), LootMode.FreeForAll));
        Assert.Equal(LootMode.MasterLoot, LootModes.Parse("MASTER", LootMode.GroupLoot));
        Assert.Equal(LootMode.GroupLoot, LootModes.Parse(null, LootMode.GroupLoot));
        Assert.Equal(LootMode.GroupLoot, LootModes.Parse("nonsense", LootMode.GroupLoot));
        Assert.Equal("Group Loot", LootModes.Label(LootMode.GroupLoot));
    }

    [Fact]
    public void OnlyProficientClassesMayNeed()
    {
        var plate = new ItemDef { Slot = "chest", ArmorClass = "plate" };
        // The plate chest is restricted and only a warrior may wear it. The ring has no armor
        // class, so it is unrestricted.
        Assert.True(LootRules.IsRestricted(plate));
        Assert.True(LootRules.CanEquip("warrior", plate));
        Assert.False(LootRules.CanEquip("mage", plate));
        var ring = new ItemDef { Slot = "ring" };
        Assert.False(LootRules.IsRestricted(ring));
        var staff = new ItemDef { Slot = "mainhand", WeaponType = "staff", EquipClasses = { "cleric" } };
        // EquipClasses overrides the weapon type here: the staff lists only cleric, so mage is
        // refused.
        Assert.False(LootRules.CanEquip("mage", staff));
        Assert.True(LootRules.CanEquip("cleric", staff));
    }

    [Fact]
    public void LookStringRoundTripsInTheCreationFormat()
    {
        // The field order and number format character creation sends (ClientApp.Forms.cs).
        const string sent = "3|5|1|2|1|4|0|2|8|5|6|1|1.25|0.9|3";
        // Unpack reads skin 3, hair 5, hat 5, gender 1 and height 1.25, and takes the eye colour
        // from EyeSwatches[3]. Pack must rebuild the exact same string.
        var parts = NpcLooks.Unpack(sent);
        Assert.Equal(3, parts.Skin);
        Assert.Equal(5, parts.Hair);
        Assert.Equal(5, parts.Hat);
        Assert.Equal(1, parts.Gender);
        Assert.Equal(1.25f, parts.Height);
        Assert.Equal(NpcLooks.EyeSwatches[3], parts.EyeRgb);
        Assert.Equal(sent, NpcLooks.Pack(parts));

        // Paint turns the parts into a fixed-length byte slab. The asserts pin index 28 to 5,
        // index 33 to 1, index 26 to the helm kind, and index 3 to skin red scaled to 0–255.
        var slab = NpcLooks.Paint(parts);
        Assert.Equal(NpcLooks.SlabLength, slab.Length);
        Assert.Equal(1.25f, NpcLooks.FineHeight(slab));
        Assert.Equal(5, slab[28]);
        Assert.Equal(1, slab[33]);
        Assert.Equal(2, slab[26]); // the wizard hat draws as helm kind 2
        var (r, g, b) = NpcLooks.SkinAt(3);
        Assert.Equal((byte)Math.Round(r * 255), slab[3]);

        // For bad input, a skin of 99 is clamped into the SkinNames range, a height field of 9
        // comes out as 1.9, and the empty width field falls back to 1.
        var wild = NpcLooks.Unpack("99|x|-1|0|0|0|0|0|0|0|0|0|9|");
        Assert.InRange(wild.Skin, 0, NpcLooks.SkinNames.Length - 1);
        Assert.Equal(1.9f, wild.Height);
        Assert.Equal(1f, wild.Width);
    }

    [Fact]
    public void SocketRotationsRoundTripAndCompose()
    {
        var euler = new[] { 30f, -40f, 75f };
        // Building a matrix from the Euler angles and reading the degrees back must return 30, −40
        // and 75 to three decimals.
        var back = Sockets.Degrees(Sockets.Rotation(euler));
        Assert.Equal(30f, back.X, 3);
        Assert.Equal(-40f, back.Y, 3);
        Assert.Equal(75f, back.Z, 3);

        var def = new SocketDef { Position = new[] { 1f, 2f, 3f }, Rotation = new[] { 0f, 90f, 0f }, Scale = new[] { 2f, 2f, 2f } };
        // Matrix composes position, rotation and scale, with the translation taken straight from
        // Position.
        var m = def.Matrix();
        Assert.Equal(new Vector3(1, 2, 3), m.Translation);
        // Yaw 90 turns local +X onto -Z; scale does not change the axis.
        var x = Sockets.LocalAxis(m, 0);
        Assert.Equal(0f, x.X, 4);
        Assert.Equal(-1f, x.Z, 4);
        // Split undoes Matrix, giving back the position, the yaw in degrees and the uniform scale
        // 2.
        Sockets.Split(m, out var pos, out var rot, out var scale);
        Assert.Equal(new Vector3(1, 2, 3), pos);
        Assert.Equal(90f, rot.Y, 3);
        Assert.Equal(2f, scale.X, 4);
    }

    [Fact]
    public void NormalizedSocketSetsAreKeyedByNameAndComplete()
    {
        var set = new SocketSet { Model = @" items\sword.glb " };
        set.Sockets["grip"] = new SocketDef { Name = "", Position = new[] { 1f }, Scale = Array.Empty<float>() };
        set.Sockets["old"] = new SocketDef { Name = "Tip" };
        set.Sockets["none"] = null;
        // Normalized trims Model and turns backslashes into slashes, and drops the null socket. It
        // keys a socket by its Name when set, otherwise by its old key, so "old" becomes "tip".
        // Lookups ignore case, since both GRIP and tip are found. A short Position is padded with
        // zeros to three values and an empty Scale becomes ones.
        var n = set.Normalized();
        Assert.Equal("items/sword.glb", n.Model);
        Assert.Equal(2, n.Sockets.Count);
        Assert.True(n.Sockets.ContainsKey("GRIP") && n.Sockets.ContainsKey("tip"));
        Assert.Equal(new[] { 1f, 0f, 0f }, n.Sockets["grip"].Position);
        Assert.Equal(new[] { 1f, 1f, 1f }, n.Sockets["grip"].Scale);
    }

    [Fact]
    public void FacingTurnsTheShortWay()
    {
        Assert.Equal(0f, Rules.MoveYaw(0f, 1f, 0f), 4);
        Assert.Equal((float)(Math.PI / 2), Rules.MoveYaw(0f, 0f, 1f), 4);
        // From 3.0 to −3.0 the short way crosses ±π, a gap of about 0.28 rad, against 6 rad back
        // through 0. A 0.1 step must therefore land above 3.0 or below −3.0.
        float turned = Rules.TurnToward(3.0f, -3.0f, 0.1f);
        Assert.True(turned > 3.0f || turned < -3.0f);
        // A step of 1 is larger than the remaining gap, so the turn stops exactly on the target.
        Assert.Equal(-3.0f, Rules.TurnToward(3.1f, -3.0f, 1f), 4);
        // 4π is two whole turns and wraps to 0.
        Assert.Equal(0f, Rules.WrapAngle((float)(Math.PI * 4)), 4);
    }
}
