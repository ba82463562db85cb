/*
 * Draws and drives a GM item designer: a form of item properties on the left, a pixel paint canvas
 * on the right, and a delete confirmation and report dialog. Form values live as strings in the
 * _forge* fields. PopulateForgeFields fills them from an existing ItemDef and ResetForge restores
 * defaults. SaveForgedItem parses them back, writes the item into the local content table,
 * rebuilds item models and sends a GmRequest. The canvas is a 64-column grid of packed 0xRRGGBB
 * ints in _paint, where 0 is an empty cell; each cell is registered as a "pix:" hot region, and
 * StampPaint applies the current tool to a cell index with writes clipped to an atlas patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // GM tool: author new loot from the client. Every field is laid out here
    // even when a given slot does not use it.
    private void DrawForge()
    {
        // The panel is at most 980 pixels wide and sits 12 pixels from the right edge; the form
        // column is 400 wide, and each row moves y down by a fixed step.
        float fw = Math.Min(980f, UiWidth - 24f);
        float fh = UiHeight - 24f;
        var r = new Rect(UiWidth - fw - 12f, 12f, fw, fh);
        Panel(r, "Item designer");
        float x = r.X + 16f;
        float y = r.Y + 44f;
        float w = 400f;

        _renderer.Text(x, y, "Name", Dim); y += 16f;
        Field("field:40", new Rect(x, y, w, 28f), _forgeName, 40); y += 36f;

        _renderer.Text(x, y, "Slot", Dim); y += 16f;
        // An empty slot is labelled "goods" but stays empty, and ShapesFor("") then returns no
        // shapes.
        if (Button("forge-slot", new Rect(x, y, w, 28f),
                _forgeSlot.Length == 0 ? "goods" : _forgeSlot))
        {
            _forgeSlot = Next(_forgeSlot, ForgeSlots);
            // The catalog differs per slot, so keeping a shape the new slot
            // lacks would strand the designer on something it cannot draw.
            string[] shapes = ShapesFor(_forgeSlot);
            if (shapes.Length > 0 && Array.IndexOf(shapes, _forgeMesh) < 0) _forgeMesh = shapes[0];
        }
        y += 36f;

        _renderer.Text(x, y, "Shape", Dim); y += 16f;
        string[] choices = ShapesFor(_forgeSlot);
        // The choices check keeps Next from taking a modulus by zero when the slot has no catalog,
        // so a click on an empty catalog does nothing.
        if (Button("forge-mesh", new Rect(x, y, w - 36f, 28f), _forgeMesh.Length == 0 ? "none" : _forgeMesh) && choices.Length > 0)
            _forgeMesh = Next(_forgeMesh, choices);
        // The preview is drawn only when the renderer has an icon named after the current shape.
        if (_renderer.HasIcon(_forgeMesh))
            _renderer.BlitIcon(_forgeMesh, x + w - 28f, y, 28f, 28f);
        y += 36f;

        _renderer.Text(x, y, "Quality", Dim); y += 16f;
        // The quality button is tinted with the rarity's own RGB, and each click steps to the next
        // entry of Rarities.Order, wrapping at the end.
        var (qr, qg, qb) = Rarities.Rgb(_forgeRarity);
        if (Button("forge-rare", new Rect(x, y, w, 28f), "Quality: " + _forgeRarity,
            new System.Numerics.Vector4(qr, qg, qb, 1f)))
            _forgeRarity = Next(_forgeRarity, Rarities.Order);
        y += 34f;
        _renderer.Text(x, y, "Quality colors the name.", Dim); y += 16f;
        _renderer.Text(x, y, "Each patch is one side.", Dim); y += 24f;

        // The stats come first, then the economy, the bonuses and the flags.
        // STR appears twice because it is both the requirement to wear the
        // item and a bonus on it.
        y = ForgeNumber(x, y, "Damage", "field:41", _forgeDamage, 41);
        y = ForgeNumber(x, y, "Armor", "field:42", _forgeArmor, 42);
        y = ForgeNumber(x, y, "Magic armor", "field:51", _forgeMagic, 51);
        y = ForgeNumber(x, y, "Min level", "field:55", _forgeLevel, 55);
        y = ForgeNumber(x, y, "Min stat", "field:43", _forgeStr, 43);
        // ForgeNumber has already moved y down by 32, so y - 28 puts this label beside the
        // previous row's field, just past its 72-pixel box.
        _renderer.Text(x + 196f, y - 28f, "STR", Dim);

        // Cost and sell price get 128-pixel fields; the other numbers use the 72-pixel default.
        y = ForgeNumber(x, y, "Cost", "field:56", _forgeCost, 56, 128f);
        y = ForgeNumber(x, y, "Sell price", "field:57", _forgeSell, 57, 128f);

        y += 6f;
        _renderer.Text(x, y, "Bonuses", Gold); y += 20f;
        y = ForgePair(x, y, "STR", "field:54", _forgeStrBonus, 54, "DEX", "field:44", _forgeDex, 44);
        y = ForgePair(x, y, "AGI", "field:45", _forgeAgi, 45, "VIT", "field:46", _forgeVit, 46);
        y = ForgePair(x, y, "INT", "field:47", _forgeInt, 47, "WIS", "field:48", _forgeWis, 48);
        y = ForgePair(x, y, "Crit", "field:52", _forgeCrit, 52, "Haste", "field:53", _forgeHaste, 53);

        if (Button("forge-loot", new Rect(x, y, 400f, 26f),
            _forgeLootEnabled ? "Loot from enemies: yes" : "Loot from enemies: no"))
            _forgeLootEnabled = !_forgeLootEnabled;
        _renderer.Text(x + 4f, y + 30f, "Off: only drops when a creature's Drops list names it.", Dim);
        y += 52f;

        if (Button("forge-offhand", new Rect(x, y, 196f, 26f),
            _forgeOffhandWeapon ? "Offhand weapon: yes" : "Offhand weapon: no"))
            _forgeOffhandWeapon = !_forgeOffhandWeapon;
        if (Button("forge-bop", new Rect(x + 204f, y, 196f, 26f),
            _forgeBindOnPickup ? "Bind on pickup: yes" : "Bind on pickup: no"))
            _forgeBindOnPickup = !_forgeBindOnPickup;
        _renderer.Text(x + 4f, y + 30f, "Offhand: dual wielders may wear it either hand. Pickup: soulbinds when obtained.", Dim);
        y += 52f;

        // These buttons are pinned 36 pixels above the panel bottom, however far the form rows
        // reached.
        float bottom = r.Y + r.H - 36f;
        if (Button("forge-new", new Rect(x, bottom, 88f, 28f), "New")) ResetForge();
        // A non-empty _forgeEditId means an existing item is open, so saving sends an edit rather
        // than a create.
        string save = _forgeEditId.Length > 0 ? "Save changes" : "Create and give";
        if (Button("forge-save", new Rect(x + 96f, bottom, 200f, 28f), save)) SaveForgedItem();

        // The canvas takes what remains on the right.
        float cx = x + w + 28f;
        // The canvas width is whatever remains to the right of the form, less a 16-pixel margin.
        float cw = r.X + r.W - 16f - cx;
        float cy = r.Y + 44f;
        var slotPatch = PaintAtlas.For(_forgeSlot, _forgeMesh);
        // Rows are banded: every distinct patch row gets a label above it, so
        // the canvas has to leave room for those labels as well as its 48 rows.
        int[] bands = slotPatch.Select(p => p.Y).Distinct().OrderBy(v => v).ToArray();
        const int BandLabel = 12;
        // Budget for the palette under it: the swatch rows at 8 per row plus
        // the tool rows, the brush-size row and the hint.
        const int PaletteCols = 8;
        int paletteRows = (PaintPalette.Length + PaletteCols - 1) / PaletteCols;
        // 164 covers the tool rows, brush-size row and hint below the swatches, plus 26 per swatch
        // row and 8 spacing. Example: 20 colors give 3 rows, so 164 + 78 + 8 = 250.
        float paletteBlock = 164f + (paletteRows * 26f) + 8f;
        // The cell size is the largest that fits 64 columns across and 48 rows plus band labels
        // down, clamped to 3..8 pixels. Example: cw 400 gives 6.25 across; if 240 pixels remain
        // vertically, that gives 5 down, so cells are 5.
        float cell = Math.Clamp(MathF.Min(cw / 64f, (r.Y + r.H - cy - paletteBlock - bands.Length * BandLabel) / 48f), 3f, 8f);
        float py = cy;
        // Running row offset: each band draws its label first, so its cells sit
        // BandLabel pixels lower than their own coordinates imply. The same
        // offset has to reach the hit test, or clicks land a band early.
        foreach (PaintPatch patch in slotPatch)
        {
            // Example: patches at Y 0, 16 and 32 give bands [0, 16, 32], so a patch at Y 16 is
            // band 1 and is pushed down 12 pixels.
            int band = Array.IndexOf(bands, patch.Y);
            int rowOffset = band * BandLabel;
            float bx = cx + patch.X * cell;
            float by = py + rowOffset + patch.Y * cell;
            _renderer.Text(bx, by - 11f, patch.Name, Dim);
            for (int py0 = 0; py0 < patch.H; py0++)
                for (int ax = 0; ax < patch.W; ax++)
                {
                    int ox = patch.X + ax, oy = patch.Y + py0;
                    // The index is row-major over 64 columns, the same index that the hot region
                    // id carries and StampPaint receives.
                    int index = oy * 64 + ox;
                    int color = _paint[index];
                    // Empty cells get a dark backing; the rest unpack the red, green and blue
                    // bytes from the packed int.
                    Vector4 fill = color == 0 ? new Vector4(0.12f, 0.11f, 0.1f, 1f)
                        : new Vector4(((color >> 16) & 0xFF) / 255f, ((color >> 8) & 0xFF) / 255f, (color & 0xFF) / 255f, 1f);
                    // One pixel is taken off each cell to leave a grid gap, but a cell never gets
                    // smaller than 1 pixel.
                    var pr = new Rect(bx + ax * cell, by + py0 * cell, Math.Max(1f, cell - 1f), Math.Max(1f, cell - 1f));
                    Hot("pix:" + index, pr);
                    _renderer.Fill(pr.X, pr.Y, pr.W, pr.H, fill);
                }
        }
        // Moves below the canvas: past all band labels, 48 rows of cells and 8 pixels of spacing.
        py += bands.Length * BandLabel + 48f * cell + 8f;

        const int Cols = 8;
        for (int i = 0; i < PaintPalette.Length; i++)
        {
            int c = PaintPalette[i];
            var sr = new Rect(cx + (i % Cols) * 28, py + (i / Cols) * 26, 24f, 24f);
            if (Button("swatch:" + i, sr, ""))
            {
                _paintColor = c;
                // Choosing a swatch while erasing or picking switches back to the brush, and the
                // gold frame marks the color only while the brush is active.
                if (_paintTool is "erase" or "pick") _paintTool = "brush";
            }
            _renderer.Fill(sr.X + 2, sr.Y + 2, 20f, 20f, new Vector4(((c >> 16) & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, (c & 0xFF) / 255f, 1f));
            if (_paintColor == c && _paintTool == "brush") Frame(sr, Gold, 2f);
        }
        // Ceiling division gives the number of swatch rows; for example, 17 colors make 3 rows of
        // 26 pixels.
        py += ((PaintPalette.Length + Cols - 1) / Cols) * 26f + 6f;
        if (Button("tool-brush", new Rect(cx, py, 84f, 26f), _paintTool == "brush" ? "> Brush" : "Brush")) _paintTool = "brush";
        if (Button("tool-erase", new Rect(cx + 90f, py, 84f, 26f), _paintTool == "erase" ? "> Erase" : "Erase")) _paintTool = "erase";
        if (Button("tool-fill", new Rect(cx + 180f, py, 72f, 26f), _paintTool == "fill" ? "> Fill" : "Fill")) _paintTool = "fill";
        if (Button("tool-pick", new Rect(cx + 258f, py, 72f, 26f), _paintTool == "pick" ? "> Pick" : "Pick")) _paintTool = "pick";

        py += 32f;
        if (Button("tool-line", new Rect(cx, py, 74f, 26f), _paintTool == "line" ? "> Line" : "Line")) _paintTool = "line";
        if (Button("tool-box", new Rect(cx + 78f, py, 74f, 26f), _paintTool == "box" ? "> Box" : "Box")) _paintTool = "box";
        if (Button("tool-oval", new Rect(cx + 156f, py, 74f, 26f), _paintTool == "oval" ? "> Oval" : "Oval")) _paintTool = "oval";
        if (Button("tool-dither", new Rect(cx + 234f, py, 74f, 26f), _paintTool == "dither" ? "> Dither" : "Dither")) _paintTool = "dither";
        if (Button("tool-shade", new Rect(cx + 312f, py, 74f, 26f), _paintTool == "shade" ? "> Shade" : "Shade")) _paintTool = "shade";
        if (Button("tool-grad", new Rect(cx + 390f, py, 74f, 26f), _paintTool == "grad" ? "> Grad" : "Grad")) _paintTool = "grad";

        py += 28f;
        _renderer.Text(cx, py, "Shift fills Box and Oval. Shift lightens Shade and Grad.", Dim);
        py += 18f;
        // Any size below 1 also highlights button 1, and any size above 5 highlights button 5, so
        // an unexpected value still shows a selection.
        if (Button("brush-1", new Rect(cx, py, 44f, 26f), _paintSize <= 1 ? "> 1" : "1")) _paintSize = 1;
        if (Button("brush-3", new Rect(cx + 50f, py, 44f, 26f), _paintSize == 3 ? "> 3" : "3")) _paintSize = 3;
        if (Button("brush-5", new Rect(cx + 100f, py, 44f, 26f), _paintSize >= 5 ? "> 5" : "5")) _paintSize = 5;
        if (Button("paint-clear", new Rect(cx + 156f, py, 80f, 26f), "Clear"))
        {
            // Clearing also drops the legacy art and marks the grid dirty, so the next save sends
            // the blank canvas.
            Array.Clear(_paint);
            _paintDirty = true;
            _legacyPaint = null;
        }

        // Copy and Paste move a whole patch's colors.
        py += 32f;
        if (Button("tool-copy", new Rect(cx, py, 84f, 26f), _paintTool == "copy" ? "> Copy" : "Copy")) _paintTool = "copy";
        if (Button("tool-paste", new Rect(cx + 90f, py, 84f, 26f), _paintTool == "paste" ? "> Paste" : "Paste")) _paintTool = "paste";
        if (Button("forge-delete", new Rect(cx + 180f, py, 84f, 26f), "Delete"))
        {
            // With no item open there is nothing to delete, so a report explains why; this return
            // only skips the confirmation setup.
            if (_forgeEditId.Length == 0)
            {
                _deleteReport = "Nothing to delete\nOpen an item from the browser first.";
                return;
            }

            // Raises the dialog drawn by DrawForgeDeleteConfirm and resets _focus, as ResetForge
            // and LoadForgeItem also do.
            _confirmDeleteItem = true;
            _deleteReport = "";
            _focus = -1;
        }
    }

    private void DrawForgeDeleteConfirm()
    {
        // Draws two modal layers: the yes/no confirmation while _confirmDeleteItem is set, then a
        // report box whenever _deleteReport has text.
        if (_confirmDeleteItem)
        {
            _renderer.Fill(0f, 0f, UiWidth, UiHeight, new Vector4(0f, 0f, 0f, 0.5f));
            // The full-screen hot region is registered before the dialog's own buttons and covers
            // everything behind the dialog.
            Hot("forge-delete-block", new Rect(0f, 0f, UiWidth, UiHeight));
            var r = new Rect(UiWidth * 0.5f - 280f, UiHeight * 0.5f - 100f, 560f, 200f);
            Panel(r, "Delete Item");
            _renderer.Text(r.X + 24f, r.Y + 56f,
                Fit($"Are you sure you want to delete {_forgeName.Trim()}?", r.W - 48f), Ink);
            _renderer.Text(r.X + 24f, r.Y + 78f,
                "This cannot be undone.", new Vector4(0.9f, 0.6f, 0.4f, 1f));
            float bx = r.X + (r.W - 340f) * 0.5f;
            if (Button("forge-delete-yes", new Rect(bx, r.Y + 134f, 160f, 34f), "Yes"))
            {
                _confirmDeleteItem = false;
                // Confirming only sends the request, and the item stays in the local table here;
                // the id is kept in _deletePendingId.
                _deletePendingId = _forgeEditId;
                Send(PacketType.GmRequest, new GmRequest { Op = "delitem", A = _forgeEditId });
            }
            if (Button("forge-delete-no", new Rect(bx + 180f, r.Y + 134f, 160f, 34f), "No"))
            {
                _confirmDeleteItem = false;
            }
        }

        if (_deleteReport.Length == 0) return;

        string[] lines = _deleteReport.Split('\n');
        // Counts how many 16-pixel text lines fit. Example: UiHeight 720 gives min(560, 560) - 108
        // = 452, and 452 / 16 truncates to 28 lines; the result is never below 1.
        int visible = Math.Max(1, (int)((Math.Min(UiHeight - 160f, 560f) - 108f) / 16f));
        // When there are too many lines, the last visible one becomes a summary: 40 lines with 28
        // visible show 27 of them plus "...and 13 more".
        string[] shown = lines.Length <= visible
            ? lines
            : lines.Take(visible - 1).Append($"...and {lines.Length - (visible - 1)} more").ToArray();
        // The height fits the shown lines, with a 190-pixel minimum; the box is vertically
        // centered but never starts above y 12.
        float height = Math.Max(190f, 108f + shown.Length * 16f);

        _renderer.Fill(0f, 0f, UiWidth, UiHeight, new Vector4(0f, 0f, 0f, 0.5f));
        Hot("forge-report-block", new Rect(0f, 0f, UiWidth, UiHeight));
        var rr = new Rect(UiWidth * 0.5f - 320f, Math.Max(12f, UiHeight * 0.5f - height * 0.5f), 640f, height);
        // The title comes from an ordinal prefix check on the report, and the first line is drawn
        // in gold as its heading.
        Panel(rr, _deleteReport.StartsWith("Cannot delete item", StringComparison.Ordinal) ? "Cannot delete item" : "Delete Item");
        float y = rr.Y + 56f;
        for (int i = 0; i < shown.Length; i++)
        {
            Vector4 color = i == 0 ? Gold : Ink;
            _renderer.Text(rr.X + 24f, y, Fit(shown[i], rr.W - 48f), color);
            y += 16f;
        }

        if (Button("forge-report-close", new Rect(rr.X + (rr.W - 160f) * 0.5f, rr.Y + rr.H - 44f, 160f, 30f), "Close"))
            _deleteReport = "";
    }

    private void ResetForge()
    {
        // Defaults for a new item: a gray mainhand sword with zero stats, lootable, neither
        // offhand nor bind on pickup, with an empty canvas and no legacy art.
        _forgeEditId = "";
        _forgeName = ""; _forgeSlot = "mainhand"; _forgeMesh = "sword"; _forgeRarity = "gray";
        _forgeDamage = "0"; _forgeArmor = "0"; _forgeStr = "0";
        _forgeStrBonus = "0"; _forgeDex = "0"; _forgeAgi = "0"; _forgeVit = "0";
        _forgeInt = "0"; _forgeWis = "0"; _forgeMagic = "0"; _forgeCrit = "0"; _forgeHaste = "0";
        _forgeLevel = "0"; _forgeCost = "0"; _forgeSell = "0"; _forgeLootEnabled = true; _forgeOffhandWeapon = false; _forgeBindOnPickup = false;
        _forgeModelPath = "";
        Array.Clear(_paint);
        _legacyPaint = null;
        _paintDirty = false;
        _paintTool = "brush";
        _focus = -1;
    }

    // Returns the next row y, so the column can keep its place without knowing
    // how tall a row is.
    private float ForgeNumber(float x, float y, string label, string id, string value, int focus, float fieldWidth = 72f)
    {
        _renderer.Text(x, y, label, Dim);
        // The field sits 112 pixels right of the label and 4 pixels higher, so both share one row.
        Field(id, new Rect(x + 112f, y - 4f, fieldWidth, 26f), value, focus, 2);
        return y + 32f;
    }

    private float ForgePair(float x, float y, string aLabel, string aId, string aValue, int aFocus,
        string bLabel, string bId, string bValue, int bFocus)
    {
        _renderer.Text(x, y, aLabel, Dim);
        // Each row holds two label-and-field pairs, with labels at x and x + 200 and each field 56
        // pixels after its label.
        Field(aId, new Rect(x + 56f, y - 4f, 72f, 26f), aValue, aFocus, 2);
        _renderer.Text(x + 200f, y, bLabel, Dim);
        Field(bId, new Rect(x + 256f, y - 4f, 72f, 26f), bValue, bFocus, 2);
        return y + 32f;
    }

    private void PopulateForgeFields(ItemDef item)
    {
        // Numbers are written with the invariant culture, as the text SaveForgedItem later parses
        // back.
        _forgeEditId = item.Id;
        _forgeName = item.Name;
        _forgeSlot = item.Slot;
        // An item with no icon falls back to sword, and the check below then forces a shape from
        // its slot's catalog.
        _forgeMesh = item.Icon.Length > 0 ? item.Icon : "sword";
        // The catalog differs by slot, so a shape carried over from another slot
        // would not be drawable and would strand the designer on a missing model.
        string[] shapes = ShapesFor(_forgeSlot);
        if (shapes.Length > 0 && Array.IndexOf(shapes, _forgeMesh) < 0) _forgeMesh = shapes[0];
        _forgeRarity = item.Rarity;
        _forgeDamage = item.WeaponDamage.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeArmor = item.Armor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeStr = item.StrReq.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeLevel = item.LevelReq.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeCost = item.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeSell = item.SellValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeStrBonus = item.Stats.Str.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeDex = item.Stats.Dex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeAgi = item.Stats.Agi.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeVit = item.Stats.Vit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeInt = item.Stats.Int.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeWis = item.Stats.Wis.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeMagic = item.MagicArmor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeCrit = item.Crit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeHaste = item.Haste.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _forgeLootEnabled = item.LootEnabled;
        _forgeOffhandWeapon = item.OffhandWeapon;
        _forgeBindOnPickup = item.BindOnPickup;
        _forgeModelPath = item.ModelPath ?? "";
        // Clear first, so strokes of a previously opened item do not carry
        // into one that has no art of its own.
        Array.Clear(_paint);
        _paintDirty = false;
        // A 1024-entry grid saved before the atlas existed. It is kept beside
        // the array rather than folded into it, so an edit that never touches
        // the paint still saves byte-for-byte what it was given.
        _legacyPaint = item.Paint.Length == 1024 ? item.Paint.ToArray() : null;
        if (item.Paint.Length == 3072) Array.Copy(item.Paint, _paint, _paint.Length);
    }

    private void LoadForgeItem(string id)
    {
        // An unknown id is ignored and leaves the designer as it was.
        if (!_content.Items.TryGetValue(id, out ItemDef? item)) return;
        PopulateForgeFields(item);
        _paintTool = "brush";
        // Opening the designer closes the GM panel.
        _forgeOpen = true;
        _gmOpen = false;
        _focus = -1;
    }

    private void StampPaint(int index)
    {
        // An out-of-range index, or a cell outside every patch of the current mesh, is ignored
        // before any tool runs.
        if (index < 0 || index >= _paint.Length) return;
        // A cell with no patch is outside the mesh; painting it would silently
        // decorate geometry that is not there.
        if (!PaintAtlas.TryHit(_forgeSlot, _forgeMesh, index, out PaintPatch touched)) return;

        // Picking a colored cell takes its color and returns to the brush; picking an empty cell
        // switches to the eraser and keeps the current color.
        if (_paintTool == "pick")
        {
            if (_paint[index] != 0) _paintColor = _paint[index];
            _paintTool = _paint[index] == 0 ? "erase" : "brush";
            return;
        }

        // Copying only fills the clipboard; the paint itself is left untouched.
        if (_paintTool == "copy")
        {
            // Copy takes the whole patch under the cursor, wherever the click lands inside it, and
            // stores it row-major in _paintCopy.
            _paintCopyW = touched.W;
            _paintCopyH = touched.H;
            _paintCopy = new int[touched.W * touched.H];
            for (int py = 0; py < touched.H; py++)
                for (int px = 0; px < touched.W; px++)
                    _paintCopy[py * touched.W + px] = _paint[(touched.Y + py) * 64 + touched.X + px];
            return;
        }

        if (_paintTool == "paste" && _paintCopy is not null)
        {
            // Paste aligns the clipboard's top-left corner with the patch's and clips to the
            // smaller width and height. Example: an 8 by 10 copy into a 6 by 12 patch writes 6 by
            // 10 cells.
            int pasteW = Math.Min(touched.W, _paintCopyW);
            int pasteH = Math.Min(touched.H, _paintCopyH);
            for (int py = 0; py < pasteH; py++)
                for (int px = 0; px < pasteW; px++)
                    _paint[(touched.Y + py) * 64 + touched.X + px] = _paintCopy[py * _paintCopyW + px];
            _paintDirty = true;
            _legacyPaint = null;
            return;
        }

        if (_paintTool == "fill")
        {
            FillPaint(index, touched);
            return;
        }

        int color = _paintTool == "erase" ? 0 : _paintColor;
        // Brush size maps to a square radius: 5 gives 2 (a 5 by 5 square), 3 gives 1 (3 by 3), and
        // anything smaller gives 0 (one cell).
        int radius = _paintSize >= 5 ? 2 : _paintSize >= 3 ? 1 : 0;
        int x0 = index % 64, y0 = index / 64;
        if (IsStroke(_paintTool))
        {
            // The first cell of a stroke snapshots the whole grid and becomes the anchor. Each
            // later call restores that snapshot and redraws from the anchor to the current cell,
            // so the shape follows the cursor instead of piling up; this method never resets the
            // anchor or snapshot.
            if (_paintAnchor < 0 || _paintSnap is null)
            {
                _paintSnap = _paint.ToArray();
                _paintAnchor = index;
            }
            // Stroke drawing is clipped to the anchor's patch, not to the patch under the cursor.
            if (!PaintAtlas.TryHit(_forgeSlot, _forgeMesh, _paintAnchor, out PaintPatch anchor)) return;
            Array.Copy(_paintSnap, _paint, _paint.Length);
            DrawStroke(_paint, 64, 48,
                _paintAnchor % 64, _paintAnchor / 64, x0, y0,
                _paintTool, _paintTool == "grad" ? _paintColor : color, radius, Shift(), anchor.Contains);
            _paintDirty = true;
            _legacyPaint = null;
            return;
        }

        // The noisy and toned tools read the source pixel beneath every cell
        // they write, so they cannot share the uniform square stamp below.
        if (_paintTool is "dither" or "shade")
        {
            PaintSpecial(_paint, 64, 48, x0, y0, radius,
                _paintTool, _paintColor, Shift(), touched.Contains);
            _paintDirty = true;
            _legacyPaint = null;
            return;
        }

        // Brush and erase stamp a square around the cell and skip cells outside the touched patch,
        // so a stamp near an edge never spills into a neighbouring patch.
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                int tx = x0 + dx, ty = y0 + dy;
                if (!touched.Contains(tx, ty)) continue;
                _paint[ty * 64 + tx] = color;
                _paintDirty = true;
            }
    }

    // Flood fill across one contiguous region of a patch, starting at the
    // clicked cell.
    private void FillPaint(int index, PaintPatch patch)
    {
        int target = _paintTool == "erase" ? 0 : _paintColor;
        int source = _paint[index];
        // Filling with the color a region already has would change nothing, so the fill returns
        // without marking the paint dirty.
        if (source == target) return;

        // Despite its name this is a stack, so cells are visited depth first. Only the four edge
        // neighbours are pushed, so regions connect through edges and never through corners.
        var queue = new Stack<(int X, int Y)>();
        int ox = index % 64, oy = index / 64;
        queue.Push((ox, oy));
        // A visited mask keeps each cell of the patch from being taken twice.
        var seen = new bool[patch.W * patch.H];
        while (queue.Count > 0)
        {
            var (x, y) = queue.Pop();
            // Neighbours outside the patch are dropped here, which also keeps x and y valid for
            // both the local and the grid index.
            if (!patch.Contains(x, y)) continue;
            // Example: a patch at X 10, Y 4, width 8 maps cell (12, 5) to local index 1 * 8 + 2 =
            // 10.
            int localIndex = (y - patch.Y) * patch.W + (x - patch.X);
            if (seen[localIndex]) continue;
            seen[localIndex] = true;
            int paintIndex = y * 64 + x;
            if (_paint[paintIndex] != source) continue;
            _paint[paintIndex] = target;
            queue.Push((x + 1, y));
            queue.Push((x - 1, y));
            queue.Push((x, y + 1));
            queue.Push((x, y - 1));
        }
        _paintDirty = true;
        _legacyPaint = null;
    }

    private void SaveForgedItem()
    {
        // A trimmed name shorter than 2 characters aborts the save without any message.
        if (_forgeName.Trim().Length < 2)
        {
            return;
        }
        // A field that fails to parse leaves its out value at 0, so text that is not a number
        // saves as zero.
        _ = int.TryParse(_forgeDamage, out int damage);
        _ = int.TryParse(_forgeArmor, out int armor);
        _ = int.TryParse(_forgeStr, out int str);
        _ = int.TryParse(_forgeStrBonus, out int strBonus);
        _ = int.TryParse(_forgeDex, out int dex);
        _ = int.TryParse(_forgeAgi, out int agi);
        _ = int.TryParse(_forgeVit, out int vit);
        _ = int.TryParse(_forgeInt, out int intStat);
        _ = int.TryParse(_forgeWis, out int wis);
        _ = int.TryParse(_forgeMagic, out int magic);
        _ = int.TryParse(_forgeCrit, out int crit);
        _ = int.TryParse(_forgeHaste, out int haste);
        _ = int.TryParse(_forgeLevel, out int level);
        _ = int.TryParse(_forgeCost, out int cost);
        _ = int.TryParse(_forgeSell, out int sell);
        // Editing keeps the same id rather than appending another copy, and only
        // a brand-new item claims a suffixed id.
        bool editing = _forgeEditId.Length > 0;
        // A new id is "custom_" plus the name's lowercase letters and digits; for example, "Iron
        // Sword!" gives "custom_ironsword".
        string id = editing ? _forgeEditId : "custom_" + new string(_forgeName.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // A length under 8 means nothing survived after the 7-character prefix, so a name like
        // "!!" gets "custom_item".
        if (!editing && id.Length < 8) id = "custom_item";
        if (!editing)
        {
            string baseId = id;
            int n = 2;
            while (_content.Items.ContainsKey(id)) id = baseId + n++;
        }
        // An edited legacy item whose paint is untouched sends its original 1024 entries; any
        // paint change, or an item without legacy art, sends a copy of the canvas.
        var paintArray = editing && !_paintDirty && _legacyPaint is not null ? _legacyPaint : _paint.ToArray();
        // A 3072-entry grid that PaintAtlas.HasInk reports as blank is sent as an empty paint.
        if (paintArray.Length == 3072 && !PaintAtlas.HasInk(paintArray))
            paintArray = [];
        var paint = new System.Text.StringBuilder(paintArray.Length * 6);
        // Each cell becomes six uppercase hex digits, so a full grid takes 3072 * 6 = 18432
        // characters.
        foreach (int c in paintArray) paint.Append(c.ToString("X6", System.Globalization.CultureInfo.InvariantCulture));
        // Everything but the name, id and paint rides in a fixed-order string,
        // so the two sides cannot disagree about the layout.
        string bits = $"{_forgeSlot}|{_forgeMesh}|{damage}|{armor}|{str}|{_forgeRarity}|{strBonus}|{dex}|{agi}|{vit}|{intStat}|{wis}|{magic}|{crit}|{haste}|{level}|{sell}|{cost}|{(_forgeLootEnabled ? "1" : "0")}|{(_forgeOffhandWeapon ? "1" : "0")}|{(_forgeBindOnPickup ? "1" : "0")}|{_forgeModelPath.Trim()}";
        // Fields the designer has no control over are preserved from the edited
        // item rather than reset, so editing a weapon does not strip the rest.
        var existing = _content.Items.TryGetValue(id, out ItemDef? current) ? current : new ItemDef();
        _content.Items[id] = new ItemDef
        {
            Id = id, Name = _forgeName.Trim(), Slot = _forgeSlot, Rarity = _forgeRarity,
            Color = existing.Color is { Length: >= 3 } ? existing.Color : [0.45f, 0.42f, 0.38f],
            Icon = _forgeMesh,
            Paint = paintArray,
            TwoHand = existing.TwoHand,
            WeaponDamage = _forgeSlot == "mainhand" ? damage : 0,
            WeaponSpeed = existing.WeaponSpeed > 0f ? existing.WeaponSpeed : 2.2f,
            Accuracy = existing.Accuracy, Penetration = existing.Penetration,
            Armor = _forgeSlot == "mainhand" ? 0 : armor, MagicArmor = magic, StrReq = str,
            Weight = existing.Weight > 0f ? existing.Weight : 2f,
            Stackable = existing.Stackable, MaxStack = existing.MaxStack > 0 ? existing.MaxStack : 1,
            QuestItem = existing.QuestItem, ItemLevel = existing.ItemLevel > 0 ? existing.ItemLevel : 1,
            LevelReq = level,
            Stats = new StatBlock { Str = strBonus, Dex = dex, Agi = agi, Vit = vit, Int = intStat, Wis = wis },
            Crit = crit, Haste = haste,
            Cost = cost, SellValue = sell, Sellable = true,
            // Independent of Sellable: off means the item only drops where a
            // creature's Drops list names it.
            LootEnabled = _forgeLootEnabled,
            OffhandWeapon = _forgeOffhandWeapon,
            BindOnPickup = _forgeBindOnPickup,
            ModelPath = _forgeModelPath.Trim(),
            HandEdited = true,
        };
        // The local table is updated and the models rebuilt before the request is sent.
        RebuildItemModels();
        Send(PacketType.GmRequest, new GmRequest
        {
            Op = editing ? "edititem" : "mkitem",
            A = _forgeName.Trim(), B = bits, C = id,
            // The paint travels as hex so the request stays ASCII-safe.
            D = paint.ToString()
        });
    }

    /// <summary>
    /// Lists the shape catalog for each slot. An empty slot has none, and any slot not listed,
    /// mainhand included, gets the weapon shapes.
    /// </summary>
    private static string[] ShapesFor(string slot) => slot switch
    {
        "offhand" => ["shield", "buckler", "heater", "book", "tome", "orb", "totem", "effigy", "sword", "axe", "mace", "dagger"],
        "helmet" => ["helm", "hood", "circlet", "cap"],
        "chest" => ["plate", "robe", "leather", "shirt"],
        "legs" => ["legs", "clothlegs", "leatherlegs"],
        "boots" => ["boots", "sabatons"],
        "necklace" => ["neck"],
        "ring" => ["ring"],
        "" => [],
        _ => ["sword", "axe", "mace", "bow", "staff", "wand"]
    };

    // The most common non-empty paint color of a design; empty markers are
    // ignored, and a blank design falls back to a neutral metal.
    private static float[] DominantColor(int[] paint)
    {
        // Counts each nonzero color and tracks the leader as it goes; because the comparison is
        // strict, a tie goes to the color that reached that count first. Example: [A, B, B, A]
        // ends with B, which reached 2 first.
        var counts = new Dictionary<int, int>();
        int best = 0, bestCount = 0;
        foreach (int c in paint)
        {
            if (c == 0) continue;
            int total = counts.TryGetValue(c, out int n) ? n + 1 : 1;
            counts[c] = total;
            if (total <= bestCount) continue;
            bestCount = total;
            best = c;
        }
        // A paint with no colored cells returns the neutral fallback.
        if (bestCount == 0) return [0.62f, 0.58f, 0.5f];
        return [((best >> 16) & 0xFF) / 255f, ((best >> 8) & 0xFF) / 255f, (best & 0xFF) / 255f];
    }

    private static string Next(string current, string[] options)
    {
        // The match ignores case; a value not in the list gives -1, so the result is the first
        // option. Example: index 2 of 3 wraps to (2 + 1 + 3) % 3 = 0.
        int index = Array.FindIndex(options, o => o.Equals(current, StringComparison.OrdinalIgnoreCase));
        return options[(index + 1 + options.Length) % options.Length];
    }

    // The first corner is snapped before the drag starts.
    private void BeginWall(float x, float z)
    {
        // The point is snapped through ref parameters before it is stored, so _shapeX and _shapeZ
        // hold the snapped corner.
        SnapPlace(ref x, ref z);
        _wallDrag = true;
        _shapeX = x;
        _shapeZ = z;
    }
}
