/*
 * Draws the build panel of the client's immediate-mode UI and holds the tool helpers it calls.
 * DrawCatalog lays out controls from top to bottom with a running y cursor. The order is selection
 * tools, editors for the selected prop, portal, dungeon door, light, sign or water, then a
 * category rail beside a filtered, scrolled piece list, then the shape, strength or opacity, prop
 * scale and brush size rows, and finally a hint line. Presses change shared editor fields such as
 * _brush, _paintKind, _selKind and the selection pose. Edits that must reach the server go out
 * through SendXform or GmCommand packets. ChooseTool and PickTerrain rewrite the brush state that
 * the panel and the placement helpers YawNow and SnapPlace read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Category name that means no filter: the rail shows the total entry count for it, and the
    /// tool list then keeps every entry and tags each row with its category.
    /// </summary>
    private const string NoCatalogCategory = "All";

    private void DrawCatalog()
    {
        // The panel is at most 520 wide and at least 280 tall; with UiHeight 600 it is 432 tall,
        // and with UiHeight 400 the 280 floor wins even if it runs past the screen.
        var r = new Rect(12, 64, MathF.Min(520, UiWidth - 24), MathF.Max(280, UiHeight - 168)); _catalog = r;
        Panel(r, "Build");
        var fy = r.Y + 36;
        // The placeholder shows only while the query is empty and field 39 lacks focus, so a
        // focused empty field shows an empty string to type into.
        Field("field:39", new Rect(r.X + 8, fy, r.W - 16, 24), _buildQuery.Length == 0 && _focus != 39 ? "Search pieces" : _buildQuery, 39, 2f);
        fy += 30;
        if (Button("sort-name", new Rect(r.X + 8, fy, 100, 22), _nameSort ? "A-Z" : "Grouped"))
            _nameSort = !_nameSort;
        if (Button("snap", new Rect(r.X + 114, fy, 90, 22), _snap ? "Snap on" : "Snap"))
            _snap = !_snap;
        if (Button("move-npc", new Rect(r.X + 210, fy, 126, 22), _moveNpc ? "> Move NPC" : "Move NPC"))
            _moveNpc = _selectedNpc.Length > 0 && !_moveNpc;
        fy += 26;
        if (Button("build-select", new Rect(r.X + 8, fy, 78, 22), _selectMode ? "> Select" : "Select"))
        {
            // Toggling select mode drops any move or drag in progress, and leaving select mode
            // also clears the selection kind.
            _selectMode = !_selectMode; _selMove = false; _wallDrag = false; _shapeDrag = false;
            if (!_selectMode) _selKind = "";
        }
        if (Button("build-move", new Rect(r.X + 90, fy, 62, 22), _selMove ? "> Move" : "Move"))
            _selMove = _selKind.Length > 0 && !_selMove;
        // Button is evaluated before the selection check, so Dup and Del are still drawn with
        // nothing selected; they just send nothing.
        if (Button("build-dup", new Rect(r.X + 156, fy, 52, 22), "Dup") && _selKind.Length > 0) SendXform(1);
        if (Button("build-del", new Rect(r.X + 212, fy, 52, 22), "Del") && _selKind.Length > 0) SendXform(2);
        if (Button("build-smaller", new Rect(r.X + 268, fy, 28, 22), "-"))
            NudgeSelected(-SizeNudge());
        if (Button("build-bigger", new Rect(r.X + 300, fy, 28, 22), "+"))
            NudgeSelected(SizeNudge());
        fy += 26;
        // Raise and Lower take coarse 0.5 steps, while Up and Down below take fine 0.04 steps.
        if (Button("build-raise", new Rect(r.X + 8, fy, 64, 22), "Raise")) NudgeHeight(0.5f);
        if (Button("build-lower", new Rect(r.X + 76, fy, 64, 22), "Lower")) NudgeHeight(-0.5f);
        if (Button("build-up", new Rect(r.X + 144, fy, 40, 22), "Up")) NudgeHeight(0.04f);
        if (Button("build-down", new Rect(r.X + 188, fy, 52, 22), "Down")) NudgeHeight(-0.04f);
        if (Button("build-ang-l", new Rect(r.X + 244, fy, 58, 22), "Ang-")) NudgeAngle(-5f);
        if (Button("build-ang-r", new Rect(r.X + 306, fy, 58, 22), "Ang+")) NudgeAngle(5f);
        fy += 26;
        if (Button("build-left", new Rect(r.X + 8, fy, 70, 22), "Left")) NudgeSlide(-0.04f, 0);
        if (Button("build-right", new Rect(r.X + 82, fy, 70, 22), "Right")) NudgeSlide(0.04f, 0);
        if (Button("build-forward", new Rect(r.X + 156, fy, 84, 22), "Forward")) NudgeSlide(0, 0.04f);
        if (Button("build-back", new Rect(r.X + 244, fy, 70, 22), "Back")) NudgeSlide(0, -0.04f);
        fy += 26;
        if (_selKind is "prop" or "build")
        {
            var sel = SelectedProp();
            // Reads as "null, or not a sign": signs get no stretch row, but a null result (a
            // selection SelectedProp does not return) still does.
            if (sel is not (not null and { Kind: "sign" or "sign_post_2" or "sign_post_3" }))
            {
                var bd = SizeNudge();
                if (Button("wide-m", new Rect(r.X + 8, fy, 58, 22), "Wide-")) NudgeStretch(0, -bd);
                if (Button("wide-p", new Rect(r.X + 70, fy, 58, 22), "Wide+")) NudgeStretch(0, bd);
                if (Button("tall-m", new Rect(r.X + 136, fy, 58, 22), "Tall-")) NudgeStretch(1, -bd);
                if (Button("tall-p", new Rect(r.X + 198, fy, 58, 22), "Tall+")) NudgeStretch(1, bd);
                if (Button("deep-m", new Rect(r.X + 264, fy, 62, 22), "Deep-")) NudgeStretch(2, -bd);
                if (Button("deep-p", new Rect(r.X + 330, fy, 62, 22), "Deep+")) NudgeStretch(2, bd);
                fy += 26;
            }
        }
        if (_selKind is "prop" or "build")
        {
            // Props and buildings keep separate model path fields, so the label, field id and text
            // all follow _selKind.
            var modelPath = _selKind == "prop" ? _propModelPath : _buildModelPath;
            _renderer.Text(r.X + 8, fy + 4, "Model", Dim);
            var modelField = _selKind == "prop" ? PropModelField : BuildModelField;
            Field("field:" + modelField, new Rect(r.X + 54, fy, r.W - 136, 24), modelPath, modelField);
            if (Button("sel-model-save", new Rect(r.X + r.W - 74, fy, 66, 24), "Apply"))
                SendXform(0);
            fy += 28;
        }
        fy += 2;
        {
            var portalProp = SelectedProp();
            if (portalProp is not null && portalProp.Kind == "portal")
            {
                Field("field:49", new Rect(r.X + 8, fy, r.W - 120, 24), _portalName, 49);
                if (Button("portal-rename", new Rect(r.X + r.W - 104, fy, 96, 24), "Save name"))
                    SendXform(0);
                fy += 28;
            }
        }
        {
            var dp = SelectedProp();
            if (dp is not null && dp.Kind is "dungeon_entrance" or "dungeon_return")
            {
                _renderer.Text(r.X + 8, fy + 4, "Dungeon", Dim);
                // An empty pick means "Nearest door"; otherwise the dungeon's name is found by
                // case-insensitive id, and an id with no match is shown raw.
                var pickName = _dungeonPick.Length == 0 ? "Nearest door" :
                    _dungeons.FirstOrDefault(d => d.Id.Equals(_dungeonPick, StringComparison.OrdinalIgnoreCase))?.Name ?? _dungeonPick;
                if (Button("dungeon-pick", new Rect(r.X + 64, fy, r.W - 172, 24), Fit(pickName, r.W - 176)))
                {
                    // The leading empty id puts "Nearest door" into the choices Next cycles
                    // through, and the new pick is sent at once.
                    string[] ids = ["", .. _dungeons.Select(d => d.Id)];
                    _dungeonPick = Next(_dungeonPick, ids);
                    SendXform(0);
                }
                if (Button("dungeon-link", new Rect(r.X + r.W - 104, fy, 96, 24), "Link"))
                    SendXform(0);
                fy += 28;
                _renderer.Text(r.X + 8, fy, Fit("Doors link by id; several dungeons can share a map.", r.W - 16), Dim);
                fy += 18;
            }
        }
        {
            var lit = SelectedProp();
            if (lit is not null && Lights.Known(lit.Kind))
            {
                _renderer.Text(r.X + 8, fy + 4, "Range", Dim);
                Field("field:80", new Rect(r.X + 58, fy, 64, 24), _lightRange, 80, 2f);
                _renderer.Text(r.X + 132, fy + 4, "Bright", Dim);
                Field("field:81", new Rect(r.X + 186, fy, 64, 24), _lightBright, 81, 2f);
                if (Button("light-apply", new Rect(r.X + 258, fy, 72, 24), "Apply"))
                    SendXform(0);
                fy += 28;
            }
        }
        {
            var sp = SelectedProp();
            // The reverse of the stretch-row test: only a non-null prop of a sign kind gets the
            // text editor button.
            if (sp is (not null and { Kind: "sign" or "sign_post_2" or "sign_post_3" }))
            {
                if (Button("sign-edit", new Rect(r.X + 8, fy, 150, 24), "Edit sign text"))
                    OpenSignEditor();
                fy += 28;
            }
        }
        if (_selKind == "water")
        {
            _renderer.Text(r.X + 8, fy + 4, "Kind:", Dim);
            if (Button("wkind-lake", new Rect(r.X + 50, fy, 52, 22), _selWaterKind == "lake" ? "> Lake" : "Lake"))
            { _selWaterKind = "lake"; ApplyLocalPose(); SendXform(0); }
            if (Button("wkind-river", new Rect(r.X + 106, fy, 54, 22), _selWaterKind == "river" ? "> River" : "River"))
            { _selWaterKind = "river"; ApplyLocalPose(); SendXform(0); }
            if (Button("wkind-ocean", new Rect(r.X + 164, fy, 56, 22), _selWaterKind == "ocean" ? "> Ocean" : "Ocean"))
            { _selWaterKind = "ocean"; ApplyLocalPose(); SendXform(0); }
            if (Button("wkind-swamp", new Rect(r.X + 224, fy, 58, 22), _selWaterKind == "swamp" ? "> Swamp" : "Swamp"))
            { _selWaterKind = "swamp"; ApplyLocalPose(); SendXform(0); }
            fy += 26;
            var wStep = WaterSpanStep();
            // Spans stay within 2 to 2048: with _selW 3 and a step of 4, Wide- clamps to 2 rather
            // than -1.
            if (Button("wwide-m", new Rect(r.X + 8, fy, 58, 22), "Wide-")) { _selW = Math.Clamp(_selW - wStep, 2f, 2048f); ApplyLocalPose(); SendXform(0); }
            if (Button("wwide-p", new Rect(r.X + 70, fy, 58, 22), "Wide+")) { _selW = Math.Clamp(_selW + wStep, 2f, 2048f); ApplyLocalPose(); SendXform(0); }
            if (Button("wdeep-m", new Rect(r.X + 136, fy, 58, 22), "Deep-")) { _selD = Math.Clamp(_selD - wStep, 2f, 2048f); ApplyLocalPose(); SendXform(0); }
            if (Button("wdeep-p", new Rect(r.X + 198, fy, 58, 22), "Deep+")) { _selD = Math.Clamp(_selD + wStep, 2f, 2048f); ApplyLocalPose(); SendXform(0); }
            // Depth moves in whole units within 1 to 30.
            if (Button("wy-m", new Rect(r.X + 264, fy, 58, 22), "Depth-")) { _selDepth = Math.Clamp(_selDepth - 1, 1f, 30f); ApplyLocalPose(); SendXform(0); }
            if (Button("wy-p", new Rect(r.X + 326, fy, 58, 22), "Depth+")) { _selDepth = Math.Clamp(_selDepth + 1, 1f, 30f); ApplyLocalPose(); SendXform(0); }
            fy += 26;
            // Surface shifts both ends by 0.25 and keeps their gap, while Slope moves only _selY2
            // by 0.5 and so tilts the water.
            if (Button("wsurf-m", new Rect(r.X + 8, fy, 68, 22), "Surface-")) { _selY -= 0.25f; _selY2 -= 0.25f; ApplyLocalPose(); SendXform(0); }
            if (Button("wsurf-p", new Rect(r.X + 80, fy, 68, 22), "Surface+")) { _selY += 0.25f; _selY2 += 0.25f; ApplyLocalPose(); SendXform(0); }
            if (Button("wslope-m", new Rect(r.X + 152, fy, 64, 22), "Slope-")) { _selY2 -= 0.5f; ApplyLocalPose(); SendXform(0); }
            if (Button("wslope-p", new Rect(r.X + 220, fy, 64, 22), "Slope+")) { _selY2 += 0.5f; ApplyLocalPose(); SendXform(0); }
            if (Button("wflat-g", new Rect(r.X + 288, fy, 100, 22), "Flatten ground"))
            {
                // Flatten puts both ends on the terrain height at the water's centre, removing any
                // slope.
                var ground = WorldGen.Height(_selX, _selZ);
                _selY = ground; _selY2 = ground;
                ApplyLocalPose(); SendXform(0);
            }
            fy += 28;
        }
        // The lists get at least 80 px below the editors even when that passes the panel's bottom
        // controls. With r.Y 64 and r.H 432, a cursor at 300 ends lists at 394, and one at 350
        // ends them at 430.
        var contentEnd = MathF.Max(fy + 80f, r.Y + r.H - 102f);
        const float CatW = 132;
        var catRail = new Rect(r.X + 8, fy, CatW, MathF.Max(40, contentEnd - fy));
        _catalogCats = catRail;
        _renderer.Fill(catRail.X, catRail.Y, catRail.W, catRail.H, new Vector4(0.08f, 0.07f, 0.06f, 1));
        var catVisible = Math.Max(24, (int)catRail.H);
        // Scroll is clamped to content minus visible height: 20 categories at 24 px is 480, so a
        // 300 px rail scrolls at most 180, and a shorter list cannot scroll.
        _catScroll = Math.Clamp(_catScroll, 0, Math.Max(0, BuildCatalog.Categories.Length * 24 - catVisible));
        var catY = catRail.Y - _catScroll;
        foreach (var cat in BuildCatalog.Categories)
        {
            // Only rows that fit wholly inside the rail are drawn, but catY advances for every
            // category so positions stay stable.
            if (catY + 22 >= catRail.Y && catY <= catRail.Y + catRail.H - 22)
            {
                // The "All" row counts every entry; other rows count their own entries.
                var cn = cat == NoCatalogCategory ? BuildCatalog.Entries.Length
                    : BuildCatalog.Entries.Count(q => q.Category == cat);
                var name = (_buildCategory == cat ? "> " : "") + cat;
                if (Button("cat:" + cat, new Rect(catRail.X + 2, catY, catRail.W - 34, 22), Fit(name, catRail.W - 40)))
                {
                    // A new category resets the tool list to its top, since the old offset belongs
                    // to a different list.
                    _buildCategory = cat; _buildScroll = 0;
                }
                _renderer.Text(catRail.X + catRail.W - 28, catY + 4, $"{cn}", Dim);
            }
            catY += 24;
        }
        var toolX = catRail.X + catRail.W + 8;
        var toolW = r.X + r.W - 8 - toolX;
        // Filters stack: the category (skipped for "All"), then a case-insensitive search in
        // label, id or category, then an optional A-Z sort by label with category as tie-break;
        // without it, catalog order is kept.
        IEnumerable<CatalogEntry> pool = BuildCatalog.Entries;
        if (_buildCategory != NoCatalogCategory)
            pool = pool.Where(q => q.Category == _buildCategory);
        if (_buildQuery.Length > 0)
            pool = pool.Where(q => q.Label.Contains(_buildQuery, StringComparison.OrdinalIgnoreCase)
                || q.Id.Contains(_buildQuery, StringComparison.OrdinalIgnoreCase)
                || q.Category.Contains(_buildQuery, StringComparison.OrdinalIgnoreCase));
        if (_nameSort)
            pool = pool.OrderBy(q => q.Label, StringComparer.OrdinalIgnoreCase)
                .ThenBy(q => q.Category, StringComparer.OrdinalIgnoreCase);
        // Materialised once so the count and the row loop use the same results.
        var filtered = pool.ToList();
        // Wording follows the count: "1 match", "3 matches", or "1 piece", "12 pieces" when no
        // query is set.
        var countTxt = _buildQuery.Length > 0 ? $"{filtered.Count} match{(filtered.Count == 1 ? "" : "es")}" : $"{filtered.Count} piece{(filtered.Count == 1 ? "" : "s")}";
        _renderer.Text(toolX, fy, countTxt, Dim);
        var toolTop = fy + 16f;
        const float ToolRow = 26;
        var toolVisible = Math.Max((int)ToolRow, (int)(contentEnd - toolTop));
        // Same clamp as the rail with 26 px rows, and at least one row counts as visible.
        _buildScroll = Math.Clamp(_buildScroll, 0, Math.Max(0, filtered.Count * (int)ToolRow - toolVisible));
        var ry = toolTop - _buildScroll;
        if (filtered.Count == 0)
            _renderer.Text(toolX, toolTop + 8, "Nothing matches.", Dim);
        foreach (var entry in filtered)
        {
            if (ry + ToolRow - 2 >= toolTop && ry <= contentEnd - 22)
            {
                var toolName = (_brush == entry.Id ? "> " : "") + entry.Label;
                // The category is appended only when rows can come from several categories, which
                // happens under "All" or during a search.
                if (_buildCategory == NoCatalogCategory || _buildQuery.Length > 0)
                    toolName += "   " + entry.Category;
                if (Button("tool:" + entry.Id, new Rect(toolX, ry, toolW, 22), Fit(toolName, toolW - 12)))
                    ChooseTool(entry.Id);
            }
            ry += ToolRow;
        }
        // Ground shape, and the amount a Raise or Lower stroke should carry.
        fy = r.Y + r.H - 96;
        _renderer.Text(r.X + 8, fy, "Shape", Dim);
        if (Button("shape-disc", new Rect(r.X + 52, fy - 2, 52, 20), _groundShape == "disc" ? "> Disc" : "Disc")) _groundShape = "disc";
        if (Button("shape-box", new Rect(r.X + 108, fy - 2, 52, 20), _groundShape == "box" ? "> Box" : "Box")) _groundShape = "box";
        if (Button("shape-line", new Rect(r.X + 164, fy - 2, 52, 20), _groundShape == "line" ? "> Line" : "Line")) _groundShape = "line";
        // Raise and Lower show a strength slider and clear the opacity rect; solid paint or fill
        // show opacity; every other tool clears the opacity rect.
        if (_brush is "raise" or "lower")
        {
            _renderer.Text(r.X + 224, fy, "Amount", Dim);
            _groundStrengthSlider = new Rect(r.X + 270, fy - 2, 144, 20);
            DrawSlider("ground-strength", _groundStrengthSlider, GroundStrengthSliderT());
            _renderer.Text(r.X + 422, fy, _groundLift.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "m", Gold);
            _opacitySlider = default;
        }
        else if (TerrainKinds.IsSolid(PaintKind()) || IsFillBrush())
        {
            _renderer.Text(r.X + 224, fy, "Opacity", Dim);
            _opacitySlider = new Rect(r.X + 286, fy - 2, 118, 20);
            DrawSlider("paint-opacity", _opacitySlider, _paintOpacity);
            // Opacity shows as a rounded percent: 0.456 reads 46%.
            _renderer.Text(r.X + 410, fy, MathF.Round(_paintOpacity * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%", Gold);
        }
        else
            _opacitySlider = default;
        // Prop scale: S / M / L / XL preset buttons all in one place.  Size slider: the stroke radius.
        fy = r.Y + r.H - 70;
        _renderer.Text(r.X + 8, fy, "Prop", Dim);
        // Each preset's value lies inside its own highlight range, and in-between scales light the
        // nearest band: 1.0 lights M.
        if (Button("prop-s", new Rect(r.X + 48, fy - 2, 32, 20), _propScale < 0.9f ? ">S" : "S")) _propScale = 0.65f;
        if (Button("prop-m", new Rect(r.X + 84, fy - 2, 32, 20), _propScale is >= 0.9f and < 1.4f ? ">M" : "M")) _propScale = 1.15f;
        if (Button("prop-l", new Rect(r.X + 120, fy - 2, 32, 20), _propScale is >= 1.4f and < 2.0f ? ">L" : "L")) _propScale = 1.7f;
        if (Button("prop-x", new Rect(r.X + 156, fy - 2, 36, 20), _propScale >= 2.0f ? ">XL" : "XL")) _propScale = 2.35f;
        fy += 24;
        _renderer.Text(r.X + 8, fy, "Size", Dim);
        const float AuthorBtn = 148;
        var brushX = r.X + 48f;
        // The slider takes what the label, radius text and author button leave, at least 72: a 520
        // wide panel gives 520 - 270 = 250.
        var brushW = Math.Max(72f, r.W - 48f - 58f - AuthorBtn - 16f);
        _brushSlider = new Rect(brushX, fy - 2, brushW, 20);
        DrawSlider("brush-size", _brushSlider, BrushSliderT());
        _renderer.Text(brushX + brushW + 6, fy, _brushRadius.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "m", Dim);
        if (Button("build-author", new Rect(r.X + r.W - 8 - AuthorBtn, fy - 2, AuthorBtn, 20), _mapOpen ? "Hide spawns" : "Spawns and quests"))
        {
            // Focus is dropped with the toggle, and opening also asks the server for a sync.
            _mapOpen = !_mapOpen; _focus = -1;
            if (_mapOpen) Send(PacketType.GmCommand, new GmRequest { Op = "sync" });
        }
        if (Button("build-tex", new Rect(r.X + r.W - 168, r.Y + r.H - 24, 80, 20), _texOpen ? "Close tex" : "Textures"))
        {
            _texOpen = !_texOpen;
            // A palette that is all zeros is seeded with one default value on opening; closing
            // clears the list rect and its scroll.
            if (_texOpen && _texPaint.All(p => p == 0))
                Array.Fill(_texPaint, 0xc4a574);
            if (!_texOpen) { _texList = default; _texScroll = 0; }
        }
        if (Button("build-undo", new Rect(r.X + r.W - 80, r.Y + r.H - 24, 72, 20), "Undo"))
            Send(PacketType.GmCommand, new GmRequest { Op = "undo" });
        // The first matching condition wins, so order matters: a pending move beats everything,
        // and select mode with a selection beats select mode without one.
        var textureHint =
            _selMove ? "Click the ground to move the selection." :
            SelectedProp() is { Kind: "sign" or "sign_post_2" or "sign_post_3" } ? "Edit sign text changes the hover description for each arrow." :
            _selectMode && _selKind.Length > 0 ? "Wide, Tall, and Deep nudge one side. Shift is a slightly larger step." :
            _selectMode ? "Click a prop, building, collectible, node, or station." :
            GatherKinds.Is(_brush) ? "Places a collectible. Decorative until a Collect quest needs it." :
            Workstations.IsKind(_brush) ? "Places a workstation. Crafting requires standing within its radius." :
            ProfessionNodes.Find(_brush) is not null ? "Places a profession gathering node." :
            _moveNpc ? "Click a destination to move the selected NPC." :
            _selectedNpc.Length > 0 ? "Drag the NPC to a new spot, or use Move NPC." :
            IsPickBrush() ? "Click any ground to copy it into the brush, including the base ground where nothing is painted." :
            IsFillBrush() ? "Click a painted section to repaint the whole connected patch with the active ground." :
            IsShopSign() ? "Click a shop wall. Scroll raises or lowers it." :
            _brush == "wall" ? "Drag a wall. Click the top of a wall to stack another above it." :
            _brush == "smooth" ? "Drag over a ledge to round it into a walkable slope. A wider brush is gentler." :
            IsPaintBrush() && _groundShape == "line" ? "Drag a strip. Q and E turn a box a little. Shift turns it further." :
            IsPaintBrush() && _brush is "raise" or "lower" ? "Disc, box, or line. Q and E turn a little. Shift turns further." :
            IsPaintBrush() ? "Disc, box, or line. Q and E turn a little. Shift turns further." :
            PropKinds.All.Contains(_brush) ? "Click a table or a wall top to stack. A wall piece sticks to the wall you click." :
            "Q/E rotate. Drag water or flatten.";
        // Width r.W - 180 ends the hint 4 px left of the Textures button, which shares this bottom
        // band.
        _renderer.Text(r.X + 8, r.Y + r.H - 18, Fit(textureHint, r.W - 180), Dim);
    }

    /// <summary>Selects a tool, and points whatever it places along the direction you are looking.</summary>
    private void ChooseTool(string id)
    {
        // Picking any tool ends NPC moves, select mode and selection moves, so only one placement
        // action is live.
        _brush = id;
        _moveNpc = false;
        _selectMode = false;
        _selMove = false;
        // Solid terrain kinds also become the paint kind, which FillTerrain and the opacity row
        // require.
        if (TerrainKinds.IsSolid(id))
            _paintKind = id;
        if (id is "water" or "flat")
            _placeYaw = 0;
        else if (id is not ("erase" or "pave" or "pick" or "fill") && !TerrainKinds.IsTerrainKind(id))
            // Whatever this is gets set at this angle, so aim it the way you are facing and move on.
            _placeYaw = _face + MathF.PI;
    }
    /// <summary>
    /// Pick copies ground into the brush via PickTerrain; fill repaints a patch via FillTerrain.
    /// </summary>
    private bool IsPickBrush() => _brush == "pick";
    private bool IsFillBrush() => _brush == "fill";

    /// <summary>Copies the topmost paint under a spot back into the brush: the kind, the size, the shape, and how strong it lays.</summary>
    private void PickTerrain(float x, float z)
    {
        // Painted ground copies everything: the radius is clamped to 0.4..BrushMax, any shape but
        // box or line becomes disc, and opacity is clamped to 0..1.
        if (WorldGen.TopPaintAt(x, z, out var edit))
        {
            _brush = edit.Kind;
            _paintKind = edit.Kind;
            _brushRadius = Math.Clamp(edit.Radius, 0.4f, BrushMax);
            _groundShape = edit.Shape is "box" or "line" ? edit.Shape : "disc";
            _paintOpacity = Math.Clamp(edit.Opacity, 0f, 1f);
            _gmStatus = $"Picked {TerrainKinds.Label(edit.Kind)}.";
            return;
        }
        // Unpainted ground falls back to the kind matching the biome colour, then to the biome's
        // ground kind. This path sets full opacity but keeps the current radius and shape.
        var kind = TerrainKinds.KindForColor(WorldGen.BiomeColor(x, z));
        if (kind.Length == 0) kind = WorldGen.BiomeGroundKind(x, z);
        // With no kind found, only the status changes and the brush is left as it was.
        if (kind.Length == 0) { _gmStatus = "No paint here."; return; }
        _brush = kind;
        _paintKind = kind;
        _paintOpacity = 1f;
        var biome = WorldGen.BiomeAt(x, z)?.Name ?? "";
        _gmStatus = $"Picked {TerrainKinds.Label(kind)}{(biome.Length > 0 ? $" ({biome})" : "")}.";
    }
    private void FillTerrain(float x, float z)
    {
        // Fill needs a solid paint kind, which ChooseTool or PickTerrain set.
        if (!TerrainKinds.IsSolid(_paintKind))
        { _gmStatus = "Pick a solid ground paint first."; return; }
        _gmStatus = "Filling ground...";
        // Opacity is sent as two-decimal invariant text, so 0.5 becomes "0.50" with a dot in any
        // locale.
        Send(PacketType.GmCommand, new GmRequest
        {
            Op = "terrainfill", A = _paintKind,
            B = _paintOpacity.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            X = x, Z = z,
        });
    }

    /// <summary>A new piece's turn, snapped to the nearest 45 degrees when snapping is on.</summary>
    private float YawNow()
    {
        if (!_snap) return _placeYaw;
        const float quarter = MathF.PI / 4f;
        // Rounds to the nearest multiple of PI/4: 0.9 rad / 0.785 ≈ 1.15, which rounds to 1 and
        // gives 0.785.
        return MathF.Round(_placeYaw / quarter) * quarter;
    }

    /// <summary>Snaps a new piece's ground point to whole metres when snapping is on.</summary>
    private void SnapPlace(ref float x, ref float z)
    {
        if (!_snap) return;
        // MathF.Round rounds halves to even, so 3.6 gives 4 but 2.5 gives 2 and 3.5 gives 4.
        x = MathF.Round(x);
        z = MathF.Round(z);
    }

    /// <summary>True when the current tool is a kit piece that is oriented onto a wall.</summary>
    private bool MountsOnWall()
        => KitLibrary.TryGet(_brush, out var kit) && kit.Oriented;

    /// <summary>Whether the current tool places something that can be stacked.</summary>
    private bool CanStackBrush()
        => _brush == "wall" || _brush == "building" || BuildingStyle.TryGet(_brush, out _) || PropKinds.All.Contains(_brush);
}
