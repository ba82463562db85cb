/*
 * Draws and edits the game-master map and spawn tools. Dungeon doors, a region outline being
 * drawn, and corner markers are plotted inside a square world window (minX, minZ, span). Map
 * clicks either pick a town or add corners to `_regionPoints`, which stores one polygon as flat
 * x,z pairs. The spawn tab lays out a creature editor, a drop list and spawner controls, advancing
 * a running y cursor. Edits are sent to the server as `GmRequest` packets whose `Op` names the
 * action.
 */
using System.Net.Sockets;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;
using Vec3 = System.Numerics.Vector3;
using Vec4 = System.Numerics.Vector4;

namespace Quaririx.Client;

/// <summary>Windows client shell: native window, OpenGL, retro HUD, menu, chat and login flow.</summary>
internal sealed partial class ClientApp
{
    /// <summary>
    /// Marks each dungeon entrance with a small cross and its name, skipping any whose point falls
    /// outside the square window from minX/minZ to minX+span/minZ+span.
    /// </summary>
    private void PlotDungeonDoors(Rect map, float minX, float minZ, float span)
    {
        foreach (DungeonEditDto d in _dungeons)
        {
            // Prefer the carved entrance prop so the mark sits on the gate itself.
            bool linked = d.EntranceProps > 0;
            float px = d.EntranceX, pz = d.EntranceZ;
            // The linked colour is chosen from EntranceProps alone, so a linked dungeon whose gate
            // prop is not found still draws in the linked colour, at its stored
            // EntranceX/EntranceZ.
            if (linked)
            {PropDef? gate = WorldGen.Zone.Props.FirstOrDefault(
                        p => p.Kind.Equals("dungeon_entrance", StringComparison.OrdinalIgnoreCase)
                             && p.Pieces != null
                             && p.Pieces.TryGetValue("dungeon", out string? key)
                             && key.Equals(d.Id, StringComparison.OrdinalIgnoreCase));
                if (gate != null)
                {
                    px = gate.X;
                    pz = gate.Z;
                }
            }
            if (px < minX || pz < minZ || px > minX + span || pz > minZ + span)
            {
                continue;
            }

            float x = RegionX(map, px, minX, span);
            float y = RegionY(map, pz, minZ, span);
            Vec4 col = linked ? new Vec4(1f, 0.35f, 0.3f, 1f) : new Vec4(0.6f, 0.55f, 0.5f, 1f);
            float s = 4f;
            // Two 2-pixel bars, 8 pixels long with s = 4, cross at the point to form a plus sign.
            _renderer.Fill(x - s, y, s * 2, 2, col);
            _renderer.Fill(x, y - s, 2, s * 2, col);
            string label = Fit(d.Name, 140, 1f);
            _renderer.Text(x + 6, y - 4, label, col);
        }
    }

    /// <summary>
    /// Outlines the polygon in progress from `_regionPoints`, which holds n = Count/2 corners
    /// stored as x then z. Segments join consecutive corners. A closing edge is added only once the
    /// shape is locked and has at least three corners.
    /// </summary>
    private void PlotDraft(Rect map, float minX, float minZ, float span)
    {
        int n = _regionPoints.Count / 2;
        Vec4 line = new(1f, 0.95f, 0.75f, 1f);
        for (int i = 0; i < n - 1; i++)
        {
            MapStroke(map,
                minX,
                minZ,
                span,
                _regionPoints[i * 2],
                _regionPoints[i * 2 + 1],
                _regionPoints[(i + 1) * 2],
                _regionPoints[(i + 1) * 2 + 1],
                line);
        }

        if (_regionClosed && n >= 3)
        {
            MapStroke(map,
                minX,
                minZ,
                span,
                _regionPoints[(n - 1) * 2],
                _regionPoints[(n - 1) * 2 + 1],
                _regionPoints[0],
                _regionPoints[1],
                line);
        }

        // Corner squares are drawn after the strokes so they sit on top. Markers that project
        // outside the map rect are skipped. The first corner is a larger gold square because
        // clicking it locks the shape.
        for (int i = 0; i < n; i++)
        {
            float x = RegionX(map, _regionPoints[i * 2], minX, span);
            float y = RegionY(map, _regionPoints[i * 2 + 1], minZ, span);
            if (!map.Contains(x, y))
            {
                continue;
            }
            float s = i == 0 ? 7f : 4f;
            _renderer.Fill(x - (s * 0.5f), y - (s * 0.5f), s, s, i == 0 ? Gold : line);
        }
    }

