/*
 * xUnit builds a new instance for each test, so every test gets its own copy of the repository's
 * content folder and Dispose deletes it. The constructor opens that copy with an error callback
 * that throws, so a bad copy fails at once. It then points the static ReferenceCatalog.Content at
 * the loaded content, because the property grid's reference choices are read from there. Most
 * tests change rows in memory, save, and reload a separate ContentDb from disk with FromDisk to
 * check what was written. One test drives the real EditorForm, finding its controls by walking the
 * control tree.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Quaririx.Editor;
using Quaririx.Shared;
using Xunit;

namespace Quaririx.Tests;

/// <summary>The editor's jobs on a copy of content/, through EditorContext and the registry as EditorForm calls them.</summary>
public class EditorTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps concurrent test classes and earlier runs from sharing a
    /// folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "qx-editor-" + Guid.NewGuid().ToString("N"));
    private readonly EditorContext _ctx;

    public EditorTests()
    {
        Directory.CreateDirectory(_dir);
        // Every top-level file is copied, not only the JSON.
        foreach (var f in Directory.GetFiles(RepoContent())) File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)));
        // A throwing callback turns a failed open into an exception instead of leaving _ctx null.
        _ctx = EditorContext.TryOpen(_dir, e => throw new InvalidOperationException(e));
        // This value is static and shared by every instance. Tests within one class run one at a
        // time under xUnit, and each constructor resets it for its own copy.
        ReferenceCatalog.Content = _ctx.Content;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static string RepoContent([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", "..", "..", "content"));

    private IEnumerable<string> Ids(string type) =>
        _ctx.Content.Registry.ByName(type).Rows(_ctx.Content).Select(EditorContext.RowId);

    private static ContentDb FromDisk(string dir) => ContentDb.Load(dir);

    [Fact]
    public void Open_LoadsTypesWithRows_AndNamesTheMissingFolder()
    {
        Assert.Contains("iron_sword", Ids("item"));
        Assert.Contains("wolf_cull", Ids("quest"));
        var errors = new List<string>();
        // A missing folder gives null. The reported errors name both the missing zone.json and the
        // --content option that sets the folder.
        Assert.Null(EditorContext.TryOpen(Path.Combine(_dir, "nowhere"), errors.Add));
        Assert.Contains(errors, e => e.Contains("zone.json"));
        Assert.Contains(errors, e => e.Contains("--content"));
    }

    [Fact]
    public void Filter_MatchesIdsIgnoringCase()
    {
        // "iron_sword" is the only item id in the content that contains "sword" in any case.
        var hits = Ids("item").Where(id => id.IndexOf("SWORD", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        Assert.Equal(new[] { "iron_sword" }, hits);
        var row = _ctx.Content.Registry.ByName("item").Rows(_ctx.Content)
            .FirstOrDefault(r => EditorContext.RowId(r).Equals("IRON_Sword", StringComparison.OrdinalIgnoreCase));
        Assert.Same(_ctx.Content.Items["iron_sword"], row);
    }

    [Fact]
    public void Grid_DropdownForReferences_ChecklistForLists_TextElsewhere()
    {
        // Install must run for each row type before TypeDescriptor.GetProperties, or the
        // descriptors below carry no display names or editors.
        foreach (var type in _ctx.Content.Registry.Types) Inspector.Install(type.RowType);
        var quest = _ctx.Content.Quests["wolf_cull"];
        var props = TypeDescriptor.GetProperties(quest);
        var reward = props["RewardItem"];
        Assert.Equal("Reward item", reward.DisplayName);
        // A single reference gets a dropdown whose choices come from ReferenceCatalog.For. A plain
        // text property such as Name gets no editor and no choices.
        Assert.IsType<RefDropdownEditor>(reward.GetEditor(typeof(UITypeEditor)));
        Assert.Contains("iron_sword", ReferenceCatalog.For(typeof(QuestDef), "RewardItem"));
        // Setting through the descriptor writes the real property on the row.
        reward.SetValue(quest, "iron_sword");
        Assert.Equal("iron_sword", quest.RewardItem);
        Assert.Null(props["Name"].GetEditor(typeof(UITypeEditor)));
        Assert.Empty(ReferenceCatalog.For(typeof(QuestDef), "Name"));

        var cls = _ctx.Content.Classes["warrior"];
        var starters = TypeDescriptor.GetProperties(cls)["StarterItems"];
        // A list of references, such as the starter items, gets a checklist instead of a dropdown.
        // Lists of quest and class ids get their catalogs the same way.
        Assert.IsType<ChecklistEditor>(starters.GetEditor(typeof(UITypeEditor)));
        Assert.Contains("bread", ReferenceCatalog.For(typeof(ClassDef), "StarterItems"));
        Assert.Contains("wolf_cull", ReferenceCatalog.For(typeof(NpcDef), "QuestsGive"));
        Assert.Contains("warrior", ReferenceCatalog.For(typeof(ItemDef), "EquipClasses"));
    }

    [Fact]
    public void NewRow_TakesTheNextFreeId()
    {
        // NewRow adds the row to the content. The first id is new_item, and the next free one is
        // new_item_2, so numbering starts at 2.
        Assert.Equal("new_item", EditorContext.RowId(_ctx.NewRow(typeof(ItemDef))));
        Assert.Equal("new_item_2", EditorContext.RowId(_ctx.NewRow(typeof(ItemDef))));
        Assert.Contains("new_item_2", Ids("item"));

        // Through the window: New row with a filter the new id does not match lists and selects it.
        using var form = new EditorForm(_dir);
        form.Show();
        var all = Controls(form).ToList();
        // The type list is the list box whose entries are not strings. The row list holds plain id
        // strings.
        var types = all.OfType<ListBox>().First(l => l.Items.Count > 0 && !(l.Items[0] is string));
        types.SelectedIndex = types.Items.Cast<object>().Select(t => t.ToString()).ToList().IndexOf("Items");
        // The filter box is the only TextBox whose parent is a FlowLayoutPanel.
        all.OfType<TextBox>().Single(t => t.Parent is FlowLayoutPanel).Text = "sword";
        all.OfType<Button>().Single(b => b.Text == "New row").PerformClick();
        // The filter "sword" does not match new_item, yet the new row is still listed and
        // selected.
        var rows = all.OfType<ListBox>().Single(l => l.Items.Contains("new_item"));
        Assert.Equal("new_item", rows.SelectedItem);
        Assert.Same(ReferenceCatalog.Content.Items["new_item"], all.OfType<PropertyGrid>().Single().SelectedObject);
    }

    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    [Fact]
    public void Duplicate_IsADeepCopyUnderCopyIds()
    {
        var npc = _ctx.Content.Npcs["merchant_tom"];
        var copy = (NpcDef)_ctx.Duplicate(npc);
        Assert.Equal("merchant_tom_copy", copy.Id);
        // A second duplicate of the same row skips the taken merchant_tom_copy and gets the _2
        // suffix.
        Assert.Equal("merchant_tom_copy_2", EditorContext.RowId(_ctx.Duplicate(npc)));
        Assert.Equal(npc.Shop, copy.Shop);
        copy.Shop.Add("extra");
        // Shop is a separate list in the copy, so adding to it leaves the original unchanged.
        Assert.DoesNotContain("extra", npc.Shop);
    }

    [Fact]
    public void Delete_RemovesTheRowAndSaveDropsItFromDisk()
    {
        // Delete reports whether a row was removed. A second delete of the same id returns false.
        // The file only changes when SaveType writes the type.
        Assert.True(_ctx.Delete("item", "iron_sword"));
        Assert.DoesNotContain("iron_sword", Ids("item"));
        Assert.False(_ctx.Delete("item", "iron_sword"));
        Assert.True(_ctx.SaveType("item"));
        Assert.False(FromDisk(_dir).Items.ContainsKey("iron_sword"));
    }

    [Fact]
    public void SaveType_RekeysEditedIds_RefusesEmptyOrSharedIds_SaveAllWritesEveryType()
    {
        // Changing Id on the object leaves the dictionary keyed by the old id until NormalizeKeys
        // rekeys it. A null result means no problem was found.
        _ctx.Content.Items["iron_sword"].Id = "steel_sword";
        Assert.Null(_ctx.NormalizeKeys("item"));
        Assert.True(_ctx.SaveType("item"));
        var disk = FromDisk(_dir);
        Assert.True(disk.Items.ContainsKey("steel_sword"));
        Assert.False(disk.Items.ContainsKey("iron_sword"));

        var bread = _ctx.Content.Items["bread"];
        bread.Id = "";
        Assert.Contains("empty id", _ctx.NormalizeKeys("item"));
        bread.Id = "steel_sword";
        Assert.Contains("share the id steel_sword", _ctx.NormalizeKeys("item"));
        // After a refused normalisation both rows stay under their keys: bread under "bread", and
        // the sword under the "steel_sword" key it was given earlier.
        Assert.Same(bread, _ctx.Content.Items["bread"]);
        Assert.Equal("Iron Sword", _ctx.Content.Items["steel_sword"].Name);
        // The id is restored before SaveAll, which writes every type including items.
        bread.Id = "bread";

        _ctx.Content.Quests["wolf_cull"].Name = "Wolf Cull";
        _ctx.Content.Classes["mage"].Name = "Wizard";
        _ctx.SaveAll();
        disk = FromDisk(_dir);
        Assert.Equal("Wolf Cull", disk.Quests["wolf_cull"].Name);
        Assert.Equal("Wizard", disk.Classes["mage"].Name);
    }

    [Fact]
    public void Revert_ReloadsFromDisk()
    {
        _ctx.Content.Items["bread"].Name = "Stale Bread";
        _ctx.NewRow(typeof(ItemDef));
        // Reload replaces _ctx.Content with a new load from disk. ReferenceCatalog.Content still
        // points at the old object, so it has to be set again.
        _ctx.Reload();
        ReferenceCatalog.Content = _ctx.Content;
        Assert.NotEqual("Stale Bread", _ctx.Content.Items["bread"].Name);
        Assert.DoesNotContain("new_item", ReferenceCatalog.For(typeof(QuestDef), "RewardItem"));
    }
}
