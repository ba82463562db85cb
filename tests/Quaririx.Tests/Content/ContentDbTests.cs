/*
 * Loads the repository's real content/ through ContentDb and checks that the features the programs
 * read have rows and that cross-references resolve. Tests that write or break files first copy the
 * JSON into a fresh temp folder with CopyContent and delete that folder in finally, so the
 * repository files are never touched. The tests also cover saving one type or all types, errors
 * for missing or malformed files, and containment for shaped and round town areas.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Quaririx.Shared;
using Xunit;

namespace Quaririx.Tests;

public class ContentDbTests
{
    /// <summary>The repository's content/, found upward from the binary or, built elsewhere, from this file.</summary>
    private static string RepoContent([CallerFilePath] string source = "")
    {
        // The binary's folder is tried first. If the tests were built somewhere outside the
        // repository, the search starts again from this source file's folder, which CallerFilePath
        // supplies.
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "content");
                // A folder only counts if it holds the zone file, so an unrelated folder named
                // content is passed over. The walk stops once Parent is null at the root.
                if (File.Exists(Path.Combine(candidate, ContentDb.ZoneFile))) return candidate;
            }
        throw new DirectoryNotFoundException("content/ not found above " + AppContext.BaseDirectory);
    }

    private static string CopyContent()
    {
        // The "N" format gives 32 hex digits with no dashes, so each call gets its own folder.
        var temp = Path.Combine(Path.GetTempPath(), "qx-content-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // Only top-level *.json files are copied. Subfolders and other files are left out.
        foreach (var file in Directory.GetFiles(RepoContent(), "*.json"))
            File.Copy(file, Path.Combine(temp, Path.GetFileName(file)));
        return temp;
    }

    [Fact]
    public void LoadsEveryRowTheProgramsRead()
    {
        var db = ContentDb.Load(RepoContent());

        foreach (var slot in new[] { "mainhand", "offhand", "helmet", "chest", "legs", "boots", "necklace", "ring" })
            Assert.Contains(db.Items.Values, i => i.Slot == slot);
        Assert.Contains(db.Items.Values, i => i.IsFood);
        Assert.Contains(db.Items.Values, i => i.IsBag);
        // The key is upper case while other tests use "iron_sword", so Items lookups ignore case.
        Assert.True(db.Items.ContainsKey("IRON_SWORD"));

        var npcs = db.Npcs.Values.ToList();
        Assert.Contains(npcs, n => n.Shop.Count > 0);
        Assert.Contains(npcs, n => n.Trainer);
        Assert.Contains(npcs, n => n.Banker);
        Assert.Contains(npcs, n => n.QuestsGive.Count > 0);
        Assert.Contains(npcs, n => n.Auctioneer);
        Assert.Contains(npcs, n => n.GuildRegistrar);
        Assert.Contains(npcs, n => n.GuildBanker);
        Assert.Contains(npcs, n => n.ProfessionTrainer.Length > 0);
        Assert.Contains(npcs, n => n.PetMaster);
        Assert.Contains(npcs, n => n.SpiritHealer);

        foreach (var cls in db.Classes.Values)
        {
            Assert.True(db.Skills.ContainsKey(cls.StarterSkill), cls.Id);
            Assert.All(cls.StarterItems, id => Assert.True(db.Items.ContainsKey(id), id));
        }
        foreach (var npc in npcs)
            Assert.All(npc.Shop.Concat(npc.QuestsGive.Select(q => db.Quests[q].RewardChoices()).SelectMany(r => r)),
                id => Assert.True(db.Items.ContainsKey(id), id));
        Assert.Equal(2, db.Quests["wolf_cull"].AllObjectives().Count);
        Assert.All(db.Creatures.Values.SelectMany(c => c.Drops), d => Assert.True(db.Items.ContainsKey(d.ItemId), d.ItemId));
        Assert.NotEmpty(db.Pets);
        Assert.NotEmpty(db.Recipes);

        var zone = db.Zone;
        Assert.NotEmpty(zone.Towns);
        Assert.NotEmpty(zone.Paths);
        Assert.NotEmpty(zone.Waters);
        Assert.NotEmpty(zone.Props);
        Assert.NotEmpty(zone.Buildings);
        Assert.NotEmpty(zone.Spawners);
        // Every spawner's Template must name a creature row.
        Assert.All(zone.Spawners, s => Assert.True(db.Creatures.ContainsKey(s.Template), s.Template));

        Assert.True(db.IsDungeon("crypt"));
        Assert.False(db.IsDungeon(zone.Id));
        // A dungeon id maps to that dungeon's own Map instance and the main zone id maps to the
        // zone itself. Any other id gives null.
        Assert.Same(db.Dungeons["crypt"].Map, db.ZoneMap("crypt"));
        Assert.Same(zone, db.ZoneMap(zone.Id));
        Assert.Null(db.ZoneMap("nowhere"));
        // This static is read after Load, and the test expects Load to have filled it from the
        // content.
        Assert.True(LootRules.Active.WeaponProficiency.Count > 0);
    }

    [Fact]
    public void SavingATypeKeepsItsRows()
    {
        var dir = CopyContent();
        try
        {
            var db = ContentDb.Load(dir);
            db.Items["bread"].Name = "Rye Bread";
            db.Items["bread"].EquipClasses.Add("ranger");
            db.Items["new_item"] = new ItemDef { Id = "new_item", Name = "Thing", Paint = new[] { 0xFF0000 } };
            db.Items.Remove("wolf_pelt");
            // The id is removed from the dictionary and also recorded in RemovedItem, which Save
            // empties once the deletion is written.
            db.RemovedItem.Add("wolf_pelt");
            var type = db.Registry.ByName("item");
            type.Save(db);
            Assert.Empty(db.RemovedItem);

            var back = ContentDb.Load(dir);
            Assert.Equal(db.Items.Keys.OrderBy(k => k), back.Items.Keys.OrderBy(k => k));
            // Rows are compared by their serialized form with the write options, so every field
            // must survive, including the added EquipClasses entry and the new row.
            foreach (var id in db.Items.Keys)
                Assert.Equal(JsonSerializer.Serialize(db.Items[id], ContentJson.WriteOptions),
                    JsonSerializer.Serialize(back.Items[id], ContentJson.WriteOptions));
            Assert.Equal("Rye Bread", back.Items["bread"].Name);
            Assert.False(back.Items.ContainsKey("wolf_pelt"));

            // SaveAll writes every registered type. Each type's row count in memory must equal the
            // count after reloading.
            db.Registry.SaveAll(db);
            var again = ContentDb.Load(dir);
            foreach (var t in again.Registry.Types)
                Assert.Equal(t.Rows(db).Count(), t.Rows(again).Count());
            // The crypt dungeon keeps its 3 props after SaveAll, so dungeon maps are written back
            // as well.
            Assert.Equal(3, again.Dungeons["crypt"].Map.Props.Count);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MissingOrBrokenFiles()
    {
        var dir = CopyContent();
        try
        {
            // A missing pet.json only empties Pets. A missing zone.json, tried below, stops the
            // whole load.
            File.Delete(Path.Combine(dir, "pet.json"));
            var db = ContentDb.Load(dir);
            Assert.Empty(db.Pets);
            Assert.NotEmpty(db.Items);

            // A string where Count expects a number makes Load fail, and the message names the
            // file.
            File.WriteAllText(Path.Combine(dir, "quest.json"), "[ { \"Id\": \"a\", \"Count\": \"many\" } ]");
            var broken = Assert.Throws<InvalidDataException>(() => ContentDb.Load(dir));
            Assert.Contains("quest.json", broken.Message);

            // The ids "a" and "A" count as one id seen twice.
            File.WriteAllText(Path.Combine(dir, "quest.json"), "[ { \"Id\": \"a\" }, { \"Id\": \"A\" } ]");
            Assert.Contains("twice", Assert.Throws<InvalidDataException>(() => ContentDb.Load(dir)).Message);

            // quest.json still holds duplicate ids here, yet the missing zone file is what gets
            // reported.
            File.Delete(Path.Combine(dir, "zone.json"));
            Assert.Throws<FileNotFoundException>(() => ContentDb.Load(dir));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ShapedAreaHoldsOnlyItsInside()
    {
        // An L shape: the notch at (15, 15) is outside though inside the bounding box.
        var town = new TownDef { Points = { 0, 0, 20, 0, 20, 10, 10, 10, 10, 20, 0, 20 } };
        Assert.True(town.Contains(5, 15));
        Assert.True(town.Contains(15, 5));
        Assert.False(town.Contains(15, 15));
        Assert.Equal(300f, TownDef.AreaOf(town.Points), 3);
        // With no Points, the town is a circle. (57,57) lies about 9.90 from the centre, which is
        // inside radius 10. (58,58) lies about 11.31 away, which is outside.
        var circle = new TownDef { X = 50, Z = 50, Radius = 10 };
        Assert.True(circle.Contains(57, 57));
        Assert.False(circle.Contains(58, 58));
    }
}
