/*
 * Runs each staff tool in a windowless client whose account has --role 4, against the stub server.
 * Staff makes the player and injects the asset, model and socket managers, rooted in a temp folder
 * for each process. Type fills a numbered text field by focusing it and sending one key per
 * character through OnKey. The tests then call the tool's private methods by name and wait on
 * link.Pump, or on ServerPump where the client can't observe the result.
 */
using System.Numerics;
using Quaririx.Client;
using Quaririx.Client.Assets;
using Quaririx.Shared;
using Silk.NET.Input;
using Xunit;
using static Quaririx.Tests.StubLink;

namespace Quaririx.Tests;

/// <summary>The staff tools (GM panel, item designer, world, map, dungeon and socket editors) from the program's start: a staff account (--role 4) in a
/// windowless client runs each tool through the client's own code against the server stand-in.</summary>
[Collection("WorldGen")]
public class StaffJobTests
{
    /// <summary>
    /// The GM tools report into _gmStatus, not into the login _status.
    /// </summary>
    private static string Status(ClientApp app) => Get<string>(app, "_gmStatus");

    /// <summary>Types into a field as the keyboard does: focus it, then one key a character.</summary>
    private static void Type(ClientApp app, int field, string text)
    {
        // Setting the focus number sends the following OnKey presses to that field.
        Set(app, "_focus", field);
        // The text is lowercased first so it maps onto letter keys. Space, period, digits and a–z
        // map correctly, and any other character would become a wrong key.
        foreach (char c in text.ToLowerInvariant())
            Call(app, "OnKey", c == ' ' ? Key.Space : c == '.' ? Key.Period : char.IsDigit(c) ? Key.Number0 + (c - '0') : Key.A + (c - 'a'));
    }

    /// <summary>
    /// The process id in the folder name keeps the folders of concurrent test processes apart.
    /// </summary>
    private static readonly string Assets = Path.Combine(Path.GetTempPath(), "quaririx-staff-assets-" + Environment.ProcessId);

    /// <summary>A staff character in the world, with the asset, model and socket pipeline its OnLoad sets up.</summary>
    private static ClientApp Staff(StubLink link)
    {
        // The managers are set after entering the world. The SocketResolver wraps the same
        // ModelManager, so both see the same models.
        var app = link.Player("boss", "Boss");
        Directory.CreateDirectory(Assets);
        var assets = new AssetManager(Assets);
        var models = new ModelManager(assets);
        Set(app, "_assets", assets);
        Set(app, "_models", models);
        Set(app, "_sockets", new SocketResolver(models));
        return app;
    }

    [Fact]
    public void GmPanelListsPlayersAndSetsTheClock()
    {
        using var link = new StubLink("--role", "4");
        var app = Staff(link);
        // Keypad1 opens the GM panel, which fills in the online player list (Boss) and the dungeon
        // list (crypt).
        Call(app, "OnKey", Key.Keypad1);
        Assert.True(link.Pump(() => Get<List<string>>(app, "_gmPlayers").Contains("Boss")));
        Assert.True(link.Pump(() => Get<List<DungeonEditDto>>(app, "_dungeons").Any(d => d.Id == "crypt")));

        // The day length is cleared so that the typed "0" is the whole value. Applying it reports
        // "Day and night are 1 minute", and "morning" sets the clock to 08:00.
        Set(app, "_dayLen", "");
        Type(app, 77, "0");
        Call(app, "SendClock", "apply");
        Assert.True(link.Pump(() => Status(app).StartsWith("Day and night are 1 minute")));
        Call(app, "SendClock", "morning");
        Assert.True(link.Pump(() => Status(app).StartsWith("Clock set to 08:00")));
    }

