/*
 * Draws two views of the world map, the editor's area tab and the player's world map window. Both
 * views draw the same cached terrain image and convert world points to screen points through
 * RegionX and RegionY. Each view keeps its own centre and zoom. On each draw the code first works
 * out the visible square of world from the zoom and centre, then draws the image cropped to that
 * square, then plots markers over it. In the area tab, the buttons and fields edit the _region*
 * values, which Add, Update and Remove send as GM commands.
 */
using System;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // The whole map is drawn as one picture, rebuilt only when something on it changes.
    private float DrawRegionTab(Rect panel, float y)
    {
        // Usable width inside the panel, leaving 16 pixels of padding on each side.
        float w = panel.W - 32f;
        _renderer.Text(panel.X + 16, y, Fit("Scroll to zoom. Drag the map to pan. Click a gold dot to edit an area.", (int)w), Dim);
        y += 18;

        // A new area starts at the player's own position with an empty name.
        if (Button("region-new", new Rect(panel.X + 16, y, 90, 26), "New area")) BeginNewRegion(_x, _z, "");
        if (Button("region-draw", new Rect(panel.X + 112, y, 96, 26), _regionDraw && !_regionClosed ? "Drawing" : "Draw shape"))
        {
            // Clearing the id and the corner list means a shape drawn now is sent as a new area,
            // unless an existing area is picked afterwards.
            _regionDraw = true; _regionClosed = false; _regionId = ""; _regionPoints.Clear();
            _regionPicked = true;
            _gmStatus = "Click the map to place corners. Click the first corner to lock the shape.";
        }
        if (Button("region-sky", new Rect(panel.X + 214, y, 110, 26), "Sky " + SkyLabel(_regionWeather)))
        {
            // Each click moves the sky one step through clear, rain, snow, fog, storm and back to
            // clear. Any weather text outside that list also returns to clear.
            _regionWeather = _regionWeather.Length == 0 ? "rain"
                           : _regionWeather == "rain" ? "snow"
                           : _regionWeather == "snow" ? "fog"
                           : _regionWeather == "fog" ? "storm" : "";
        }
        if (Button("region-pvp", new Rect(panel.X + 330, y, 90, 26), _regionPvp ? "PvP: ON" : "PvP: OFF"))
        {
            _regionPvp = !_regionPvp;
            _gmStatus = _regionPvp ? "This area is now a player-vs-player zone." : "This area is now a safe zone.";
        }
        y += 32f;

        _renderer.Text(panel.X + 16, y + 4, "Mode:", Dim);
        // The button for the current weather mode is drawn in gold and the others are dim, so the
        // row works like a radio group.
        if (Button("weather-mode-always", new Rect(panel.X + 60, y, 100, 26), "Permanent", _regionWeatherMode == WeatherMode.Always ? Gold : Dim))
        {
            _regionWeatherMode = WeatherMode.Always;
            _gmStatus = "Weather mode set to Permanent.";
        }
        if (Button("weather-mode-daily", new Rect(panel.X + 166, y, 110, 26), "Specific Days", _regionWeatherMode == WeatherMode.Daily ? Gold : Dim))
        {
            _regionWeatherMode = WeatherMode.Daily;
            _gmStatus = "Weather mode set to Specific Days.";
        }
        if (Button("weather-mode-random", new Rect(panel.X + 282, y, 80, 26), "Random", _regionWeatherMode == WeatherMode.Random ? Gold : Dim))
        {
            _regionWeatherMode = WeatherMode.Random;
            _gmStatus = "Weather mode set to Random.";
        }
        if (Button("weather-mode-never", new Rect(panel.X + 368, y, 60, 26), "Off", _regionWeatherMode == WeatherMode.Never ? Gold : Dim))
        {
            _regionWeatherMode = WeatherMode.Never;
            _gmStatus = "Weather mode set to Off.";
        }
        y += 32f;

        // Custom weather settings
        if (_regionWeatherMode == WeatherMode.Random)
        {
            _renderer.Text(panel.X + 16, y + 4, "Duration (min):", Dim);
            Field("field:210", new Rect(panel.X + 130, y, 50, 24), _regionWeatherDuration, 210, 1f);
            // Only a whole number above zero updates the stored minutes. For "0", "-3" or "abc"
            // the last good value is kept, while the text field still shows what was typed.
            if (int.TryParse(_regionWeatherDuration, out int dur) && dur > 0)
            {
                _regionWeatherDurationMinutes = dur;
            }
            y += 30;
        }
        else if (_regionWeatherMode == WeatherMode.Daily)
        {
            _renderer.Text(panel.X + 16, y + 4, "Days:", Dim);
            // The two arrays run in parallel, so days[d] is labelled names[d]. The buttons sit 46
            // pixels apart and start at Monday.
            DayOfWeek[] days = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
            string[] names = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            float dayStart = panel.X + 60;
            for (int d = 0; d < days.Length; d++)
            {
                DayOfWeek day = days[d];
                bool selected = _regionWeatherDays.Contains(day);
                // The button id includes the enum name, so each of the seven toggles keeps its own
                // id.
                if (Button("weather-day-" + day, new Rect(dayStart + d * 46, y, 42, 24), names[d], selected ? Gold : Dim))
                {
                    // Clicking a day adds it if it is missing and removes it if it is present.
                    if (selected) _regionWeatherDays.Remove(day);
                    else _regionWeatherDays.Add(day);
                }
            }
            y += 30;
        }
        y += 32f;
        // The map height follows the panel but stays between 220 and 500 pixels. For example, a
        // panel 700 high gives 700 - 330 = 370.
        float mh = Math.Min(500, Math.Max(220, panel.H - 330));
        Rect map = new(panel.X + 16, y, w, mh);
        // SetRegionZoom needs this rectangle to turn a cursor position into a world point.
        _regionMap = map;
        // RegionFrame may reset or clamp the view centre, so it runs before anything uses minX,
        // minZ or span.
        RegionFrame(out float minX, out float minZ, out float span);
        DrawWorldMap(map, minX, minZ, span);
        Frame(map, Gold);
        Hot("region-map", map);

        // Area labels are drawn before the towns, so the town names and outlines sit on top of
        // them.
        if (WorldGen.Zone.Towns.Count > 0) MarkRegions(map, minX, minZ, span);
        foreach (TownDef town in WorldGen.Zone.Towns)
            PlotTown(map, minX, minZ, span, town, town.Id == _regionId);
        PlotDungeonDoors(map, minX, minZ, span);
        PlotDraft(map, minX, minZ, span);

        // The player's own position, drawn as a small blue square only when it falls inside the
        // visible frame.
        float hx = RegionX(map, _x, minX, span), hz = RegionY(map, _z, minZ, span);
        if (map.Contains(hx, hz)) _renderer.Fill(hx - 3, hz - 3, 6, 6, new Vector4(0.35f, 0.75f, 1, 1));

        // Each click zooms by a factor of 1.6 about the centre of the map, so the middle of the
        // view stays where it is.
        if (Button("region-out", new Rect(map.X + 6, map.Y + 6, 28f, 22), "-")) SetRegionZoom(_regionZoom / 1.6f, map.X + map.W * 0.5f, map.Y + map.H * 0.5f);
        if (Button("region-in", new Rect(map.X + 38, map.Y + 6, 28f, 22), "+")) SetRegionZoom(_regionZoom * 1.6f, map.X + map.W * 0.5f, map.Y + map.H * 0.5f);
        // Zoom levels below 1.2 read as "1x". Others show one decimal, such as 2.6x after two
        // presses of "+".
        string zoomLabel = _regionZoom < 1.2f ? "1x" : _regionZoom.ToString("0.#") + "x";
        _renderer.Text(map.X + 72, map.Y + 10, zoomLabel, Gold);
        if (Button("region-me", new Rect(map.X + map.W - 52, map.Y + 6, 46, 22), "Me"))
        {
            // Recentres on the player and zooms in to at least 4x. The clamp then keeps the frame
            // inside the world, so near an edge the player is not in the exact middle.
            _regionViewX = _x; _regionViewZ = _z; _regionZoom = Math.Max(4, _regionZoom); ClampRegionView();
        }
        if (Button("region-teleport", new Rect(map.X + map.W - 200, map.Y + 6, 140, 22), _mapTpEnabled ? "Teleport: ON" : "Teleport: OFF", _mapTpEnabled ? Gold : Dim))
        {
            _mapTpEnabled = !_mapTpEnabled;
        }
        string skyLabel = SkyLabel(_regionWeather) + (_regionPvp ? "  |  PvP zone" : "  |  Safe zone");
        _renderer.Text(map.X + 108, map.Y + 10, skyLabel, _regionPvp ? new Vector4(1f, 0.55f, 0.5f, 1f) : Dim);
        y += mh + 8;

        // A locked shape takes priority over drawing, and drawing takes priority over the selected
        // or empty state.
        string state = _regionClosed ? "Shape locked" : _regionDraw ? "Drawing" : _regionId.Length == 0 ? "No area selected" : "Editing";
        _renderer.Text(panel.X + 16, y, state, Gold);
        _renderer.Text(panel.X + 120, y, _mapTpEnabled ? "Double-click the map to teleport" : "Click Teleport above, then double-click the map to travel", Dim);
        y += 16;
        _renderer.Text(panel.X + 16, y, "Name", Dim);
        Field("field:68", new Rect(panel.X + 70, y - 4, 200, 24), _regionName, 68, 2f);
        // The radius field shows only while the shape is not locked and holds fewer than 6
        // numbers, which is fewer than three corners. Otherwise the zone type is shown in that
        // spot.
        if (!_regionClosed && _regionPoints.Count < 6)
        {
            _renderer.Text(panel.X + 278, y, "Radius", Dim);
            Field("field:69", new Rect(panel.X + 334, y - 4, 50, 24), _regionRadius, 69, 1f);
        }
        else _renderer.Text(panel.X + 278, y, _regionPvp ? "PvP zone" : "Safe zone", _regionPvp ? new Vector4(1f, 0.55f, 0.5f, 1f) : Dim);
        y += 30;
        // With an area selected the button updates it by id. Otherwise it adds a new area.
        if (Button("region-add", new Rect(panel.X + 16, y, 112, 26), _regionId.Length > 0 ? "Update" : "Add area"))
        {
            if (_regionId.Length > 0) SendRegion(_regionId);
            else SendNewRegion();
        }
        // Undo needs at least one whole corner, which is two numbers, and is unavailable once the
        // shape is locked.
        if (_regionPoints.Count >= 2 && !_regionClosed
            && Button("region-undo", new Rect(panel.X + 136, y, 112, 26), "Undo point"))
        {
            // Two numbers make one corner, so remove a pair.
            _regionPoints.RemoveAt(_regionPoints.Count - 1);
            _regionPoints.RemoveAt(_regionPoints.Count - 1);
        }
        if (_regionId.Length > 0 && Button("region-del", new Rect(panel.X + 256, y, 128, 26), "Remove area"))
            Send(PacketType.GmCommand, new GmRequest { Op = "region", A = _regionId, N = 2 }, true);
        y += 32f;

        // Pick a named area, so an edit can target the exact one and not another with the same name.
        foreach (TownDef town in WorldGen.Zone.Towns)
        {
            // The list stops once the next row would come within 48 pixels of the panel bottom, so
            // long lists are cut off rather than scrolled.
            if (y > panel.Y + panel.H - 48) break;
            string wx = town.Weather.Length == 0 ? "" : "  " + SkyLabel(town.Weather);
            string pNote = town.Pvp ? "  [PvP]" : "";
            string label = (town.Id == _regionId ? "> " : "") + town.Name + pNote + wx;
            // The row height is added whether or not the button was clicked, because the y
            // increment follows the if statement on the same line.
            if (Button("region:" + town.Id, new Rect(panel.X + 16, y, w, 22), label)) SelectRegion(town); y += 24;
        }
        return y;
    }

    // Mark recorded regions with their own name so they can be told apart.
    private void MarkRegions(Rect map, float minX, float minZ, float span)
    {
        // Each biome is labelled at its recorded point. The caller runs this only when the zone
        // has at least one town.
        foreach (BiomeDef band in WorldGen.Zone.Biomes)
            MarkBand(map, minX, minZ, span, band.X, band.Z, band.Name);
    }

    private void MarkBand(Rect map, float minX, float minZ, float span, float wx, float wz, string name)
    {
        // The test is done in world units against the visible square, so labels outside the frame
        // are skipped before any screen maths.
        if (wx < minX || wz < minZ || wx > minX + span || wz > minZ + span) return;
        float ux = RegionX(map, wx, minX, span), uy = RegionY(map, wz, minZ, span);
        _renderer.Text(ux, uy, name, new Vector4(0.75f, 0.78f, 0.70f, 0.85f));
    }

    // Draw the rendered world as one image, so it matches what the player walks over.
    private void DrawWorldMap(Rect map, float minX, float minZ, float span)
    {
        // Math.Max keeps the texture division below from dividing by zero when the zone size is
        // zero.
        float size = Math.Max(1, WorldGen.Zone.Size);
        _renderer.Fill(map.X, map.Y, map.W, map.H, new Vector4(0.08f, 0.12f, 0.09f, 1));
        EnsureWorldMap();
        // Without an uploaded image, only the dark green fill shows.
        if (!_renderer.HasMapImage) return;
        // Screen x runs opposite to world x, so the image is mirrored both ways.
        float u1 = Math.Clamp((minX + span) / size, 0, 1), u0 = Math.Clamp(minX / size, 0, 1);
        float v1 = Math.Clamp((minZ + span) / size, 0, 1), v0 = Math.Clamp(minZ / size, 0, 1);
        _renderer.DrawMapImage(map.X, map.Y, map.W, map.H, u1, v1, u0, v0, Vector4.One);
    }

    private void EnsureWorldMap()
    {
        const int size = MapImageSize;
        long key = WorldMapKey();
        // The image is current for this size and world key, so any pending rebuild flag is
        // cleared.
        if (_mapImage != null && _mapImageSize == size && _mapImageKey == key)
        {
            _mapImageStale = false;
            return;
        }
        // A changed key marks the image as stale. The key is stored only after a rebuild, so this
        // stays true on every frame until the rebuild happens.
        if (key != _mapImageKey)
        {
            _mapImageStale = true;
        }

        // After a world edit the image is rebuilt at most once per rebuild interval,
        // so a run of edits does not rebuild it on every frame.
        float now = (float)_time;
        // A rebuild happens when there is no image, when the size differs, or when the image is
        // stale and the rebuild interval has passed since the last build. A stale image that is
        // too recent is kept until a later frame.
        bool stale = _mapImage == null || _mapImageSize != size || (_mapImageStale && now - _mapImageBuilt >= MapImageRebuildInterval);
        if (!stale) return;

        // The new image is uploaded at once, and the key and build time are recorded, so the next
        // frame's check passes.
        _mapImage = WorldMapImage.Build(size);
        _mapImageSize = size;
        _mapImageKey = key;
        _mapImageBuilt = now;
        _mapImageStale = false;
        _renderer.UpdateMapImage(_mapImage, size, size);
    }

    private static long WorldMapKey()
    {
        ZoneDef z = WorldGen.Zone;
        // Each value is xored into the hash, which is then multiplied by a fixed constant. Because
        // of this, both the order and the values of the inputs change the key. The long multiply
        // wraps instead of failing in the default unchecked context.
        long hash = 1469598103934665603L;
        void Mix(long v) { hash ^= v; hash *= 1099511628211L; }
        // Seed, size, edit sequence and the count of each kind of world feature go in first, so
        // adding or removing any feature changes the key.
        Mix(z.Seed);
        Mix((long)z.Size);
        Mix(z.EditSequence);
        Mix(z.Towns.Count);
        Mix(z.Buildings.Count);
        Mix(z.Paths.Count);
        Mix(z.Props.Count);
        Mix(z.Waters.Count);
        Mix(z.Flats.Count);
        Mix(z.Terrain.Count);
        Mix(z.Gathers.Count);
        foreach (TownDef t in z.Towns)
        {
            // Positions are scaled by ten and truncated, so moves smaller than about 0.1 may not
            // change the key. For example, 12.34 and 12.38 both give 123. Yaw is scaled by a
            // hundred instead.
            Mix((long)(t.X * 10));
            Mix((long)(t.Z * 10));
            Mix((long)(t.Radius * 10));
            Mix(t.Points.Count);
        }
        foreach (BuildingDef b in z.Buildings)
        {
            Mix((long)(b.X * 10));
            Mix((long)(b.Z * 10));
            Mix((long)(b.W * 10));
            Mix((long)(b.D * 10));
            Mix((long)(b.Yaw * 100));
        }
        foreach (PathStamp p in z.Paths)
        {
            Mix((long)(p.X * 10));
            Mix((long)(p.Z * 10));
            Mix((long)(p.W * 10));
            Mix((long)(p.Length * 10));
            Mix((long)(p.Yaw * 100));
        }
        foreach (WaterBody w in z.Waters)
        {
            Mix((long)(w.X * 10));
            Mix((long)(w.Z * 10));
            Mix((long)(w.W * 10));
            Mix((long)(w.D * 10));
            Mix((long)(w.Surface0 * 10));
            Mix((long)(w.Surface1 * 10));
        }
        foreach (FlatStamp f in z.Flats)
        {
            Mix((long)(f.X * 10));
            Mix((long)(f.Z * 10));
            Mix((long)(f.Height * 10));
        }
        foreach (TerrainEdit e in z.Terrain)
        {
            Mix((long)(e.X * 10));
            Mix((long)(e.Z * 10));
            Mix((long)(e.Radius * 10));
            // The terrain kind string adds both its length and its hash code.
            Mix(e.Kind.Length);
            Mix(e.Kind.GetHashCode());
        }
        return hash;
    }

    // The visible square of world, keeping its shape so a place is not stretched.
    private void RegionFrame(out float minX, out float minZ, out float span)
    {
        float size = Math.Max(1, WorldGen.Zone.Size);
        // A negative centre means the view was never set, so it starts at the middle of the world.
        if (_regionViewX < 0)
        {
            _regionViewX = size * 0.5f;
            _regionViewZ = size * 0.5f;
        }
        // The visible square is the world size divided by the zoom, with the zoom held between 1
        // and 24. For example, size 1024 at 4x gives a span of 256.
        span = size / Math.Clamp(_regionZoom, 1, 24);
        ClampRegionView();
        minX = _regionViewX - span * 0.5f;
        minZ = _regionViewZ - span * 0.5f;
    }

    private void ClampRegionView()
    {
        float size = Math.Max(1, WorldGen.Zone.Size);
        float span = size / Math.Clamp(_regionZoom, 1, 24);
        // When the span is within one unit of the whole world (about 1x), the view is centred,
        // because clamping would leave no room to move.
        if (span >= size - 1)
        {
            _regionViewX = size * 0.5f;
            _regionViewZ = size * 0.5f;
            return;
        }
        float half = span * 0.5f;
        // The centre stays at least half a span from each edge. For size 1024 and span 256 it
        // stays between 128 and 896, so the frame never shows past the world.
        _regionViewX = Math.Clamp(_regionViewX, half, size - half);
        _regionViewZ = Math.Clamp(_regionViewZ, half, size - half);
    }

    // Zoom about the point under the cursor, so the place you pointed at stays put.
    private void SetRegionZoom(float zoom, float mx, float my)
    {
        // The map rectangle is recorded only by DrawRegionTab. Until then, zooming is ignored, so
        // the division below never uses an empty rectangle.
        if (_regionMap.W < 8) return;
        RegionFrame(out float minX, out float minZ, out float span);
        float fx = Math.Clamp((mx - _regionMap.X) / _regionMap.W, 0, 1);
        float fz = Math.Clamp((my - _regionMap.Y) / _regionMap.H, 0, 1);
        // Both screen axes run opposite to world axes, so the cursor fraction is taken from the
        // far end. At fx 0.25 the world point is three quarters of the way across from minX.
        float wx = minX + (1 - fx) * span, wz = minZ + (1 - fz) * span;
        _regionZoom = Math.Clamp(zoom, 1, 24);
        float size = WorldGen.Zone.Size / _regionZoom;
        // The new centre is placed so the same world point sits under the same cursor fraction.
        // New minX = wx - (1 - fx) * newSpan, so that point lands back at fx.
        _regionViewX = wx - (0.5f - fx) * size;
        _regionViewZ = wz - (0.5f - fz) * size;
        ClampRegionView();
    }

    // World point to a spot on the map image. The image is mirrored one way, so x is flipped.
    private static float RegionX(Rect map, float wx, float minX, float span) => map.X + (1 - (wx - minX) / span) * map.W;
    /// <summary>
    /// Like RegionX, this is flipped: wz equal to minZ maps to the bottom edge and minZ + span maps
    /// to the top edge.
    /// </summary>
    private static float RegionY(Rect map, float wz, float minZ, float span) => map.Y + (1 - (wz - minZ) / span) * map.H;

    // Same view frame as the editor map, but a separate pair of variables.
    // Sharing would mean opening one map changes the other.
    private void PlayerMapFrame(out float minX, out float minZ, out float span)
    {
        float size = Math.Max(1, WorldGen.Zone.Size);
        if (_playerMapViewX < 0)
        {
            _playerMapViewX = size * 0.5f;
            _playerMapViewZ = size * 0.5f;
        }
        span = size / Math.Clamp(_playerMapZoom, 1, 24);
        ClampPlayerMapView();
        minX = _playerMapViewX - span * 0.5f;
        minZ = _playerMapViewZ - span * 0.5f;
    }

    private void ClampPlayerMapView()
    {
        float size = Math.Max(1, WorldGen.Zone.Size);
        float span = size / Math.Clamp(_playerMapZoom, 1, 24);
        if (span >= size - 1)
        {
            _playerMapViewX = size * 0.5f;
            _playerMapViewZ = size * 0.5f;
            return;
        }
        float half = span * 0.5f;
        _playerMapViewX = Math.Clamp(_playerMapViewX, half, size - half);
        _playerMapViewZ = Math.Clamp(_playerMapViewZ, half, size - half);
    }

    private void SetPlayerMapZoom(float zoom, float mx, float my)
    {
        // _playerMapRect is recorded by DrawPlayerMap, so zooming before the window has been drawn
        // does nothing.
        if (_playerMapRect.W < 8) return;
        PlayerMapFrame(out float minX, out float minZ, out float span);
        float fx = Math.Clamp((mx - _playerMapRect.X) / _playerMapRect.W, 0, 1);
        float fz = Math.Clamp((my - _playerMapRect.Y) / _playerMapRect.H, 0, 1);
        float wx = minX + (1 - fx) * span, wz = minZ + (1 - fz) * span;
        _playerMapZoom = Math.Clamp(zoom, 1, 24);
        float size = WorldGen.Zone.Size / _playerMapZoom;
        _playerMapViewX = wx - (0.5f - fx) * size;
        _playerMapViewZ = wz - (0.5f - fz) * size;
        ClampPlayerMapView();
    }

    // The windowed world map, opened with M. Bigger and zoomable because it is the
    // place you go to read where you are. The teleport toggle shows only for guide ranks.
    private void DrawPlayerMap()
    {
        // The window is at most 1000 by 780 pixels, keeps a 16 pixel margin on smaller screens,
        // and is centred.
        float w = Math.Min(1000, UiWidth - 32f);
        float h = Math.Min(780, UiHeight - 32f);
        Rect panel = new((UiWidth - w) * 0.5f, (UiHeight - h) * 0.5f, w, h);
        Panel(panel, "World Map");

        if (Button("pmap-close", new Rect(panel.X + panel.W - 34, panel.Y + 4, 28f, 22), "X"))
        {
            _playerMapOpen = false;
        }

        float pad = 16;
        float footer = 30;
        Rect map = new(panel.X + pad, panel.Y + PanelHeaderH + pad,
            panel.W - pad * 2, panel.H - PanelHeaderH - pad * 2 - footer);
        _playerMapRect = map;
        PlayerMapFrame(out float minX, out float minZ, out float span);
        DrawWorldMap(map, minX, minZ, span);
        Frame(map, Gold);
        Hot("playermap", map);

        if (WorldGen.Zone.Towns.Count > 0) MarkRegions(map, minX, minZ, span);
        // This value decides whether town outlines are drawn. It is checked separately from the
        // Guide rank test that controls the teleport button.
        bool guide = _localPlayer != null && AccountRanks.Build(_localPlayer.Role);
        foreach (TownDef town in WorldGen.Zone.Towns)
            PlotTown(map, minX, minZ, span, town, false, guide);
        DrawPartyMarkers(map, minX, minZ, span);
        DrawCorpseMarker(map, minX, minZ, span);
        // The player's marker is drawn after the party and corpse markers, so it sits on top when
        // they overlap.
        DrawPlayerMarker(map, minX, minZ, span);
        DrawCompass(map);

        if (Button("pmap-out", new Rect(map.X + 6, map.Y + 6, 28f, 22), "-"))
        {
            SetPlayerMapZoom(_playerMapZoom / 1.6f, map.X + map.W * 0.5f, map.Y + map.H * 0.5f);
        }
        if (Button("pmap-in", new Rect(map.X + 38, map.Y + 6, 28f, 22), "+"))
        {
            SetPlayerMapZoom(_playerMapZoom * 1.6f, map.X + map.W * 0.5f, map.Y + map.H * 0.5f);
        }
        string label = _playerMapZoom < 1.2f ? "1x" : _playerMapZoom.ToString("0.#") + "x";
        _renderer.Text(map.X + 72, map.Y + 10, label, Gold);
        if (Button("pmap-me", new Rect(map.X + map.W - 108, map.Y + 6, 46, 22), "Me"))
        {
            _playerMapViewX = _x; _playerMapViewZ = _z; _playerMapZoom = Math.Max(4, _playerMapZoom);
            ClampPlayerMapView();
        }
        if (Button("pmap-world", new Rect(map.X + map.W - 58, map.Y + 6, 52, 22), "World"))
        {
            // "World" sets zoom back to 1x and the centre back to the middle, showing the whole
            // zone.
            _playerMapZoom = 1;
            _playerMapViewX = WorldGen.Zone.Size * 0.5f; _playerMapViewZ = WorldGen.Zone.Size * 0.5f;
            ClampPlayerMapView();
        }
        // Only Guide ranks see the teleport toggle. It flips the same _mapTpEnabled flag that the
        // editor tab uses.
        if (_localPlayer != null && AccountRanks.Guide(_localPlayer.Role))
        {
            Rect tpButton = new(map.X + 150, map.Y + 6, 150, 22);
            if (Button("pmap-teleport", tpButton, _mapTpEnabled ? "Teleport: ON" : "Teleport: OFF", _mapTpEnabled ? Gold : Dim))
            {
                _mapTpEnabled = !_mapTpEnabled;
            }
        }

        string area = WorldGen.AreaName(_x, _z);
        _renderer.Text(panel.X + pad, panel.Y + panel.H - footer + 4, "You are in " + area, Gold);

        string hint = _localPlayer != null && AccountRanks.Guide(_localPlayer.Role)
                      ? (_mapTpEnabled
                          ? "Double-click the map to teleport" + "   Scroll to zoom" + "   Right-drag to pan" + "   M or Esc to close"
                          : "Click Teleport above to arm map travel" + "   Scroll to zoom" + "   Right-drag to pan")
                      : "Scroll to zoom" + "   Right-drag to pan" + "   M or Esc to close";
        // The hint is measured so its right edge lines up with the panel's inner padding.
        float hw = _renderer.TextWidth(hint);
        _renderer.Text(panel.X + panel.W - pad - hw, panel.Y + panel.H - footer + 4, hint, Dim);
    }

    private void DrawPlayerMarker(Rect map, float minX, float minZ, float span)
    {
        float mx = RegionX(map, _x, minX, span), my = RegionY(map, _z, minZ, span);
        // Nothing is drawn when the player is outside the visible frame, so no arrow points in
        // from the edge.
        if (!map.Contains(mx, my)) return;

        // An arrow pointing where the player is facing, so the direction is readable.
        float dx = -MathF.Sin(_face), dz = -MathF.Cos(_face);
        float len = MathF.Sqrt(dx * dx + dz * dz);
        Vector4 arrow = new(1f, 0.95f, 0.6f, 0.95f);
        if (len > 0.001f)
        {
            dx /= len; dz /= len;
            // Seventeen 3-pixel dots at k = 0, 1/16 … 1 form a solid 16-pixel shaft from the
            // centre toward the facing.
            for (int i = 0; i <= 16; i++)
            {
                float k = i / 16f;
                _renderer.Fill(mx + dx * 16 * k - 1.5f, my + dz * 16 * k - 1.5f, 3, 3, arrow);
            }
            // Two side strokes make the head.
            float hx = mx + dx * 16, hz = my + dz * 16;
            // (sx, sz) is perpendicular to the facing, so the two head dots sit 4 pixels to each
            // side of the tip.
            float sx = -dz, sz = dx;
            _renderer.Fill(hx - sx * 4 - 2, hz - sz * 4 - 2, 4, 4, arrow);
            _renderer.Fill(hx + sx * 4 - 2, hz + sz * 4 - 2, 4, 4, arrow);
        }
        // The blue square and white frame are drawn last, covering the base of the arrow.
        _renderer.Fill(mx - 5, my - 5, 10, 10, new Vector4(0.2f, 0.55f, 1f, 1f));
        Frame(new Rect(mx - 6, my - 6, 12, 12), Vector4.One);
    }

    // Party members in blue. Hovering one shows who it is.
    private void DrawPartyMarkers(Rect map, float minX, float minZ, float span)
    {
        PartyDto? party = _party;
        if (party == null || !party.InParty) return;
        foreach (PartyMemberDto member in _party!.Members)
        {
            // The local player is skipped because DrawPlayerMarker draws them.
            if (_localPlayer != null && member.EntityId == _localPlayer.EntityId) continue;
            // Members with no entry in _actors have no known position and get no marker.
            if (!_actors.TryGetValue(member.EntityId, out ActorView view)) continue;
            float mx = RegionX(map, view.X, minX, span), my = RegionY(map, view.Z, minZ, span);
            if (!map.Contains(mx, my)) continue;

            _renderer.Fill(mx - 4, my - 4, 8, 8, new Vector4(0.3f, 0.65f, 1f, 1f));
            Frame(new Rect(mx - 5, my - 5, 10, 10), new Vector4(0.85f, 0.95f, 1, 1));

            // The hover box is 14 pixels across, a little larger than the 8 pixel dot, so the dot
            // is easier to point at.
            Rect hit = new(mx - 7, my - 7, 14, 14);
            Hot("pmap-party:" + member.EntityId, hit);
            if (!hit.Contains(UiMouse.X, UiMouse.Y)) continue;

            // The distance is straight-line in the ground plane, ignoring height. It is shown to
            // the nearest whole unit.
            float dx = view.X - _x, dz = view.Z - _z;
            float away = MathF.Sqrt(dx * dx + dz * dz);
            _tip.Add((string.IsNullOrEmpty(member.Name) ? "Party member" : member.Name, new Vector4(0.55f, 0.8f, 1f, 1f)));
            _tip.Add(($"Level {member.Level}  {ClassName(member.ClassId)}", Dim));
            _tip.Add(($"{away:0} yards away", Ink));
        }
    }

    private void DrawCorpseMarker(Rect map, float minX, float minZ, float span)
    {
        // The marker appears only while the local player is a ghost, at the stored corpse
        // position.
        if (_localPlayer == null || !_localPlayer.Ghost) return;
        float cx = RegionX(map, _localPlayer.CorpseX, minX, span), cy = RegionY(map, _localPlayer.CorpseZ, minZ, span);
        if (!map.Contains(cx, cy)) return;
        Vector4 grave = new(0.78f, 0.8f, 0.86f, 1f);
        // A grey stone with a darker base and a blue cross drawn on it.
        _renderer.Fill(cx - 4, cy - 7, 8, 12, grave);
        _renderer.Fill(cx - 5, cy + 3, 10, 3, new Vector4(0.5f, 0.52f, 0.58f, 1f));
        _renderer.Fill(cx - 1, cy - 5, 2, 7, new Vector4(0.35f, 0.55f, 0.85f, 1f));
        _renderer.Fill(cx - 3, cy - 3, 6, 2, new Vector4(0.35f, 0.55f, 0.85f, 1f));
        Frame(new Rect(cx - 6, cy - 8, 12, 16), new Vector4(0.4f, 0.6f, 0.9f, 0.9f));
    }

    // A lettered ring so the player always knows which way is which.
    private void DrawCompass(Rect map)
    {
        float ring = 36;
        // The ring sits 30 pixels in from the map's bottom-right corner. It is not rotated with
        // the view, so the needle always points up the screen.
        float cx = map.X + map.W - 30, cy = map.Y + map.H - 30;
        _renderer.Fill(cx - ring / 2, cy - ring / 2, ring, ring, new Vector4(0.05f, 0.05f, 0.06f, 0.72f));
        Frame(new Rect(cx - ring / 2, cy - ring / 2, ring, ring), new Vector4(0.5f, 0.42f, 0.24f, 0.9f));
        // A needle and an N mark north.
        _renderer.Fill(cx - 1, cy - ring / 2 + 6, 2, ring / 2 - 6, Gold);
        _renderer.Fill(cx - 4, cy - ring / 2 + 6, 8, 3, Gold);
        _renderer.Text(cx - 3, cy - ring / 2 - 8, "N", Gold);
    }

    private void SelectRegion(TownDef town)
    {
        _regionId = town.Id;
        _regionName = town.Name;
        // The radius is rounded to a whole number for the text field, so a radius of 47.6 shows as
        // 48.
        _regionRadius = ((int)MathF.Round(town.Radius)).ToString();
        _regionX = town.X;
        _regionZ = town.Z;
        _regionPicked = true;
        _regionWeather = town.Weather;
        _regionPvp = town.Pvp;
        _regionWeatherMode = town.WeatherMode;
        // A town with no positive duration gets 15 minutes, keeping the field valid.
        _regionWeatherDurationMinutes = town.WeatherDurationMinutes > 0 ? town.WeatherDurationMinutes : 15;
        _regionWeatherDuration = _regionWeatherDurationMinutes.ToString();
        // The days are copied into a new list, so toggling day buttons does not change the town's
        // own list before an update is sent.
        _regionWeatherDays = town.WeatherDays != null ? new System.Collections.Generic.List<DayOfWeek>(town.WeatherDays) : new System.Collections.Generic.List<DayOfWeek>();
        _regionPoints.Clear();
        _regionPoints.AddRange(town.Points);
        // A town's corners are loaded as a locked shape when it is shaped, which hides the radius
        // field.
        _regionClosed = town.Shaped;
        _regionDraw = false;
        _gmStatus = "Editing " + town.Name + ". Update keeps this name.";
    }

    private void BeginNewRegion(float x, float z, string name)
    {
        float size = Math.Max(1, WorldGen.Zone.Size);
        _regionId = "";
        _regionName = name;
        // The start point is kept 8 units inside every edge of the world.
        _regionX = Math.Clamp(x, 8f, size - 8f);
        _regionZ = Math.Clamp(z, 8f, size - 8f);
        _regionPicked = true;
        _regionPoints.Clear();
        _regionClosed = false;
        _regionDraw = false;
        // A fresh marker starts as an ordinary safe zone. Turn PvP on to open it.
        _regionPvp = false;
        _regionWeather = "rain";
        _regionWeatherMode = WeatherMode.Random;
        _regionWeatherDurationMinutes = 15;
        _regionWeatherDuration = "15";
        _regionWeatherDays.Clear();
        // An existing radius is kept between new areas. Only an empty field gets the default of
        // 48.
        if (_regionRadius.Length == 0) _regionRadius = "48";
        _gmStatus = "Click an area on the map to edit it, or click 'Draw shape' to place corners.";
    }

    /// <summary>
    /// Any weather text not in the list, including empty, reads as "Clear".
    /// </summary>
    private static string SkyLabel(string weather) => weather switch
    {
        "rain" => "Rain",
        "snow" => "Snow",
        "fog" => "Fog",
        "storm" => "Storm",
        _ => "Clear",
    };

    private void PlotTown(Rect map, float minX, float minZ, float span, TownDef town, bool on, bool outline = true)
    {
        // On a shaped area the mark is the shape, with the name at the centre.
        // outline false leaves only the name.
        Vector4 color = on ? Gold : new Vector4(0.85f, 0.75f, 0.35f, 0.95f);
        if (outline && town.Shaped)
        {
            // Points holds x and z pairs in a flat list, so 8 numbers make 4 corners.
            int corners = town.Points.Count / 2;
            for (int i = 0; i < corners; i++)
            {
                // The modulo joins the last corner back to the first. With 4 corners the edges are
                // 0-1, 1-2, 2-3 and 3-0.
                int j = (i + 1) % corners;
                MapStroke(map, minX, minZ, span, town.Points[i * 2], town.Points[i * 2 + 1],
                          town.Points[j * 2], town.Points[j * 2 + 1], color);
            }
        }
        else if (outline)
        {
            float ux = RegionX(map, town.X, minX, span), uy = RegionY(map, town.Z, minZ, span);
            // The radius is converted from world units to pixels with a floor of 8. For example,
            // radius 48 with span 256 on a 512 pixel map gives 96 pixels.
            float r = Math.Max(8, town.Radius / span * map.W);
            // A selected circle is drawn with a 2 pixel frame, others with 1.
            Frame(new Rect(ux - r, uy - r, r * 2, r * 2), color, on ? 2 : 1);
        }
        float cx = RegionX(map, town.X, minX, span), cy = RegionY(map, town.Z, minZ, span);
        // The name is centred on the town's recorded point and skipped when that point is off the
        // map, even if part of the outline is visible.
        if (!map.Contains(cx, cy)) return;
        string name = Fit(town.Name, 120);
        _renderer.Text(cx - _renderer.TextWidth(name) * 0.5f, cy - 4, name, Gold);
    }
}
