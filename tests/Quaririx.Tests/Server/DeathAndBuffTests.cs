using Quaririx.Client;
using Quaririx.Shared;
using Xunit;
using static Quaririx.Tests.StubLink;

namespace Quaririx.Tests;

/// <summary>Death and buffs in the stand-in: a GM kill leads to the ghost and the corpse
/// resurrect; an eaten item with a timed effect shows as a buff for its row's duration.</summary>
[Collection("WorldGen")]
public class DeathAndBuffTests
{
    [Fact]
    public void GmKillGivesAGhostThatResurrectsAtItsCorpse()
    {
        using var link = new StubLink("--role", "4");
        var gm = link.Player("gwen", "Gwen");
        var vic = link.Player("vic", "Vic");
        Me(gm).TargetId = Me(vic).EntityId;
        Send(gm, PacketType.SelectTarget, new IdRequest { Id = Me(vic).EntityId });
        Send(gm, PacketType.GmRequest, new GmRequest { Op = "kill" });
        Assert.True(link.Pump(() => Me(vic).Ghost && Me(vic).CorpseDistance > 8f));
        var body = link.Server.InWorld.First(s => s.Player.Name == "Vic");
        (body.X, body.Z) = (body.Player.CorpseX, body.Player.CorpseZ);
        Assert.True(link.Pump(() => Me(vic).CanResurrect));
        Send(vic, PacketType.ResurrectRequest, new ResurrectRequest { AtCorpse = true });
        Assert.True(link.Pump(() => Me(vic) is { Ghost: false, Hp: > 0f }));
    }

    [Fact]
    public void AnEatenItemWithADurationShowsAsABuff()
    {
        using var link = new StubLink();
        link.Server.Content.Items["bread"].StatBuffDuration = 600;
        var app = link.Player("bea", "Bea");
        Call(app, "HandleRight", "bag:" + Me(app).Bag.FindIndex(b => b.ItemId == "bread"));
        Assert.True(link.Pump(() => Get<List<BuffView>>(app, "_buffs").Any(b => b.Id == "bread" && b.Left > 590f)));
    }
}