    /// <summary>
    /// Draws a dotted line in screen space. Both world endpoints are projected, and a 2×2 dot is
    /// placed on every second pixel step along the segment.
    /// </summary>
    private void MapStroke(
        Rect map,
        float minX,
        float minZ,
        float span,
        float x0,
        float z0,
        float x1,
        float z1,
        Vec4 color)
    {
        float sx = RegionX(map, x0, minX, span), sy = RegionY(map, z0, minZ, span);
        float ex = RegionX(map, x1, minX, span), ey = RegionY(map, z1, minZ, span);
        float px = ex - sx, py = ey - sy;
        float span2 = MathF.Sqrt((px * px) + (py * py));
        // Endpoints less than one pixel apart would give zero steps, so a single dot is drawn
        // instead.
        if (span2 < 1f)
        {
            _renderer.Fill(sx, sy, 2, 2, color);
            return;
        }

        int steps = Math.Max(1, (int)span2);
        // Stepping by 2 leaves gaps. For example, a length of 10.7 gives steps = 10 and dots at i
        // = 0, 2, …, 10, which is six dots ending exactly on the far corner. With an odd step
        // count, such as 9, the last dot lands at i = 8, short of the end.
        for (int i = 0; i <= steps; i += 2)
        {
            float f = (float)i / steps;
            _renderer.Fill(sx + (px * f), sy + (py * f), 2, 2, color);
        }
    }

