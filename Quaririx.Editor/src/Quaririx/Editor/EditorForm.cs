/*
 * Opens a content folder through EditorContext and lets the user browse and edit it in three
 * panes: content types, the ids of the selected type's rows, and a PropertyGrid bound to the live
 * row object. Picking a type rebuilds the id list, which selects its first entry. That selection
 * looks the row up by id and binds it to the grid, so grid edits change the in-memory ContentDb at
 * once. When nothing can be shown, a message label is raised over the grid instead. Toolbar
 * actions change the content through EditorContext, rebuild the list and reselect by id. Saves
 * re-key the maps first and refuse when an id is empty or shared.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Quaririx.Shared;

namespace Quaririx.Editor;

/// <summary>
/// The main window: content types down the left, the selected type's rows in
/// the middle, and one selected row edited in the <see cref="PropertyGrid"/>
/// on the right.
/// </summary>
internal sealed class EditorForm : Form
{
    /// <summary>
    /// Null when the content failed to load; every toolbar action checks this and does nothing.
    /// </summary>
    private readonly EditorContext _ctx;

    private readonly ListBox _types = new();
    private readonly ListBox _rows = new();
    private readonly PropertyGrid _fields = new();
    private readonly TextBox _filter = new();
    private readonly Label _status = new();
    private readonly Label _empty = new();

    /// <summary>
    /// Registry name of the chosen type, not its display label; empty means no type is chosen.
    /// </summary>
    private string _selectedType = "";
    /// <summary>
    /// The actual object held in the content map, not a copy, so edits stay in memory until Save or
    /// Revert.
    /// </summary>
    private object _selectedRow;
    private SplitContainer _split;
    private SplitContainer _rowSplit;

    // A flat, warm palette: cream paper, dark brown ink, muted accents.
    // Nothing is pure white and nothing is pure black.
    private static readonly Color Paper = Color.FromArgb(228, 206, 160);
    private static readonly Color Panel = Color.FromArgb(238, 222, 186);
    private static readonly Color Ink = Color.FromArgb(61, 33, 13);
    private static readonly Color DimInk = Color.FromArgb(112, 84, 52);
    private static readonly Color Frame = Color.FromArgb(92, 58, 24);

    public EditorForm(string content)
    {
        var issues = new List<string>();
        // TryOpen reports problems through this callback instead of throwing. A missing zone.json
        // gives two messages and a load failure gives one.
        _ctx = EditorContext.TryOpen(content, issues.Add);

        // The controls are built before the null check so the failure message has a label and
        // status bar to appear in.
        BuildUi();
        if (_ctx == null)
        {
            _status.Text = issues.Count > 0 ? string.Join("  ", issues) : "No content folder found. Pass --content <path>.";
            ShowEmpty(issues.Count > 0 ? string.Join("\n", issues) : "No content folder found.\n\nPass --content <path to a folder with zone.json>.");
            SetEnabled(false);
            return;
        }

        // The reference dropdowns read their ids from this catalog, so it must point at the loaded
        // content before any row is shown.
        ReferenceCatalog.Content = _ctx.Content;

        foreach (var type in _ctx.Content.Registry.Types)
        {
            _types.Items.Add(new TypeItem(type));
            // Descriptors are installed before the first row reaches the grid, so the custom
            // labels and editors apply from the start.
            Inspector.Install(type.RowType);
            InstallNested(type.RowType);
        }
        if (_types.Items.Count > 0)
        {
            // Opens the window on the first type's rows.
            _types.SelectedIndex = 0;
            SelectType();
        }
        _status.Text = $"Loaded {_ctx.ContentDir}  -  {_types.Items.Count} content types, {CountRows()} rows";
    }

    private int CountRows()
    {
        if (_ctx == null) return 0;
        int total = 0;
        // Count() enumerates each type's rows, so the total reflects what is in memory, unsaved
        // additions and deletions included.
        foreach (var type in _ctx.Content.Registry.Types) total += type.Rows(_ctx.Content).Count();
        return total;
    }

    private void BuildUi()
    {
        Text = "Quaririx Editor";
        // Falls back to a 1280x800 area when there is no primary screen.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // Capped at 1220x780 but kept 40 pixels inside smaller screens; a 1024x768 working area
        // gives 984x728.
        Width = Math.Min(1220, area.Width - 40);
        Height = Math.Min(780, area.Height - 40);
        MinimumSize = new Size(760, 500);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Paper;
        ForeColor = Ink;
        Font = new Font("Consolas", 9f);

        // Toolbar
        var bar = new FlowLayoutPanel{Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Padding = new Padding(6), BackColor = Panel};
        bar.Controls.Add(ToolButton("New row", NewRow));
        bar.Controls.Add(ToolButton("Duplicate", DuplicateRow));
        bar.Controls.Add(ToolButton("Delete", DeleteRow));
        bar.Controls.Add(ToolButton("Save type", SaveType));
        bar.Controls.Add(ToolButton("Save all", SaveAll));
        bar.Controls.Add(ToolButton("Revert", Revert));
        _filter.Width = 160;
        bar.Controls.Add(new Label{Text = "filter rows", AutoSize = true, Margin = new Padding(8, 9, 0, 0)});
        // Refilters on every keystroke, which also clears the current row selection.
        _filter.TextChanged += delegate { FillRows(); };
        bar.Controls.Add(_filter);

        // How the window divides. A `SplitContainer` does not accept its size
        // until after the window handle exists, so the sizes are applied in
        // `OnLoad`, once that handle is real, and not here.
        _split = new SplitContainer{Dock = DockStyle.Fill};
        var split = _split;
        split.Panel1.BackColor = Panel;
        _rowSplit = new SplitContainer{Dock = DockStyle.Fill, Orientation = Orientation.Horizontal};
        var rowSplit = _rowSplit;

        _types.Dock = DockStyle.Fill;
        _types.BackColor = Paper;
        _types.ForeColor = Ink;
        _types.IntegralHeight = false;
        _types.SelectedIndexChanged += delegate { SelectType(); };

        _rows.Dock = DockStyle.Fill;
        _rows.BackColor = Paper;
        _rows.ForeColor = Ink;
        _rows.IntegralHeight = false;
        _rows.SelectedIndexChanged += delegate { SelectRow(); };

        rowSplit.Panel1.Controls.Add(_types);
        rowSplit.Panel2.Controls.Add(_rows);
        split.Panel1.Controls.Add(rowSplit);

        _fields.Dock = DockStyle.Fill;
        _fields.HelpVisible = true;
        _fields.ToolbarVisible = true;
        _fields.PropertySort = PropertySort.Alphabetical;
        _fields.BackColor = Paper;
        _fields.ViewBackColor = Paper;
        // Set through reflection, so the call is skipped if the property is not found.
        typeof(PropertyGrid).GetProperty("CategorySplitterColor")?.SetValue(_fields, Frame);
        _fields.LineColor = Frame;

        _empty.Dock = DockStyle.Fill;
        _empty.TextAlign = ContentAlignment.MiddleCenter;
        _empty.ForeColor = DimInk;
        _empty.BackColor = Paper;
        _empty.Text = "";
        _empty.Visible = false;
        // The message label and the grid both fill Panel2; only z-order decides which is visible,
        // so ShowEmpty and SelectRow each bring theirs to the front.
        split.Panel2.Controls.Add(_empty);
        split.Panel2.Controls.Add(_fields);
        _empty.BringToFront();

        _status.Dock = DockStyle.Bottom;
        _status.Height = 24;

        // The fill control is added first and the edge-docked ones after, because WinForms lays
        // out docking from the last-added control back; the bar and status line claim their edges
        // before the split fills what is left.
        Controls.Add(split);
        Controls.Add(_status);
        Controls.Add(bar);
    }

    /// <summary>
    /// Set the window divisions once it has real size. Doing this in the
    /// constructor throws, because a `SplitContainer` cannot take a panel
    /// width before its handle exists.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // A zero-width split, such as a minimized window at load, would give zero minimum sizes,
        // so the defaults are kept.
        if (_split.Width <= 0) return;
        int left = Math.Min(320, _split.Width / 3);
        int right = Math.Min(360, _split.Width / 3);
        _split.Panel1MinSize = left;
        _split.Panel2MinSize = right;
        // For a 1200-pixel split: left is 320, right is 360 and max is 840, and 62% is 744, so the
        // divider sits at 744. At 600 pixels: left and right are 200, max is 400, and the divider
        // sits at 372.
        int max = Math.Max(left, _split.Width - right);
        _split.SplitterDistance = Math.Max(left, Math.Min(max, (int)(_split.Width * 0.62f)));
        if (_rowSplit.Height > 0)
            _rowSplit.SplitterDistance = Math.Max(60, Math.Min(Math.Max(60, _rowSplit.Height - 120), (int)(_rowSplit.Height * 0.42f)));
    }

    private Button ToolButton(string text, Action action)
    {
        var b = new Button{Text = text, AutoSize = true, Margin = new Padding(2)};
        // The sender and event arguments are dropped, so each action runs with no parameters.
        b.Click += delegate { action(); };
        return b;
    }

    /// <summary>
    /// The filter box and toolbar stay enabled; their handlers rely on the null context check
    /// instead.
    /// </summary>
    private void SetEnabled(bool on)
    {
        _fields.Enabled = on;
        _types.Enabled = on;
        _rows.Enabled = on;
        _empty.Enabled = on;
    }

    // -------------------------------------------------------- selection ---

    private void SelectType()
    {
        // TypeItem carries the registry name; the list shows only its label.
        _selectedType = (_types.SelectedItem as TypeItem)?.Name ?? "";
        FillRows();
        SelectRow();
    }

    private void FillRows()
    {
        _rows.Items.Clear();
        // The selection is cleared before refilling so a stale row never stays bound to the grid.
        _selectedRow = null;
        _fields.SelectedObject = null;
        if (_ctx == null || string.IsNullOrEmpty(_selectedType))
        {
            ShowEmpty("Pick a content type on the left.");
            return;
        }
        var type = _ctx.Content.Registry.ByName(_selectedType);
        if (type is null) { ShowEmpty("That content type is not registered."); return; }
        var all = type.Rows(_ctx.Content);
        string filter = _filter.Text.Trim();
        int total = 0;
        foreach (var row in all)
        {
            total++;
            string id = EditorContext.RowId(row);
            // Case-insensitive substring on the id; "wolf" keeps "Gray_Wolf" and hides "bear".
            if (filter.Length > 0 && id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            _rows.Items.Add(id);
        }
        if (_rows.Items.Count == 0)
        {
            // Tells an empty type apart from a filter that hides every row, using the unfiltered
            // count.
            ShowEmpty(total == 0
                ? $"No {type.Label} rows exist yet.\n\nClick \"New row\" on the toolbar to add the first one."
                : $"No rows match \"{filter}\".\n\nClear the filter box to see all {total} rows.");
            return;
        }
        // This raises SelectedIndexChanged, which runs SelectRow and binds the first row to the
        // grid.
        _rows.SelectedIndex = 0;
    }

    private void SelectRow()
    {
        _selectedRow = null;
        _fields.SelectedObject = null;
        // Reached when the list has no selection, such as after FillRows found nothing to show.
        if (_ctx == null || !(_rows.SelectedItem is string id))
        {
            ShowEmpty("Pick a row on the left to edit it.");
            return;
        }
        var type = _ctx.Content.Registry.ByName(_selectedType);
        if (type == null) return;
        // Matched case-insensitively like the listed ids; if two ids differ only by case, the
        // first one found wins.
        _selectedRow = type.Rows(_ctx.Content).FirstOrDefault(r => EditorContext.RowId(r)
            .Equals(id, StringComparison.OrdinalIgnoreCase));
        if (_selectedRow == null)
        {
            ShowEmpty($"Row \"{id}\" could not be loaded.");
            return;
        }
        _fields.SelectedObject = _selectedRow;
        _empty.Visible = false;
        _fields.BringToFront();
    }

    private void ShowEmpty(string message)
    {
        _empty.Text = message;
        _empty.Visible = true;
        // The grid is also unbound so no hidden object stays editable behind the message.
        _fields.SelectedObject = null;
        _empty.BringToFront();
    }

    // ------------------------------------------------------------ edits ---

    private void NewRow()
    {
        if (_ctx == null || string.IsNullOrEmpty(_selectedType)) return;
        var type = _ctx.Content.Registry.ByName(_selectedType);
        if (type == null) return;
        var row = _ctx.NewRow(type.RowType);
        if (row == null) { _status.Text = "This type cannot be added to."; return; }
        // The filter is cleared so the new id is listed whatever the box held.
        _filter.Text = "";
        FillRows();
        // Selecting the id raises SelectedIndexChanged, which binds the new row to the grid.
        SelectId(EditorContext.RowId(row));
        _status.Text = $"Added {EditorContext.RowId(row)}. Edit it, then Save type.";
    }

    private void DuplicateRow()
    {
        if (_ctx == null || _selectedRow == null) return;
        // The filter is kept because the copy's id begins with the original's, as in "wolf_copy"
        // or "wolf_copy_2", so a filter matching the original still matches the copy.
        var copy = _ctx.Duplicate(_selectedRow);
        if (copy == null) { _status.Text = "This type cannot be duplicated."; return; }
        FillRows();
        SelectId(EditorContext.RowId(copy));
        _status.Text = $"Duplicated to {EditorContext.RowId(copy)}.";
    }

    private void DeleteRow()
    {
        if (_ctx == null || _selectedRow == null) return;
        string id = EditorContext.RowId(_selectedRow);
        // Delete drops the row from memory and, where the content has a matching removed-id set,
        // records it there; disk is untouched until a save.
        if (!_ctx.Delete(_selectedType, id)) { _status.Text = "This type cannot be deleted from."; return; }
        // The refill selects the first remaining row, if there is one.
        FillRows();
        _status.Text = $"Deleted {id}. Save type to write it out.";
    }

    private void SelectId(string id)
    {
        // With no match, the selection FillRows made stays in place.
        for (int i = 0; i < _rows.Items.Count; i++)
            if (_rows.Items[i] is string s && s.Equals(id, StringComparison.OrdinalIgnoreCase))
            { _rows.SelectedIndex = i; return; }
    }

    private void SaveType()
    {
        if (_ctx == null || string.IsNullOrEmpty(_selectedType)) return;
        try
        {
            // Re-keys the map when an edited Id no longer matches its key. On an empty or shared
            // id it restores the old map and returns the reason, and nothing is written.
            var issue = _ctx.NormalizeKeys(_selectedType);
            if (issue != null) { _status.Text = "Not saved: " + issue; return; }
            _ctx.SaveType(_selectedType);
            _status.Text = $"Saved {_selectedType}.json.";
            // Refilled because re-keying may have changed which ids are listed; the selection
            // returns to the first row.
            FillRows();
        }
        catch (Exception ex) { _status.Text = "Save failed: " + ex.Message; }
    }

    private void SaveAll()
    {
        if (_ctx == null) return;
        // Every map is re-keyed first, as SaveType does, so an empty or shared id refuses the whole save.
        foreach (var type in _ctx.Content.Registry.Types)
            if (_ctx.NormalizeKeys(type.Name) is string issue) { _status.Text = $"Not saved: {type.Label}: {issue}"; return; }
        try { _ctx.SaveAll(); _status.Text = "Saved every content type."; FillRows(); }
        catch (Exception ex) { _status.Text = "Save all failed: " + ex.Message; }
    }

    private void Revert()
    {
        if (_ctx == null) return;
        try
        {
            // Reload replaces the whole ContentDb, so the catalog is pointed at it again and
            // FillRows drops the old row object from the grid.
            _ctx.Reload();
            ReferenceCatalog.Content = _ctx.Content;
            FillRows();
            _status.Text = "Reloaded from disk.";
        }
        catch (Exception ex) { _status.Text = "Reload failed: " + ex.Message; }
    }

    // ------------------------------------------------------- editor look ---

    /// <summary>Install the look on every nested row type, so an embedded
    /// list's items pick the dropdowns up too.</summary>
    private static void InstallNested(Type rowType)
    {
        // Only one level deep: an element type's own nested lists are not walked.
        foreach (var prop in rowType.GetProperties())
        {
            var ty = prop.PropertyType;
            // An array such as LootDef[] installs LootDef.
            if (ty.IsArray)
            {
                var inner = ty.GetElementType();
                if (inner != null) Inspector.Install(inner);
                continue;
            }
            // Any single-argument generic is unwrapped, so List<LootDef> installs LootDef;
            // Install's set keeps repeats harmless.
            if (ty.IsGenericType)
            {
                var args = ty.GetGenericArguments();
                if (args != null && args.Length == 1 && args[0] != null) Inspector.Install(args[0]);
            }
        }
    }

    // ---------------------------------------------- transient view model ---

    private sealed class TypeItem
    {
        /// <summary>
        /// Only the label is read from the type, for display; Name is kept for registry lookups.
        /// </summary>
        private readonly IContentType _type;
        public TypeItem(IContentType type) { _type = type; Name = type.Name; }
        public string Name { get; }
        public override string ToString() => _type.Label;
    }
}
