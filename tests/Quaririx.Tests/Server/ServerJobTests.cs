/*
 * Drives windowless ClientApp instances against the stub server over loopback through StubLink.
 * Each test makes a player or a bare client, then sets private fields and calls private methods by
 * name through Set, Get, Call and Send. link.Pump then polls until the client's own state shows
 * the server's answer. The tests cover login and password reset, the test realm, the character
 * lifecycle, movement prediction, skills, shops, bags, bank and guild bank, quests, party, trade
 * and mail, professions and pets.
 */
using Quaririx.Client;
using Quaririx.ServerStub;
using Quaririx.Shared;
using Silk.NET.Input;
using Xunit;
using static Quaririx.Tests.StubLink;

namespace Quaririx.Tests;

/// <summary>The player jobs (account to professions) from the program's start: windowless clients talk to the
/// server stand-in over loopback through their own Connect, Send and Apply.</summary>
[Collection("WorldGen")]
public class ServerJobTests
{
    /// <summary>
    /// _screen is read as an object and compared by its ToString, such as "World", "Realms" or
    /// "Characters".
    /// </summary>
    private static string Screen(ClientApp app) => Get<object>(app, "_screen").ToString();

    private static string Status(ClientApp app) => Get<string>(app, "_status");

    /// <summary>
    /// Returns null when no actor matches.
    /// </summary>
    private static ActorView Actor(ClientApp app, Func<ActorView, bool> which) =>
        Get<Dictionary<int, ActorView>>(app, "_actors").Values.FirstOrDefault(which);

    [Fact]
    public void WrongPasswordIsToldAndAResetCodeSetsANewOne()
    {
        using var link = new StubLink();
        // Player sets up the ann account with a character named Ann. A separate bare client then
        // tries that account with a wrong password.
        link.Player("ann", "Ann");
        var app = link.Client();
        Set(app, "_user", "ann");
        Set(app, "_pass", "nope");
        Call(app, "Submit");
        Assert.True(link.Pump(() => Status(app) == "Wrong password."));

        // The Forgot form sends a reset for the email. The code the server issued is read back
        // through the link and submitted with the new password, after which the form returns to
        // Main.
        Set(app, "_loginForm", LoginForm.Forgot);
        Set(app, "_email", "ann@example.com");
        Call(app, "Submit");
        Assert.True(link.Pump(() => Status(app).StartsWith("A reset code")));
        Set(app, "_resetCode", link.ResetCodeOf("ann"));
        Set(app, "_pass", "fresh");
        Call(app, "Submit");
        Assert.True(link.Pump(() => Status(app).StartsWith("Password changed")));
        Assert.Equal(LoginForm.Main, Get<LoginForm>(app, "_loginForm"));
        // Logging in with the new password must reach the character list.
        Set(app, "_pass", "fresh");
        Call(app, "Submit");
        Assert.True(link.Pump(() => Screen(app) == "Characters"));
    }

    [Fact]
    public void TestRealmIsOfferedAndEntered()
    {
        // With --test-realm, registering leads to the realm list, and index 1 is the entry that
        // the later ZoneId check ties to the test realm.
        using var link = new StubLink("--test-realm");
        var app = link.Client();
        Set(app, "_user", "rae");
        Set(app, "_pass", "pw");
        Set(app, "_loginForm", LoginForm.Register);
        Call(app, "Submit");
        Assert.True(link.Pump(() => Screen(app) == "Realms"));
        Set(app, "_realmIndex", 1);
        Call(app, "Submit");
        // This is checked without Pump: the Characters screen shows right after Submit.
        Assert.Equal("Characters", Screen(app));
        Call(app, "OpenCreate");
        Set(app, "_charName", "Rae");
        Call(app, "Submit");
        link.Pump(() => Get<List<CharacterSummary>>(app, "_characters").Count == 1);
        Call(app, "EnterSelected");
        Assert.True(link.Pump(() => Me(app) != null));
        Assert.Equal(StubServer.TestRealmId, Me(app).ZoneId);
        // The client walks the test realm's own map: flat ground, no town or biome to name the area.
        Assert.True(link.Pump(() => WorldGen.Zone.Id == StubServer.TestRealmId));
        float x = WorldGen.Zone.SpawnX, z = WorldGen.Zone.SpawnZ;
        // Three sample points, one of them far from spawn, all give a single height, which means
        // the ground is flat.
        Assert.Single(new[] { (x, z), (x + 40f, z - 30f), (10f, 10f) }.Select(p => WorldGen.Height(p.Item1, p.Item2)).Distinct());
        Assert.Equal("Test Realm", WorldGen.AreaName(x, z));
    }