    /// <summary>
    /// Turns a click on the region map into a world point, then either selects the smallest town
    /// containing it, adds or closes a drawn corner, or records a plain position.
    /// </summary>
    private void PickRegionAt(float mx, float my)
    {
        // A map narrower than 8 pixels is treated as not yet laid out, so the click is ignored.
        if (_regionMap.W < 8f)
        {
            return;
        }

        RegionFrame(out float minX, out float minZ, out float span);
        float size = Math.Max(1f, WorldGen.Zone.Size);
        float u = Math.Clamp((mx - _regionMap.X) / _regionMap.W, 0f, 1f);
        float v = Math.Clamp((my - _regionMap.Y) / _regionMap.H, 0f, 1f);
        // The map is flipped on both axes: u = 0 at the left edge gives minX + span, and u = 1
        // gives minX. For example, with map X = 100, W = 200 and a click at 150, u = 0.25 and
        // worldX = minX + 0.75·span. The result is clamped to the zone, whose size is at least 1.
        float worldX = Math.Clamp(minX + ((1f - u) * span), 0f, size);
        float worldZ = Math.Clamp(minZ + ((1f - v) * span), 0f, size);
        TownDef? hit = null;
        float smallest = float.MaxValue;
        foreach (TownDef t in WorldGen.Zone.Towns)
        {
            if (!t.Contains(worldX, worldZ))
            {
                continue;
            }

            // Nested towns are resolved by picking the smallest one. Shaped towns use their
            // polygon area; round towns use radius squared as their measure.
            float area = t.Shaped ? TownDef.AreaOf(t.Points) : t.Radius * t.Radius;
            if (area < smallest)
            {
                smallest = area;
                hit = t;
            }
        }

        // A town click selects that town unless a drawing is already under way with at least one
        // corner. This lets corners be placed inside existing towns.
        if (hit != null && (!_regionDraw || _regionPoints.Count <= 0))
        {
            SelectRegion(hit);
            return;
        }

        if (_regionDraw && !_regionClosed)
        {
            // Closing needs at least three corners (six floats), and the click must land within 14
            // screen pixels of the first corner.
            if (_regionPoints.Count >= 3 * 2)
            {
                float ax = RegionX(_regionMap, _regionPoints[0], minX, span);
                float ay = RegionY(_regionMap, _regionPoints[1], minZ, span);
                float ddx = mx - ax;
                float ddy = my - ay;
                if ((ddx * ddx) + (ddy * ddy) <= 14f * 14f)
                {
                    _regionClosed = true;
                    _regionDraw = false;
                    _gmStatus = "Shape locked. Name it, set weather & PvP, then click Add area.";
                    // Focus moves to field 68, the region name field that SendRegion also focuses
                    // when the name is missing.
                    _focus = 68;
                    return;
                }
            }

            // Drawing stops accepting corners at 48.
            if (_regionPoints.Count >= 48 * 2)
            {
                _gmStatus = "That shape has enough corners. Click the first corner (gold) to lock it.";
                return;
            }

            // Each new corner also becomes the recorded position, so `_regionX`/`_regionZ` track
            // the last corner placed.
            _regionPoints.Add(worldX);
            _regionPoints.Add(worldZ);
            _regionX = worldX;
            _regionZ = worldZ;
            _regionPicked = true;
            _gmStatus = (_regionPoints.Count / 2) + " corners. Click the first corner (gold) to lock the shape.";
            return;
        }

        if (hit != null)
        {
            SelectRegion(hit);
        }
        else if (_regionClosed && _regionId.Length == 0)
        {
            _gmStatus = "Shape locked. Name it and press Add area, or press Draw shape to start over.";
        }
        else
        {
            _regionX = worldX;
            _regionZ = worldZ;
            _regionPicked = true;
            _gmStatus = $"Position set ({(int)worldX}, {(int)worldZ}). Name it and click Add area, or click Draw shape.";
        }
    }

    /// <summary>
    /// An empty id tells SendRegion to create a new area rather than update one.
    /// </summary>
    private void SendNewRegion() => SendRegion("");

    /// <summary>
    /// Validates the form and sends a "region" request. A is the id (empty for new), B the name, C
    /// the radius, D the packed polygon, E the weather, F the PvP flag as "1"/"0", plus the weather
    /// schedule and the X/Z position.
    /// </summary>
    private void SendRegion(string id)
    {
        if (_regionName.Trim().Length < 2)
        {
            _gmStatus = "Type a name for the area.";
            _focus = 68;
            return;
        }

        bool shaped = _regionClosed && _regionPoints.Count >= (3 * 2);
        // A new area must have a locked shape. An existing area may be sent without one, which
        // sends an empty D.
        if (id.Length == 0 && !shaped)
        {
            _gmStatus = "Draw a shape and click the first corner to lock it.";
            return;
        }

        // An update is refused while a shape is being drawn but not yet locked.
        if (id.Length > 0 && _regionDraw && !_regionClosed)
        {
            _gmStatus = "Click the first corner to lock the shape.";
            return;
        }

        string points = shaped ? PackRegion() : "";
        // A typed duration is used only if it parses as a positive integer. Otherwise the stored
        // minute value is sent.
        int dur = int.TryParse(_regionWeatherDuration, out int m) && m > 0 ? m : _regionWeatherDurationMinutes;
        Send(PacketType.GmRequest,
            new GmRequest { Op = "region", A = id, B = _regionName, C = _regionRadius, D = points, E = _regionWeather, F = _regionPvp ? "1" : "0", WeatherMode = _regionWeatherMode, WeatherDurationMinutes = dur, WeatherDays = string.Join(";", _regionWeatherDays.Select(d => (int)d)), X = _regionX, Z = _regionZ });
    }