    [Fact]
    public void ItemDesignerCreatesGivesAndDeletes()
    {
        using var link = new StubLink("--role", "4");
        var app = Staff(link);
        Call(app, "OnKey", Key.I);
        Assert.True(Get<bool>(app, "_forgeOpen"));
        // Field 40 is the item name, cleared before each typing. The one-letter name "x" sends
        // nothing, which is why the server has no custom_x.
        Set(app, "_forgeName", "");
        Type(app, 40, "x");
        Call(app, "SaveForgedItem");            // one letter is too short: nothing goes out
        Set(app, "_forgeName", "");
        Type(app, 40, "ember axe");
        Set(app, "_forgeSlot", "mainhand");
        Get<int[]>(app, "_paint")[5] = 0xC03020;
        // "ember axe" becomes the id custom_emberaxe, with the space dropped. The colour in paint
        // slot 5 and the typed name must arrive in both the server content and the client content.
        Call(app, "SaveForgedItem");
        Assert.True(link.Pump(() => Me(app).Bag.Any(b => b.ItemId == "custom_emberaxe")));
        Assert.False(link.Server.Content.Items.ContainsKey("custom_x"));
        Assert.Equal(0xC03020, link.Server.Content.Items["custom_emberaxe"].Paint[5]);
        Assert.Equal("ember axe", Get<ContentDb>(app, "_content").Items["custom_emberaxe"].Name);

        // The confirm dialog's Yes: the id is noted, then the request goes out.
        Set(app, "_deletePendingId", "custom_emberaxe");
        Send(app, PacketType.GmRequest, new GmRequest { Op = "delitem", A = "custom_emberaxe" });
        Assert.True(link.Pump(() => Get<string>(app, "_deleteReport").StartsWith("Deleted ember axe")));
        Assert.False(Get<ContentDb>(app, "_content").Items.ContainsKey("custom_emberaxe"));
        Assert.DoesNotContain(Me(app).Bag, b => b.ItemId == "custom_emberaxe");

        // Editing an item whose id is short keeps that id.
        Call(app, "PopulateForgeFields", link.Server.Content.Items["bread"]);
        Set(app, "_forgeName", "");
        Type(app, 40, "rye bread");
        Call(app, "SaveForgedItem");
        Assert.True(link.Pump(() => link.Server.Content.Items["bread"].Name == "rye bread"));
        Assert.False(link.Server.Content.Items.ContainsKey("custom_item"));
    }

    [Fact]
    public void WorldBuilderPlacesPaintsSignsAndSkins()
    {
        using var link = new StubLink("--role", "4");
        var app = Staff(link);
        var zone = link.Server.Content.Zone;
        // Keypad2 turns on build mode. A house brush at (150, 150) must add one house to both the
        // client's WorldGen zone and the server's zone.
        Call(app, "OnKey", Key.Keypad2);
        Assert.True(Get<bool>(app, "_buildMode"));
        int houses = zone.Buildings.Count(b => b.Kind == "house");
        Set(app, "_brush", "house");
        Call(app, "UseBuild", 150f, 150f);
        Assert.True(link.Pump(() => WorldGen.Zone.Buildings.Count(b => b.Kind == "house") == houses + 1));
        Assert.Equal(houses + 1, zone.Buildings.Count(b => b.Kind == "house"));

        Set(app, "_brush", "sand");
        Set(app, "_paintKind", "sand");
        // A sand cell is painted at x 160. Fill accepts only a solid paint, so "raise" is refused
        // at once.
        Call(app, "PaintTerrain", 160f, 150f);
        Assert.True(link.Pump(() => WorldGen.Zone.Terrain.Any(t => t.Kind == "sand" && t.X == 160f)));
        Set(app, "_paintKind", "raise");
        Call(app, "FillTerrain", 160f, 150f);     // fill takes only a solid paint
        Assert.Equal("Pick a solid ground paint first.", Status(app));

        // A dragged flat pad sits on the drag's midpoint at any turn.
        Set(app, "_brush", "flat");
        Set(app, "_snap", false);
        Set(app, "_placeYaw", 0.6f);
        // The drag runs from (140, 150) to (150, 144), so its midpoint is (145, 147). The pad must
        // sit there even with yaw 0.6 and snap off.
        Call(app, "BeginShape", 140f, 150f);
        Call(app, "FinishShape", 150f, 144f);
        Assert.True(link.Pump(() => WorldGen.Zone.Flats.Any(f => MathF.Abs(f.X - 145f) < 0.1f && MathF.Abs(f.Z - 147f) < 0.1f)));

        // A workstation is picked within its own reach when no gather or profession node is near.
        Set(app, "_selectMode", true);
        // At (153.9, 112) no gather or profession node is close enough, so forge_1 is picked
        // within its own reach.
        Call(app, "TrySelect", 153.9f, 112f);
        Assert.Equal("forge_1", Get<string>(app, "_selId"));

        Set(app, "_brush", "sign_post_2");
        Call(app, "UseBuild", 156f, 140f);
        Assert.True(link.Pump(() => WorldGen.Zone.Props.Any(p => p.Kind == "sign_post_2")));
        var sign = zone.Props.First(p => p.Kind == "sign_post_2");
        // The new sign is selected by kind and id. Field 92 is its left text, and the save must
        // show on the server's prop.
        Set(app, "_selKind", "prop");
        Set(app, "_selId", sign.Id);
        Set(app, "_signLeft", "");
        Type(app, 92, "to the crypt");
        Call(app, "SaveSignDescriptions");
        Assert.True(link.Pump(() => WorldGen.Zone.Props.Any(p => p.Id == sign.Id && p.SignLeft == "to the crypt")));

        // SendXform(1) at the sign's own position leaves a second sign_post_2 in the zone.
        Set(app, "_selX", sign.X);
        Set(app, "_selZ", sign.Z);
        Call(app, "SendXform", 1);
        Assert.True(link.Pump(() => WorldGen.Zone.Props.Count(p => p.Kind == "sign_post_2") == 2));

        // Last, as a windowless client can't upload texture skins: the server side alone is watched.
        Set(app, "_texName", "");
        Type(app, 58, "red brick");
        Array.Fill(Get<int[]>(app, "_texPaint"), 0xAA2222);
        Call(app, "SaveTexPrefab");
        Assert.True(ServerPump(link, () => zone.Textures.Any(t => t.Name == "red brick" && t.Pixels[0] == 0xAA2222)));
        Send(app, PacketType.Gm, new GmRequest { Op = "skin", A = "tex_red_brick", B = "wall", C = sign.Id });
        Assert.True(ServerPump(link, () => sign.Pieces.TryGetValue("wall", out var t) && t == "tex_red_brick"));
    }