    [Fact]
    public void CharactersAreMadeEnteredLeftAndDeleted()
    {
        using var link = new StubLink();
        // The third argument picks the character; the asserts show a mage with an oak_staff in the
        // bag.
        var app = link.Player("cal", "Cal", 2);
        Assert.Equal("World", Screen(app));
        Assert.Equal("mage", Me(app).ClassId);
        Assert.Contains("oak_staff", Me(app).Bag.Select(b => b.ItemId));
        var me = Actor(app, a => a.Id == Me(app).EntityId);
        // The player's own actor starts at the zone's spawn X.
        Assert.Equal(link.Server.Content.Zone.SpawnX, me.X);
        Assert.NotNull(Actor(app, a => a.Kind == ActorKind.Npc && a.Template == "merchant_tom"));

        Call(app, "ExitToCharacters");
        Assert.True(link.Pump(() => Screen(app) == "Characters"));
        Call(app, "OpenCreate");
        // An empty name is refused with "Enter a name.". _creating is then cleared before the
        // first listed character is deleted by id.
        Set(app, "_charName", "");
        Call(app, "Submit");
        Assert.True(link.Pump(() => Status(app) == "Enter a name."));
        Set(app, "_creating", false);
        Send(app, PacketType.DeleteCharacter, new IdRequest { Id = Get<List<CharacterSummary>>(app, "_characters")[0].Id });
        Assert.True(link.Pump(() => Get<List<CharacterSummary>>(app, "_characters").Count == 0));
    }

    [Fact]
    public void PredictionAndAcknowledgementLandOnTheSameSpot()
    {
        using var link = new StubLink();
        var app = link.Player("dan", "Dan");
        var keys = Get<HashSet<Key>>(app, "_keys");
        keys.Add(Key.W);
        // W is held over 20 ticks of 0.05 s, which is one second of walking. A final tick with no
        // keys follows, and then the test waits until the server has acknowledged every pending
        // move.
        for (int i = 0; i < 20; i++) Call(app, "MoveTick", 0.05f);
        keys.Clear();
        Call(app, "MoveTick", 0.05f);
        Assert.True(link.Pump(() => Get<List<PendingMove>>(app, "_pendingMoves").Count == 0));
        var session = link.Server.InWorld.Single();
        // The server moved the player more than 4 units past spawn. The client's _z matches the
        // server to three decimals, and the correction offset stays near zero, so no snap was
        // needed.
        Assert.True(session.Z > link.Server.Content.Zone.SpawnZ + 4f);
        Assert.Equal(session.Z, Get<float>(app, "_z"), 3);
        Assert.InRange(Get<float>(app, "_corrZ"), -0.001f, 0.001f);

        Set(app, "_chat", "hello there");
        Call(app, "SendChat");
        // The chat line comes back prefixed with the sender's name.
        Assert.True(link.Pump(() => Get<List<(string, System.Numerics.Vector4)>>(app, "_chatLog").Any(l => l.Item1 == "Dan: hello there")));
    }