    /// <summary>
    /// Serialises corners as "x,z" pairs joined by ';', each with up to two decimals in invariant
    /// culture, so the decimal mark is always '.' and never clashes with the ',' separator. For
    /// example, corners (12.5, 40.333) and (7, 3) give "12.5,40.33;7,3".
    /// </summary>
    private string PackRegion()
    {
        int n = _regionPoints.Count / 2;
        string[] sections = new string[n];
        for (int i = 0; i < n; i++)
        {
            sections[i] =
                $"{_regionPoints[i * 2].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{_regionPoints[(i * 2) + 1].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}";
        }

        return string.Join(';', sections);
    }

    /// <summary>
    /// Lays out the creature, drops and spawn sections top to bottom and returns the y just below
    /// the last row. Buttons act during the same call that draws them.
    /// </summary>
    private float DrawSpawnTab(Rect panel, float y)
    {
        _renderer.Text(panel.X + 16, y, "Choose a creature, configure its drops, then edit its spawn.", Dim);
        y += 20;
        _renderer.Text(panel.X + 16, y, "CREATURE", Gold);
        _renderer.Text(panel.X + 112, y, "Search by name or ID", Dim);
        y += 18;
        Field("field:23", new Rect(panel.X + 16, y - 3, 368, 24), _spTemplate, 23, 2f);
        y += 28;
        // When the search text changes, the pick list scrolls back to the top so new matches are
        // visible.
        if (_spTemplate != _mobQuery)
        {
            _mobQuery = _spTemplate;
            _mobListScroll = 0;
        }

        List<(string Id, string Label)> entries = CreaturePicks(_spTemplate).ToList();
        y = DrawScrollPicks(new Rect(panel.X + 16, y, 368, 70), "mob", entries, id =>
        {
            _spTemplate = id;
            LoadCreature(id);
        }, ref _mobListScroll, ref _mobListRect) + 10;
        Card(panel.X + 12, y, 380, 36);
        StatCell(panel.X + 20, y, "HP%", _mobHp, 59);
        StatCell(panel.X + 112, y, "DMG%", _mobDmg, 60);
        StatCell(panel.X + 204, y, "ARM%", _mobArm, 61);
        StatCell(panel.X + 296, y, "Gear%", _mobGear, 64);
        y += 42f;
        y = Section(panel, y, "APPEARANCE", "Silhouette and height. Auto uses the creature's default.");
        Card(panel.X + 12, y, 380, 34);
        string currentArch = _mobArchetype.Length > 0 ? _mobArchetype : ResolvedArchetype(_spTemplate);
        _renderer.Text(panel.X + 20, y + 12, "Shape", Dim);
        if (Button("mob-arch", new Rect(panel.X + 68, y + 4, 124, 24), CreatureVisualMask.Label(currentArch)))
        {
            // Cycles to the next archetype, wrapping at the end. If the current value is not in
            // the list, FindIndex returns -1 and the formula gives index 0.
            int idxA = Array.FindIndex(CreatureVisualMask.Archetypes, a => a.Equals(currentArch, StringComparison.OrdinalIgnoreCase));
            _mobArchetype = CreatureVisualMask.Archetypes[(idxA + 1 + CreatureVisualMask.Archetypes.Length) % CreatureVisualMask.Archetypes.Length];
        }
        if (Button("mob-arch-auto", new Rect(panel.X + 196, y + 4, 44, 24), "Auto"))
        {
            _mobArchetype = "";
        }
        _renderer.Text(panel.X + 248, y + 12, "Ht", Dim);
        if (Button("mob-h-lt", new Rect(panel.X + 268, y + 4, 22, 24), "<"))
        {
            // Height moves in steps of 0.1 within 0.6 to 1.9. Rounding on the tenths scale keeps
            // the steps exact: 1.0 becomes round(9)/10 = 0.9.
            _mobHeight = Math.Clamp(MathF.Round((_mobHeight * 10f) - 1f) / 10f, 0.6f, 1.9f);
        }
        _renderer.Text(panel.X + 296, y + 12, _mobHeight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), Ink);
        if (Button("mob-h-gt", new Rect(panel.X + 336, y + 4, 22, 24), ">"))
        {
            _mobHeight = Math.Clamp(MathF.Round((_mobHeight * 10f) + 1f) / 10f, 0.6f, 1.9f);
        }

