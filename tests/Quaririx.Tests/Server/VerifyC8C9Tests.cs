using Quaririx.Shared;
using Xunit;
using static Quaririx.Tests.StubLink;

namespace Quaririx.Tests;

[Collection("WorldGen")]
public class VerifyC8C9Tests
{
    /// <summary>The bank holds as many slots as the client draws: 20 for the first bag, 10 more per unlock.</summary>
    [Fact]
    public void C8BankSlotsMatchTheClientsBags()
    {
        using var link = new StubLink();
        var app = link.Player("vic", "Vic");
        Assert.Equal(20, Me(app).Bank.Count);
        Send(app, PacketType.BankUnlockRequest, new BankUnlockRequest());
        Assert.True(link.Pump(() => Me(app).BankBagsUnlocked == 2));
        Assert.Equal(20 + (Me(app).BankBagsUnlocked - 1) * 10, Me(app).Bank.Count);
    }
}