    [Fact]
    public void SkillsHitWithTheirOwnNumbersAndCooldown()
    {
        using var link = new StubLink();
        var app = link.Player("eve", "Eve");
        var wolf = Actor(app, a => a.Kind == ActorKind.Mob);
        Me(app).TargetId = wolf.Id;
        Send(app, PacketType.SelectTarget, new IdRequest { Id = wolf.Id });
        // Bar slot 0 casts Heroic Strike, whose first log line reports 8 damage. A second cast
        // during the cooldown only gives the not-ready notice.
        Call(app, "CastBar", 0);
        var log = Get<List<LogLine>>(app, "_log");
        Assert.True(link.Pump(() => log.Count > 0));
        Assert.Contains("Heroic Strike hits Grey Wolf for 8", log[0].Text);
        Assert.True(link.Pump(() => Me(app).Cooldowns.Any(c => c.Id == "heroic_strike")));
        Call(app, "CastBar", 0);
        Assert.True(link.Pump(() => Get<string>(app, "_notice") == "Heroic Strike is not ready yet."));
        // The wolf's health fraction must be down by exactly 8/MaxHp, which shows the second cast
        // did no damage.
        Assert.Equal(1f - 8f / link.Server.Actors[wolf.Id].MaxHp, link.Server.Actors[wolf.Id].Hp / link.Server.Actors[wolf.Id].MaxHp, 3);
    }

    [Fact]
    public void TalkBuySellAndTrain()
    {
        using var link = new StubLink();
        var app = link.Player("fay", "Fay");
        var tom = Actor(app, a => a.Template == "merchant_tom");
        // Interacting with the merchant opens his dialog, and his shop lists bread.
        Call(app, "TryInteract", tom.Id, "");
        Assert.True(link.Pump(() => Get<DialogDto>(app, "_dialog") != null));
        var dialog = Get<DialogDto>(app, "_dialog");
        Assert.Equal("Tom the Merchant", dialog.Name);
        int copper = Me(app).Copper, bread = dialog.Shop.FindIndex(l => l.ItemId == "bread");
        Send(app, PacketType.BuyRequest, new BuyRequest { NpcId = tom.Id, Index = bread });
        // Bread costs 10 copper. With the dialog open, right-clicking the iron_sword's bag slot
        // sells it for 100.
        Assert.True(link.Pump(() => Me(app).Copper == copper - 10));
        int slot = Me(app).Bag.FindIndex(b => b.ItemId == "iron_sword");
        Call(app, "HandleRight", "bag:" + slot);
        Assert.True(link.Pump(() => Me(app).Copper == copper - 10 + 100));
        Assert.DoesNotContain("iron_sword", Me(app).Bag.Select(b => b.ItemId));
    }