        y += 40f;
        y = Section(panel, y, "DROPS", "Gold range and chance, then each item rolls on its own.");
        Card(panel.X + 12, y, 380, 36);
        StatCell(panel.X + 20, y, "Lo", _mobGoldMin, 85, 64);
        StatCell(panel.X + 148, y, "Hi", _mobGoldMax, 86, 64);
        StatCell(panel.X + 276, y, "Gold%", _mobGoldChance, 87, 64);
        y += 42f;
        y = DrawDropRows(panel, y);
        _renderer.Text(panel.X + 16, y + 5, "Add item", Dim);
        Field("field:96", new Rect(panel.X + 80, y + 1, 304, 24), _dropSearch, 96, 2f);
        y += 28;
        // The item match list is shown only while the add-item field (focus 96) is active.
        // Otherwise its stored rect is cleared and a hint is shown instead.
        if (_focus == 96)
        {
            List<(string Id, string Label)> dropPicks = DropItemPicks(_dropSearch).ToList();
            y = DrawScrollPicks(new Rect(panel.X + 16, y, 368, 66), "drop", dropPicks, AddDrop, ref _dropPickScroll, ref _dropPickRect) + 6;
        }
        else
        {
            _dropPickRect = default;
            _renderer.Text(panel.X + 16, y, Fit("Type a name or ID, then click a match or press Tab.", 368), Dim);
            y += 18;
        }

        if (Button("mob-save", new Rect(panel.X + 16, y, 368, 26), "Save creature & drops"))
        {
            // D is pipe-separated: HP, DMG, ARM and Gear percentages, two empty fields, gold min,
            // gold max, gold chance, archetype (empty for Auto), and height × 100 as an integer
            // (1.3 → 130). "drops-v1" labels the drop format in E.
            Send(PacketType.GmRequest,
                new GmRequest
                {
                    Op = "mob",
                    A = _spTemplate,
                    D = $"{_mobHp}|{_mobDmg}|{_mobArm}|{_mobGear}|||"
                      + $"{_mobGoldMin}|{_mobGoldMax}|{_mobGoldChance}|{_mobArchetype}|{(int)MathF.Round(_mobHeight * 100)}",
                    E = DropsPack(),
                    F = "drops-v1"
                });
        }
        y += 34f;
        _renderer.Text(panel.X + 16, y, "SPAWN", Gold);
        _renderer.Text(panel.X + 78, y, "Yellow rings are server-only.", Dim);
        y += 20;
        _renderer.Text(panel.X + 16, y + 5, "Lv", Dim);
        Field("field:24", new Rect(panel.X + 36, y + 1, 40, 24), _spLevel, 24, 1f);
        _renderer.Text(panel.X + 84, y + 5, "Count", Dim);
        Field("field:25", new Rect(panel.X + 128, y + 1, 40, 24), _spCount, 25, 1f);
        _renderer.Text(panel.X + 176, y + 5, "Respawn", Dim);
        Field("field:26", new Rect(panel.X + 236, y + 1, 48, 24), _spRespawn, 26, 1f);
        _renderer.Text(panel.X + 292, y + 5, "Radius", Dim);
        Field("field:27", new Rect(panel.X + 344, y + 1, 40, 24), _spRadius, 27, 1f);
        y += 34f;
        _renderer.Text(panel.X + 16, y + 5, "XP", Dim);
        Field("field:88", new Rect(panel.X + 38, y + 1, 72, 24), _spXp, 88, 1f);
        _renderer.Text(panel.X + 116, y + 5, "at your level (0 = auto)", Dim);
        y += 30f;
        if (Button("map-arm", new Rect(panel.X + 16, y, 176, 26), _placeArmed && _brush == "spawn" ? "Click ground..." : "Place on click"))
        {
            ArmPlace("spawn");
        }