    /// <summary>
    /// Polls only the server, every 5 ms for up to 5 seconds, because the client can't take part
    /// here.
    /// </summary>
    private static bool ServerPump(StubLink link, Func<bool> until)
    {
        for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(5))
        {
            link.Server.Poll();
            if (until()) return true;
        }
        return false;
    }

    [Fact]
    public void MapBuilderAddsNpcsSpawnsEnemiesAndAreas()
    {
        using var link = new StubLink("--role", "4");
        var app = Staff(link);
        var actors = Get<Dictionary<int, ActorView>>(app, "_actors");
        // Sending an NPC without a name is refused. Fields 28 and 29 take the name and the
        // greeting, and bread at 77 is added as her ware.
        Set(app, "_npcName", "");
        Call(app, "SendNpc", 130f, 130f, true);
        Assert.True(link.Pump(() => Status(app) == "Give the NPC a name first."));
        Type(app, 28, "mara");
        Type(app, 29, "hello there");
        Set(app, "_npcVendor", true);
        Set(app, "_shopItem", "bread");
        Set(app, "_shopPrice", "77");
        Call(app, "AddWare");
        Call(app, "SendNpc", 130f, 130f, true);
        Assert.True(link.Pump(() => actors.Values.Any(a => a.Kind == ActorKind.Npc && a.Name == "mara")));
        // The server keeps the NPC under her typed name, "mara".
        Assert.Equal("hello there", link.Server.Content.Npcs["mara"].Greeting);

        // Her shop charges the price typed for her wares, the one her dialog shows (bread's content cost is 10).
        var mara = actors.Values.First(a => a.Name == "mara");
        // The text focus is dropped before talking to her, so later keys don't type into a field.
        Set(app, "_focus", -1);
        Call(app, "TryInteract", mara.Id, "");
        Assert.True(link.Pump(() => Get<DialogDto>(app, "_dialog") is { Shop: [{ Price: 77 }] }));
        int copper = Me(app).Copper;
        Send(app, PacketType.BuyRequest, new BuyRequest { NpcId = mara.Id, Index = 0 });
        Assert.True(link.Pump(() => Me(app).Copper == copper - 77));

        // Field 23 takes the template. One use of the spawn brush at (140, 100) with "wolf" adds
        // three wolves.
        int wolves = actors.Values.Count(a => a.Template == "wolf");
        Set(app, "_spTemplate", "");
        Type(app, 23, "wolf");
        Set(app, "_placeArmed", true);
        Set(app, "_brush", "spawn");
        Call(app, "UseBrush", 140f, 100f);
        Assert.True(link.Pump(() => actors.Values.Count(a => a.Template == "wolf") == wolves + 3));

        // The enemy name is checked before anything is sent, so the refusal shows without Pump.
        // "bog brute" then arrives as the creature bog_brute.
        Set(app, "_enemyName", "");
        Call(app, "SendEnemy", true);
        Assert.Equal("Give the enemy a name first.", Status(app));
        Type(app, 220, "bog brute");
        Call(app, "SendEnemy", true);
        Assert.True(link.Pump(() => Get<List<CreatureDto>>(app, "_creatures").Any(c => c.Id == "bog_brute")));

        // Creature stats: the typed copper range and shape, sent as "Save creature & drops" builds its form.
        Call(app, "LoadCreature", "wolf");
        Set(app, "_mobGoldMin", "");
        Type(app, 85, "3");
        Set(app, "_mobGoldMax", "");
        Type(app, 86, "9");
        Set(app, "_mobArchetype", "beast");
        string V(string field) => Get<string>(app, field);
        Send(app, PacketType.GmRequest, new GmRequest { Op = "mob", A = "wolf", E = "", F = "drops-v1",
            D = $"{V("_mobHp")}|{V("_mobDmg")}|{V("_mobArm")}|{V("_mobGear")}|||{V("_mobGoldMin")}|{V("_mobGoldMax")}|{V("_mobGoldChance")}|{V("_mobArchetype")}|100" });
        var wolf = link.Server.Content.Creatures["wolf"];
        Assert.True(link.Pump(() => wolf.CopperMax == 9));
        Assert.Equal((3, "beast"), (wolf.CopperMin, wolf.Archetype));

        // Field 68 names the region. The closed triangle through (10,10), (30,10) and (30,30)
        // becomes a shaped town called "yard".
        Type(app, 68, "yard");
        Set(app, "_regionClosed", true);
        Get<List<float>>(app, "_regionPoints").AddRange(new[] { 10f, 10f, 30f, 10f, 30f, 30f });
        Call(app, "SendRegion", "");
        Assert.True(link.Pump(() => WorldGen.Zone.Towns.Any(t => t.Name == "yard" && t.Shaped)));

        // The region map (Areas tab) with Teleport ON: a double-click on it travels there.
        var region = new Rect(300, 200, 400, 400);
        Set(app, "_mapOpen", true);
        Set(app, "_mapTab", 3);
        Set(app, "_regionMap", region);
        Set(app, "_mapTpEnabled", true);
        Set(app, "_focus", -1);
        var mouse = new TestMouse(app);
        Get<List<(string, Rect)>>(app, "_prevHot").Add(("region-map", region));
        var (x0, z0) = (Get<float>(app, "_x"), Get<float>(app, "_z"));
        foreach (bool down in new[] { true, false, true, false }) mouse.Frame(app, new Vector2(350, 250), down);
        Assert.True(link.Pump(() => Math.Abs(Get<float>(app, "_x") - x0) + Math.Abs(Get<float>(app, "_z") - z0) > 5f));
    }

    [Fact]
    public void DungeonEditorCreatesDoorsAndDeletes()
    {
        using var link = new StubLink("--role", "4");
        var app = Staff(link);
        var dungeons = Get<List<DungeonEditDto>>(app, "_dungeons");
        // Saving a new dungeon with an empty name is refused. _dgNew is set again before field 130
        // gets "bog den", which saves as bog_den.
        Set(app, "_dgNew", true);
        Set(app, "_dgName", "");
        Call(app, "SendDungeonSave");
        Assert.True(link.Pump(() => Status(app) == "Name the dungeon first."));
        Set(app, "_dgNew", true);
        Type(app, 130, "bog den");
        Call(app, "SendDungeonSave");
        Assert.True(link.Pump(() => dungeons.Any(d => d.Id == "bog_den")));

        // "door" adds one entrance prop and "enter" moves the player into bog_den. "delete" sends
        // the player back to the main zone, removes the dungeon, and leaves no entrance prop
        // pointing at it.
        Call(app, "SendDungeonAction", "door", "bog_den", true);
        Assert.True(link.Pump(() => dungeons.Any(d => d.Id == "bog_den" && d.EntranceProps == 1)));
        Call(app, "SendDungeonAction", "enter", "bog_den", false);
        Assert.True(link.Pump(() => Me(app).ZoneId == "bog_den"));
        Call(app, "SendDungeonAction", "delete", "bog_den", true);
        Assert.True(link.Pump(() => Me(app).ZoneId == link.Server.Content.Zone.Id && dungeons.All(d => d.Id != "bog_den")));
        Assert.DoesNotContain(link.Server.Content.Zone.Props, p => p.Kind == "dungeon_entrance" && p.Pieces.ContainsValue("bog_den"));
    }

    [Fact]
    public void SocketEditorSavesTheSidecarAndTheWorld()
    {
        using var link = new StubLink("--role", "4");
        var app = Staff(link);
        // With no model chosen, saving the override is refused.
        Set(app, "_socketModel", "");
        Call(app, "LoadSocketsForModel");
        Call(app, "SaveSocketOverride");
        Assert.Equal("Pick a model first.", Status(app));

        Set(app, "_socketModel", "models/crate.obj");
        Call(app, "LoadSocketsForModel");
        // The first socket text is cleared, then field 310 takes its X. The sidecar is written as
        // crate.obj.sockets.json under the temp models folder.
        Get<string[]>(app, "_socketText")[0] = "";
        Type(app, 310, "0.7");                  // the selected socket's X
        Call(app, "SaveSocketSidecar");
        Assert.Contains("0.7,", File.ReadAllText(Path.Combine(Assets, "models", "crate.obj.sockets.json")));
        Call(app, "SaveSocketOverride");
        // The override sends the model's six sockets to the server, and "socketdel" clears them
        // again.
        Assert.True(link.Pump(() => Status(app).StartsWith("Saved 6 socket(s) for models/crate.obj")));
        Send(app, PacketType.GmRequest, new GmRequest { Op = "socketdel", ModelPath = "models/crate.obj" });
        Assert.True(link.Pump(() => Status(app).StartsWith("Cleared the world sockets")));
    }
}