    [Fact]
    public void EquipBankAndActionBar()
    {
        using var link = new StubLink("--role", "3");
        var app = link.Player("gus", "Gus");
        // Bag slot 0 holds the iron_sword: right-clicking it equips it to mainhand, and
        // "eq:mainhand" puts it back in the bag.
        Call(app, "HandleRight", "bag:0");
        Assert.True(link.Pump(() => Me(app).Equipment.Any(e => e.Slot == "mainhand" && e.Item.ItemId == "iron_sword")));
        Call(app, "HandleRight", "eq:mainhand");
        Assert.True(link.Pump(() => Me(app).Bag.Any(b => b.ItemId == "iron_sword")));
        Send(app, PacketType.RequestSkill, new SkillRequest { SkillId = "str" });
        // Asking to raise "str" with no points spent available gets the refusal notice.
        Assert.True(link.Pump(() => Get<string>(app, "_notice") == "You have no points to spend."));
        Send(app, PacketType.MoveItem, new MoveItemRequest { From = 0, To = 10 });
        // The item moves from slot 0 to slot 10, and BankIndex −1 then puts it in the first free
        // bank slot, slot 0.
        Assert.True(link.Pump(() => Me(app).Bag[10].Has && !Me(app).Bag[0].Has));
        Send(app, PacketType.BankDeposit, new BankDepositRequest { BagIndex = 10, BankIndex = -1 });
        Assert.True(link.Pump(() => Me(app).Bank[0].Has && !Me(app).Bag[10].Has));

        // Guild bank: a bag item dragged onto a vault slot lands there, onto the vault's free area in the first free slot.
        Send(app, PacketType.GmRequest, new GmRequest { Op = "gold", B = "Gus", N = 1_000_000 });
        // The GM gold grant comes before the guild is created.
        Assert.True(link.Pump(() => Me(app).Copper >= 1_000_000));
        Set(app, "_guildCreateField", "Vaulters");
        Call(app, "SubmitGuildCreate");
        Assert.True(link.Pump(() => Get<GuildDto>(app, "_guild") != null));
        // Bag slot 1 dropped on "guildbank:3" lands in vault slot 3. Bag slot 2 dropped on the
        // bare "guildbank" goes to the first free vault slot, 0. That gives wooden_shield at 3 and
        // padded_vest at 0.
        foreach (var (slot, hit) in new[] { (1, "guildbank:3"), (2, "guildbank") })
        {
            // A press on bag slot N sets both; the release finishes the drag on what is under the pointer.
            Set(app, "_dragBag", slot);
            Set(app, "_dragLoc", new MoveLoc { Container = 0, SlotIndex = slot });
            Call(app, "FinishDragLoc", hit);
            Assert.True(link.Pump(() => !Me(app).Bag[slot].Has));
        }
        var vault = Get<GuildBankDto>(app, "_guildBank").Slots;
        Assert.Equal(("wooden_shield", "padded_vest"), (vault[3].ItemId, vault[0].ItemId));

        // Free areas, dragged with the mouse over the drawn windows: a guild-bank item and a bank item dropped on the
        // bags window go to the first free bag slot, a bag item dropped on the bank window to the bank's first free slot.
        var mouse = new TestMouse(app);
        // Each case presses on the source slot and releases over the target window. padded_vest
        // moves from vault 0 to the empty Bag[0]. The iron_sword in Bank[0] then goes to Bag[1],
        // since Bag[0] is now full. Finally padded_vest returns from Bag[0] to Bank[0], which has
        // just emptied.
        foreach (var (window, from, to, landed) in new (string, string, string, Func<bool>)[]
        {
            ("DrawGuildBank", "guildbank:0", "bags", () => Me(app).Bag[0].ItemId == "padded_vest"),
            ("DrawBank", "bank:0", "bags", () => Me(app).Bag[1].ItemId == "iron_sword"),
            ("DrawBank", "bag:0", "bank", () => Me(app).Bank[0].ItemId == "padded_vest"),
        })
        {
            // Both windows are drawn first, so that Corner can find their slot rectangles.
            TestMouse.Draw(app, "DrawBags", window);
            mouse.Frame(app, TestMouse.Corner(app, from), true);
            mouse.Frame(app, TestMouse.Corner(app, to), false);
            Assert.True(link.Pump(landed));
        }
    }

    [Fact]
    public void QuestAcceptProgressAndAbandon()
    {
        using var link = new StubLink();
        var app = link.Player("hal", "Hal");
        Send(app, PacketType.QuestAccept, new QuestRequest { QuestId = "wolf_cull" });
        Assert.True(link.Pump(() => Me(app).Quests.Count == 1));
        var wolf = Actor(app, a => a.Kind == ActorKind.Mob);
        Me(app).TargetId = wolf.Id;
        Send(app, PacketType.SelectTarget, new IdRequest { Id = wolf.Id });
        // The wolf's health is set to 5 so that one 8-damage Heroic Strike kills it. The kill
        // counts toward wolf_cull, and the wolf becomes a body.
        link.Server.Actors[wolf.Id].Hp = 5;
        Call(app, "CastBar", 0);
        Assert.True(link.Pump(() => Me(app).Quests[0].Progress[0] == 1));
        Assert.Equal(ActorKind.NpcBody, Actor(app, a => a.Id == wolf.Id).Kind);
        // Sending QuestRequest with the same quest id drops the quest from the log.
        Send(app, PacketType.QuestRequest, new QuestRequest { QuestId = "wolf_cull" });
        Assert.True(link.Pump(() => Me(app).Quests.Count == 0));
    }