        if (Button("map-feet", new Rect(panel.X + 200, y, 172, 26), "Place at feet"))
        {
            // Places a spawner at the player's own position (`_x`, `_z`) rather than at a map
            // click.
            Send(PacketType.GmRequest, new GmRequest { Op = "place", A = _spTemplate, B = SpawnPack(), X = _x, Z = _z });
        }

        y += 30f;
        // The button shows the armed prompt only when removal is armed and map tab 0 is current.
        if (Button("map-rm", new Rect(panel.X + 16, y, 176, 26), _removeArmed && _mapTab == 0 ? "Click a ring..." : "Remove on click"))
        {
            ArmRemove();
        }

        if (Button("map-del", new Rect(panel.X + 200, y, 172, 26), "Remove selected"))
        {
            Send(PacketType.GmRequest, new GmRequest { Op = "delete", A = _selectedSpawn });
        }

        y += 32f;
        _renderer.Text(panel.X + 16, y, "NEARBY SPAWN POINTS", Gold);
        y += 18;
        // Ranks all spawners by flat x/z distance from the player and keeps the two closest.
        List<(SpawnerDto s, float d)> nearby = _spawners
            .Select(s => (s, dist: MathF.Sqrt(((s.X - _x) * (s.X - _x)) + ((s.Z - _z) * (s.Z - _z)))))
            .OrderBy(s => s.dist).Take(2).ToList();
        if (nearby.Count == 0)
        {
            _renderer.Text(panel.X + 16, y, "No spawners placed.", Dim);
        }

        foreach ((SpawnerDto s, float d) in nearby)
        {
            string marker = $"{(s.Enabled ? "on " : "off ")}{s.Name} x{s.Count}  {d:0}m";
            // Choosing a spawner copies its settings into the edit fields. Respawn is truncated to
            // an integer and radius is shown with no decimals. The creature's stats are then
            // reloaded for it.
            if (Button("map-sel:" + s.Id, new Rect(panel.X + 16, y, 360, 22), s.Id == _selectedSpawn ? "> " + marker : marker))
            {
                _selectedSpawn = s.Id;
                _spTemplate = s.Template;
                _spLevel = s.Level.ToString();
                _spCount = s.Count.ToString();
                _spRespawn = ((int)s.Respawn).ToString();
                _spRadius = s.Radius.ToString("0");
                _spXp = s.Xp.ToString();
                LoadCreature(s.Template);
            }

            y += 24;
        }

        y += 6;
        // Apply, On and Off all act on `_selectedSpawn`, the spawner last chosen from the nearby
        // list.
        if (Button("map-save", new Rect(panel.X + 16, y, 112, 26), "Apply"))
        {
            Send(PacketType.GmRequest, new GmRequest { Op = "update", A = _selectedSpawn, B = SpawnPack(), C = _spTemplate });
        }

        if (Button("map-on", new Rect(panel.X + 136, y, 112, 26), "On"))
        {
            Send(PacketType.GmRequest, new GmRequest { Op = "enable", A = _selectedSpawn, N = 1 });
        }

        if (Button("map-off", new Rect(panel.X + 256, y, 112, 26), "Off"))
        {
            Send(PacketType.GmRequest, new GmRequest { Op = "enable", A = _selectedSpawn, N = 0 });
        }