    [Fact]
    public void PartyTradeAndMailBetweenTwoPlayers()
    {
        using var link = new StubLink();
        var ivy = link.Player("ivy", "Ivy");
        var jon = link.Player("jon", "Jon");
        Set(ivy, "_partyInvite", "Jon");
        // The invite goes by character name, and Jon sees that it came from "Ivy". Once he
        // accepts, Ivy's party lists both members.
        Call(ivy, "SendPartyInvite");
        Assert.True(link.Pump(() => Get<string>(jon, "_partyInviteFrom") == "Ivy"));
        Call(jon, "AcceptPartyInvite");
        Assert.True(link.Pump(() => Get<PartyDto>(ivy, "_party") is { Members.Count: 2 }));

        Send(ivy, PacketType.Trade, new TradeRequest { Op = "invite", TargetId = Me(jon).EntityId });
        Assert.True(link.Pump(() => Get<TradeInviteDto>(jon, "_tradeInvite") != null));
        Send(jon, PacketType.TradeAction, new TradeRequest { Op = "accept" });
        Assert.True(link.Pump(() => Get<TradeDto>(ivy, "_trade") != null));
        // Ivy offers 500 copper and both confirm. Jon then holds 1000 more than Ivy, which is what
        // a 500 transfer gives if both started with the same amount.
        Send(ivy, PacketType.TradeAction, new TradeRequest { Op = "copper", Copper = 500 });
        Assert.True(link.Pump(() => Get<TradeDto>(jon, "_trade") is { TheirCopper: 500 }));
        foreach (var a in new[] { ivy, jon }) Send(a, PacketType.TradeAction, new TradeRequest { Op = "confirm" });
        Assert.True(link.Pump(() => Me(jon).Copper == Me(ivy).Copper + 1000));

        Set(ivy, "_mailTo", "Jon");
        Set(ivy, "_mailSubject", "Hi");
        // Ivy mails her bag item at index 0. Jon claims it and ends with two iron_swords, the
        // mailed one and his own.
        Set(ivy, "_mailItem", 0);
        Call(ivy, "SendMail");
        Assert.True(link.Pump(() => Get<MailBoxDto>(jon, "_mailBox") is { Unread: 1 }));
        Call(jon, "OpenMailMessage", Get<MailBoxDto>(jon, "_mailBox").Inbox[0].Id);
        Assert.True(link.Pump(() => Get<MailMessageDto>(jon, "_mailOpen") != null));
        Call(jon, "ClaimMail");
        Assert.True(link.Pump(() => Me(jon).Bag.Count(b => b.ItemId == "iron_sword") == 2));
    }

    [Fact]
    public void ProfessionLearnCraftAndPetSummon()
    {
        using var link = new StubLink();
        var app = link.Player("kim", "Kim", 1);
        Send(app, PacketType.LearnProfession, new ProfessionRequest { Op = "learn", ProfessionId = "blacksmithing" });
        Send(app, PacketType.LearnRecipe, new ProfessionRequest { Op = "learnrecipe", RecipeId = "smelt_copper" });
        Call(app, "OnKey", Key.N);
        // The N key opens the profession window, which lists the one learned recipe, not yet
        // craftable.
        Assert.True(link.Pump(() => Get<ProfessionWindowDto>(app, "_professionWindow") is { Recipes.Count: 1 }));
        Assert.False(Get<ProfessionWindowDto>(app, "_professionWindow").Recipes[0].CanCraft);

        // Index 0 of the pet master's shop is the wolf_whistle. Using it shows the Wolf Pup
        // banner, and the summon then adds a pet actor.
        var tom = Actor(app, a => a.Template == "petmaster_kai");
        Send(app, PacketType.BuyRequest, new BuyRequest { NpcId = tom.Id, Index = 0 });
        Assert.True(link.Pump(() => Me(app).Bag.Any(b => b.ItemId == "wolf_whistle")));
        Call(app, "HandleRight", "bag:" + Me(app).Bag.FindIndex(b => b.ItemId == "wolf_whistle"));
        Assert.True(link.Pump(() => Get<string>(app, "_petUnlockedBanner") == "Wolf Pup"));
        Send(app, PacketType.PetSummon, new PetSummonRequest { Action = "summon", TemplateId = "wolf_pup" });
        Assert.True(link.Pump(() => Me(app).Pet != null && Actor(app, a => a.Kind == ActorKind.Pet) != null));
    }
}