        y += 28f;
        return y;
    }

    /// <summary>
    /// Draws a gold heading followed by a dim hint, fitted to whatever remains of the 368-pixel row
    /// after the title and a 10-pixel gap. Returns y advanced by 17.
    /// </summary>
    private float Section(Rect panel, float y, string title, string hint)
    {
        _renderer.Text(panel.X + 16, y, title, Gold);
        float w = _renderer.TextWidth(title);
        _renderer.Text(panel.X + 16 + w + 10, y, Fit(hint, 368 - w - 10), Dim);
        return y + 17;
    }

    private void Card(float x, float y, float w, float h)
    {
        _renderer.Fill(x, y, w, h, new Vec4(0.12f, 0.09f, 0.06f, 0.8f));
        Frame(new Rect(x, y, w, h), new Vec4(0.4f, 0.34f, 0.2f, 0.75f), 1f);
    }

    /// <summary>
    /// The focus number serves both as the field's key suffix and as its focus index, so each call
    /// needs a distinct number.
    /// </summary>
    private void StatCell(float x, float y, string label, string value, int focus, float fieldWidth = 50f)
    {
        _renderer.Text(x, y + 5, label, Dim);
        Field("field:" + focus, new Rect(x + 40, y + 3, fieldWidth, 24), value, focus, 1f);
    }

    /// <summary>
    /// Draws one card per drop row, with a name tinted by item colour, the item id, −/+ nudges, an
    /// editable chance and a delete button. Returns y below the list.
    /// </summary>
    private float DrawDropRows(Rect panel, float y)
    {
        if (_mobDropRows.Count == 0)
        {
            Card(panel.X + 12, y, 380, 26);
            _renderer.Text(panel.X + 20, y + 9, "No drops yet. Add an item below.", Dim);
            return y + 32f;
        }

        // Iterates over a copy because the delete button removes rows from `_mobDropRows` during
        // the loop.
        foreach (DropRow row in _mobDropRows.ToList())
        {
            Card(panel.X + 12, y, 380, 26);
            (float ir, float ig, float ib) = ItemRgb(row.ItemId);
            _renderer.Text(panel.X + 20, y + 9, Fit(ItemName(row.ItemId), 150), new Vec4(ir, ig, ib, 1f));
            _renderer.Text(panel.X + 176, y + 9, Fit(row.ItemId, 88), Dim);
            if (Button("drop-less:" + row.Key, new Rect(panel.X + 268, y + 3, 20, 20), "-"))
            {
                NudgeDrop(row, -5);
            }

            // Each row gets its own focus index, offset from DropFieldBase by the row key.
            Field("field:" + (DropFieldBase + row.Key), new Rect(panel.X + 290, y + 3, 40, 20), row.Chance, DropFieldBase + row.Key, 1f);
            if (Button("drop-more:" + row.Key, new Rect(panel.X + 332, y + 3, 20, 20), "+"))
            {
                NudgeDrop(row, 5);
            }

            if (Button("drop-del:" + row.Key, new Rect(panel.X + 356, y + 3, 20, 20), "x"))
            {
                _mobDropRows.Remove(row);
            }

            y += 30;
        }

        return y + 2;
    }

    /// <summary>
    /// Text that is not a number counts as 0, and the result stays within 0 to 100. For example,
    /// "98" + 5 gives "100", and "abc" − 5 gives "0".
    /// </summary>
    private void NudgeDrop(DropRow row, int delta)
    {
        int current = int.TryParse(row.Chance, out int v) ? v : 0;
        row.Chance = Math.Clamp(current + delta, 0, 100).ToString();
    }

    /// <summary>
    /// Lazily lists items ordered by id, skipping items already in the drop list. A non-empty query
    /// keeps only items whose id or name contains it, ignoring case; an empty query lists every
    /// remaining item.
    /// </summary>
    private IEnumerable<(string Id, string Label)> DropItemPicks(string typed)
    {
        string q = typed.Trim();
        foreach (ItemDef item in _content!.Items.Values.OrderBy(i => i.Id))
        {
            if (_mobDropRows.Any(row => row.ItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (q.Length > 0
                && !item.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !item.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return (item.Id, Fit($"{item.Name}  {item.Id}", 340));
        }
    }
}
