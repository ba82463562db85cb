/*
 * Lets an editor pick a world object near a clicked ground point, adjust its pose and size with
 * small nudges, move NPCs and drag out ground shapes, all sent to the server as GmRequest packets.
 * Selection state lives in the shared _sel* fields: TrySelect hands the chosen object to a Take*
 * helper, and each Nudge method changes the fields and then always calls ApplyLocalPose followed
 * by SendXform(0). ApplyLocalPose writes the values into WorldGen.Zone's definitions for immediate
 * local display, and SendXform sends them; its mode 2 ends the edit and clears the selection.
 * Shapes take two steps: BeginShape records the start point and terrain height, DrawShapeGhost
 * previews the footprint each frame, and FinishShape measures it with MeasureShape and sends a
 * flat, lake or terrain-line request.
 */
using System.Globalization;
using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Water resizing moves in whole steps of 10 world units, or 50 with Shift; callers use only
    /// the sign of their delta with it.
    /// </summary>
    private float WaterSpanStep() => Shift() ? 50f : 10f;

    /// <summary>
    /// Picks the object nearest the clicked ground point after RaySelect gets the first chance to
    /// claim the click. Each category has its own pick radius (gathers 1.6, profession nodes 1.5,
    /// workstations 2.2, props 2.6, buildings 4) and keeps its nearest hit; with no hit its best
    /// distance stays at the radius, so the comparisons below still treat it as a ceiling.
    /// </summary>
    private void TrySelect(float x, float z)
    {
        if (RaySelect()) return;

        GatherDef? gather = null;
        var best = 1.6f;
        foreach (var n in WorldGen.Zone.Gathers)
        {
            var dx = n.X - x;
            var dz = n.Z - z;
            var d = MathF.Sqrt(dx * dx + dz * dz);
            if (d < best) { best = d; gather = n; }
        }

        ProfessionNodeDef? pnode = null;
        var pbest = 1.5f;
        foreach (var pn in WorldGen.Zone.ProfessionNodes)
        {
            var dx = pn.X - x;
            var dz = pn.Z - z;
            var d = MathF.Sqrt(dx * dx + dz * dz);
            if (d < pbest) { pbest = d; pnode = pn; }
        }

        WorkstationDef? ws = null;
        var wbest = 2.2f;
        foreach (var w in WorldGen.Zone.Workstations)
        {
            var dx = w.X - x;
            var dz = w.Z - z;
            var d = MathF.Sqrt(dx * dx + dz * dz);
            if (d < wbest) { wbest = d; ws = w; }
        }

        PropDef? prop = null;
        var pbest2 = 2.6f;
        foreach (var p in WorldGen.Zone.Props)
        {
            var dx = p.X - x;
            var dz = p.Z - z;
            var d = MathF.Sqrt(dx * dx + dz * dz);
            if (d < pbest2) { pbest2 = d; prop = p; }
        }

        BuildingDef? building = null;
        var bbest = 4f;
        foreach (var b in WorldGen.Zone.Buildings)
        {
            var dx = b.X - x;
            var dz = b.Z - z;
            var d = MathF.Sqrt(dx * dx + dz * dz);
            // The click is rotated into the building's yaw frame; inside the footprint grown by
            // 0.4 on each side, the distance is forced to 0.15. Example: a 10 by 6 building at yaw
            // 0 catches clicks with |lx| < 5.4 and |lz| < 3.4, then beats a prop 1.0 away but not
            // anything within 0.15.
            var cy = MathF.Cos(b.Yaw); var cx = MathF.Sin(b.Yaw);
            var lx = (x - b.X) * cy + (z - b.Z) * cx;
            var lz = -(x - b.X) * cx + (z - b.Z) * cy;
            if (MathF.Abs(lx) < b.W * 0.5f + 0.4f && MathF.Abs(lz) < b.D * 0.5f + 0.4f) d = 0.15f;
            if (d < bbest) { bbest = d; building = b; }
        }

        // Because each test uses <= against the later categories, ties go to the earlier test:
        // gather, then profession node, workstation, prop, building.
        if (gather != null && best <= pbest2 && (pnode == null || best <= pbest) && best <= wbest
            && (building == null || best <= bbest))
        { TakeGather(gather); return; }
        if (pnode != null && pbest <= pbest2 && pbest <= best && pbest <= wbest
            && (building == null || pbest <= bbest))
        { TakeProfessionNode(pnode); return; }
        if (ws != null && wbest <= pbest2 && (gather == null || wbest <= best) && (pnode == null || wbest <= pbest))
        {
            if (building == null || wbest <= bbest) { TakeWorkstation(ws); return; }
        }
        // A click inside a building footprint scores 0.15, so a prop standing inside a building is
        // chosen only when it is at least that close.
        if (prop != null && (building == null || pbest2 <= bbest))
        { TakeProp(prop); return; }
        if (building != null) { TakeBuilding(building); return; }
        // An empty _selKind means nothing is selected; every nudge method stops on it.
        _selKind = "";
    }

    private float SizeNudge() => Shift() ? 0.02f : 0.01f;

    /// <summary>
    /// Resizes by delta according to kind: a prop's overall scale, a building's width, depth and
    /// height together under separate clamps, or a water area's width and depth by the
    /// Shift-dependent step where only delta's sign counts. Other kinds are left untouched and
    /// nothing is sent.
    /// </summary>
    private void NudgeSelected(float delta)
    {
        if (_selKind == "prop")
            _selScale = Math.Clamp(_selScale + delta, 0.25f, 8f);
        else if (_selKind == "build")
        {
            // Grow all three extents by the same tap.
            _selW = Math.Clamp(_selW + delta, 0.35f, 64f);
            _selD = Math.Clamp(_selD + delta, 0.2f, 40f);
            _selH = Math.Clamp(_selH + delta, 0.35f, 24f);
        }
        else if (_selKind == "water")
        {
            // Example: delta -0.01 with Shift held gives span -50, so a 120-wide water area
            // becomes 70.
            var span = MathF.Sign(delta) * WaterSpanStep();
            _selW = Math.Clamp(_selW + span, 2f, 2048f);
            _selD = Math.Clamp(_selD + span, 2f, 2048f);
        }
        else return;
        ApplyLocalPose();
        SendXform(0);
    }

    /// <summary>
    /// Axis 0 is X/width, 1 is Y/height, anything else Z/depth. For water, axis 1 changes the depth
    /// below the surface by the raw delta within 1 to 30, while the horizontal axes use the stepped
    /// span.
    /// </summary>
    private void NudgeStretch(int axis, float delta)
    {
        if (_selKind == "prop")
        {
            if (axis == 0) _selSx = Math.Clamp(_selSx + delta, 0.2f, 8f);
            else if (axis == 1) _selSy = Math.Clamp(_selSy + delta, 0.2f, 8f);
            else _selSz = Math.Clamp(_selSz + delta, 0.2f, 8f);
        }
        else if (_selKind == "build")
        {
            if (axis == 0) _selW = Math.Clamp(_selW + delta, 0.35f, 64f);
            else if (axis == 1) _selH = Math.Clamp(_selH + delta, 0.35f, 24f);
            else _selD = Math.Clamp(_selD + delta, 0.2f, 40f);
        }
        else if (_selKind == "water")
        {
            var span = MathF.Sign(delta) * WaterSpanStep();
            if (axis == 0) _selW = Math.Clamp(_selW + span, 2f, 2048f);
            else if (axis == 1) _selDepth = Math.Clamp(_selDepth + delta, 1f, 30f);
            else _selD = Math.Clamp(_selD + span, 2f, 2048f);
        }
        else return;
        ApplyLocalPose();
        SendXform(0);
    }

    /// <summary>
    /// Works for any selected kind; for water the second surface height moves with the first so a
    /// sloped surface keeps its tilt, each clamped to -4..80 separately.
    /// </summary>
    private void NudgeHeight(float delta)
    {
        if (_selKind.Length == 0) return;
        _selY = Math.Clamp(_selY + delta, -4f, 80f);
        if (_selKind == "water") _selY2 = Math.Clamp(_selY2 + delta, -4f, 80f);
        ApplyLocalPose();
        SendXform(0);
    }

    /// Slide along the selection's own right/forward axes.
    private void NudgeSlide(float right, float forward)
    {
        if (_selKind.Length == 0) return;
        var cy = MathF.Cos(_selYaw);
        var sy = MathF.Sin(_selYaw);
        // At yaw 0, right moves +X and forward moves -Z; at a yaw of 90 degrees, right moves -Z
        // and forward moves -X.
        _selX += right * cy - forward * sy;
        _selZ += -right * sy - forward * cy;
        ApplyLocalPose();
        SendXform(0);
    }

    private void NudgeAngle(float degrees)
    {
        if (_selKind.Length == 0) return;
        // Yaw accumulates in radians without wrapping.
        _selYaw += degrees * MathF.PI / 180f;
        ApplyLocalPose();
        SendXform(0);
    }

    /// <summary>
    /// Copies the selection fields into the matching in-memory zone definition so the local view
    /// shows the edit before the server replies. Gathers, props, nodes and stations are matched by
    /// id ignoring case, buildings by home position, and water through the held _selWater
    /// reference; with no match nothing changes.
    /// </summary>
    private void ApplyLocalPose()
    {
        if (_selKind == "gather")
        {
            foreach (var n in WorldGen.Zone.Gathers)
                if (n.Id.Equals(_selId, StringComparison.OrdinalIgnoreCase))
                {
                    n.X = _selX; n.Z = _selZ; n.Y = _selY; n.Yaw = _selYaw; break;
                }
        }
        else if (_selKind == "prop")
        {
            foreach (var p in WorldGen.Zone.Props)
                if (p.Id.Equals(_selId, StringComparison.OrdinalIgnoreCase))
                {
                    p.X = _selX; p.Z = _selZ; p.Y = _selY; p.Yaw = _selYaw;
                    p.Scale = _selScale;
                    p.Sx = _selSx; p.Sy = _selSy; p.Sz = _selSz;
                    p.ModelPath = _propModelPath.Trim();
                    break;
                }
        }
        else if (_selKind == "pnode")
        {
            foreach (var pn in WorldGen.Zone.ProfessionNodes)
                if (pn.Id.Equals(_selId, StringComparison.OrdinalIgnoreCase))
                {
                    pn.X = _selX; pn.Z = _selZ; pn.Y = _selY; pn.Yaw = _selYaw; break;
                }
        }
        else if (_selKind == "station")
        {
            foreach (var w in WorldGen.Zone.Workstations)
                if (w.Id.Equals(_selId, StringComparison.OrdinalIgnoreCase))
                {
                    w.X = _selX; w.Z = _selZ; w.Y = _selY; w.Yaw = _selYaw; break;
                }
        }
        else if (_selKind == "build")
        {
            foreach (var b in WorldGen.Zone.Buildings)
            {
                // A building matches when it lies within 0.35 units of the home position on both
                // axes, which is why SendXform moves the home onto the new position after each
                // mode-0 build send; without that, the next nudge would search the old spot and
                // miss a building moved further away.
                if (MathF.Abs(b.X - _selHomeX) > 0.35f || MathF.Abs(b.Z - _selHomeZ) > 0.35f) continue;
                b.X = _selX; b.Z = _selZ; b.Y = _selY; b.Yaw = _selYaw;
                b.W = _selW; b.D = _selD; b.H = _selH;
                b.ModelPath = _buildModelPath.Trim();
                break;
            }
        }
        else if (_selKind == "water" && _selWater != null)
        {
            _selWater.X = _selX; _selWater.Z = _selZ; _selWater.W = _selW; _selWater.D = _selD;
            _selWater.Yaw = _selYaw; _selWater.Surface0 = _selY; _selWater.Surface1 = _selY2;
            _selWater.Depth = _selDepth;
            _selWater.Kind = _selWaterKind;
        }
    }

    /// <summary>
    /// Returns the selected prop definition, or null when the selection is not a prop or its id is
    /// no longer in the zone.
    /// </summary>
    private PropDef? SelectedProp()
    {
        if (_selKind != "prop") return null;
        foreach (var p in WorldGen.Zone.Props)
            if (p.Id.Equals(_selId, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    /// Empty or tex_ texture names fall back to the map area name.
    private static string PortalLabel(PropDef prop)
    {
        // Example: "  tex_stone " trims to "tex_stone" and yields the area name at the prop's
        // position, while "Harbor" is returned as is.
        var t = (prop.Texture ?? "").Trim();
        if (t.Length == 0 || t.StartsWith("tex_", StringComparison.OrdinalIgnoreCase))
            return WorldGen.AreaName(prop.X, prop.Z);
        return t;
    }

    /// <summary>
    /// Sends the selection as an "xform" GmRequest with mode carried in N; the fields each slot
    /// holds differ per kind. Unknown kinds send nothing and leave state alone.
    /// </summary>
    private void SendXform(int mode)
    {
        var inv = CultureInfo.InvariantCulture;
        var yaw = _selYaw.ToString(inv);
        var y = _selY.ToString(inv);
        // The hold is set before sending, whatever the kind, so a stale server update arriving in
        // the next half second does not overwrite the local pose.
        _editHoldUntil = _time + 0.5f; // local pose wins until server echoes it
        string extra = "";
        // For gathers, nodes and stations SelectedProp yields null, so portal name, light, dungeon
        // pick and model path all go empty and only id, yaw, height, position and scale carry
        // data.
        if (_selKind is "prop" or "gather" or "pnode" or "station")
        {
            var sel = SelectedProp();
            var portalName = sel?.Kind == "portal" ? _portalName : "";
            var sel2 = SelectedProp();
            // Light settings travel as "range|bright" only for kinds Lights.Known accepts.
            var lit = sel2 != null && Lights.Known(sel2.Kind)
                ? _lightRange + "|" + _lightBright
                : "";
            // Invariant culture keeps '.' as the decimal mark in the scale fields whatever the
            // client locale.
            extra = string.Create(CultureInfo.InvariantCulture,
                $"{_selScale}|{_selSx}|{_selSy}|{_selSz}");
            var s = SelectedProp();
            var dng = (s?.Kind == "dungeon_entrance" || s?.Kind == "dungeon_return")
                ? _dungeonPick : "";
            var mp = _selKind == "prop" ? _propModelPath.Trim() : "";
            Send(PacketType.GmRequest, new GmRequest
            {
                Op = "xform", A = _selId, B = yaw, C = extra, D = y, E = portalName,
                F = lit, H = dng,
                X = _selX, Z = _selZ, N = mode, ModelPath = mp
            });
        }
        else if (_selKind == "build")
        {
            // B carries the home position, where the server last knew the building, while X/Z
            // carry its new position.
            var size = string.Create(CultureInfo.InvariantCulture, $"{_selW}|{_selD}|{_selH}");
            var bm = _buildModelPath.Trim();
            Send(PacketType.GmRequest, new GmRequest
            {
                Op = "xform", A = "build", B = string.Create(CultureInfo.InvariantCulture, $"{_selHomeX}|{_selHomeZ}"),
                C = yaw, D = y, E = size,
                X = _selX, Z = _selZ, N = mode, ModelPath = bm
            });
        }
        else if (_selKind == "water")
        {
            // Water packs width, depth, yaw, both surface heights, depth below the surface and
            // kind into one string at two decimals.
            var size = string.Create(CultureInfo.InvariantCulture, $"{_selW:0.00}|{_selD:0.00}|{_selYaw:0.00}|{_selY:0.00}|{_selY2:0.00}|{_selDepth:0.00}|{_selWaterKind}");
            var home = string.Create(CultureInfo.InvariantCulture, $"{_selHomeX:0.00}|{_selHomeZ:0.00}");
            Send(PacketType.GmRequest, new GmRequest { Op = "xform", A = "water", B = home, C = size, X = _selX, Z = _selZ, N = mode });
        }
        else
        {
            return;
        }
        // Mode 2 closes the edit: the selection and move flag are cleared, the hold on server
        // updates is lifted and any pending layout is dropped.
        if (mode == 2)
        {
            _selKind = "";
            _selMove = false;
            _editHoldUntil = 0f;
            _pendingLayout = null;
        }
        else if (mode == 0 && _selKind == "build")
        {
            _selHomeX = _selX; _selHomeZ = _selZ;
        }
    }

    /// Returns true when MOVE consumed the click (NPC pick or placement).
    private bool TryMoveOrPickNpc(float x, float z)
    {
        if (_localPlayer == null) return false;
        var hit = NpcUnderCursor();
        // An NPC under the cursor starts a drag, remembering its template, the mouse position and
        // the NPC's starting spot; no request is sent yet.
        if (hit != null)
        {
            _selectedNpc = hit.Template;
            _npcDrag = true;
            _npcDragId = hit.Template;
            _npcDragMoved = false;
            _npcDragAt = _mousePos;
            _npcDragX = hit.X;
            _npcDragZ = hit.Z;
            return true;
        }
        // In move mode with an NPC already chosen, the snapped click point is sent as that NPC's
        // new position.
        if (_moveNpc && _selectedNpc.Length > 0)
        {
            SnapPlace(ref x, ref z);
            Send(PacketType.GmRequest, new GmRequest { Op = "movenpc", A = _selectedNpc, X = x, Z = z });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each NPC is tested as a screen-space line from its feet at standing height to 1.9 units
    /// above; NPCs with either end failing to project are skipped, and the nearest line within the
    /// scaled pick radius wins.
    /// </summary>
    private ActorView? NpcUnderCursor()
    {
        ActorView? best = null;
        // ~30 design px pick radius around the NPC's body line.
        var bestD = 30f * UiScale;
        foreach (var v in _actors.Values)
        {
            if (v.Kind != 2) continue; // NPC only
            var by = WorldGen.Stand(v.X, v.Z);
            if (!_renderer.Project(new Vector3(v.X, by, v.Z), out var feet)) continue;
            if (!_renderer.Project(new Vector3(v.X, by + 1.9f, v.Z), out var head)) continue;
            var d = DistanceToSegment(_mousePos, feet, head);
            if (d < bestD) { bestD = d; best = v; }
        }
        return best;
    }

    /// <summary>
    /// Example: a=(0,0), b=(0,10), p=(3,12) gives t=1.2, clamped to 1, so the distance is to
    /// (0,10), about 3.61.
    /// </summary>
    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var len2 = ab.LengthSquared();
        if (len2 < 0.0001f) return Vector2.Distance(p, a);
        var t = Math.Clamp(Vector2.Dot(p - a, ab) / len2, 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }

    private void BeginShape(float x, float z)
    {
        _shapeDrag = true;
        _shapeX = x; _shapeZ = z;
        // Sampled once here; FinishShape uses it as the flat level and as the tap lake height.
        _shapeH = WorldGen.Height(x, z);
    }

    private void FinishShape(float x, float z)
    {
        if (!_shapeDrag) return;
        _shapeDrag = false;
        // A release within 1.5 world units of the start counts as a tap and becomes a square
        // centred on the start: 8 wide for the flat brush, otherwise twice the brush radius but at
        // least 6.
        var tap = (x - _shapeX) * (x - _shapeX) + (z - _shapeZ) * (z - _shapeZ) < 1.5f * 1.5f;
        MeasureShape(_shapeX, _shapeZ, x, z, out var cx, out var cz,
            out var w, out var d, out var lz);
        if (tap)
        {
            cx = _shapeX;
            cz = _shapeZ;
            d = _brush == "flat" ? 8f : MathF.Max(6f, _brushRadius * 2f);
            w = d;
        }
        SnapPlace(ref cx, ref cz);
        // A painted line skips the measured footprint and sends the unsnapped start plus the
        // release point, taking lift from _groundLift only for raise and lower.
        if (IsPaintBrush() && _groundShape == "line")
        {
            var paintLift = _brush is "raise" or "lower" ? _groundLift : 1f;
            var segYaw = YawNow().ToString(CultureInfo.InvariantCulture);
            var lineData = string.Create(CultureInfo.InvariantCulture,
                $"{_brushRadius:0.00}|{paintLift:0.00}|line|{x:0.00}|{z:0.00}|{segYaw}|{_paintOpacity:0.00}");
            Send(PacketType.GmRequest, new GmRequest
            {
                Op = "terrain", A = PaintKind(), B = lineData, X = _shapeX, Z = _shapeZ,
            });
            return;
        }
        var yaw = YawNow().ToString(CultureInfo.InvariantCulture);

        if (_brush == "flat")
        {
            // Flat levels the footprint to the start height sampled in BeginShape.
            var data = string.Create(CultureInfo.InvariantCulture,
                $"{d:0.00}|{w:0.00}|{yaw}|{_shapeH:0.00}");
            Send(PacketType.GmRequest, new GmRequest { Op = "flat", B = data, X = cx, Z = cz });
            return;
        }

        // A tap sits just under the start height; a drag uses the lower end,
        // or with SHIFT slopes between the two end heights.
        var e0 = _shapeH - 0.05f;
        var e1 = e0;
        if (!tap)
        {
            // Heights are sampled again at both ends. With Shift, e0 is the height at the
            // footprint's negative local-Z edge and e1 at the positive edge, so the ends swap when
            // the release lies at negative lz. Example: h0 = 3, h1 = 5, lz = -12 gives e0 = 5, e1
            // = 3.
            var h0 = WorldGen.Height(_shapeX, _shapeZ);
            var h1 = WorldGen.Height(x, z);
            if (Shift())
            {
                if (lz >= 0f) { e0 = h0; e1 = h1; } else { e0 = h1; e1 = h0; }
            }
            else e1 = e0 = MathF.Min(h0, h1);
        }
        var ldata = string.Create(CultureInfo.InvariantCulture,
            $"{d:0.00}|{w:0.00}|{yaw}|{e0:0.00}|{e1:0.00}");
        Send(PacketType.GmRequest, new GmRequest { Op = "lake", B = ldata, X = cx, Z = cz });
    }

    /// <summary>
    /// Draws the footprint FinishShape would send, bluish for the water brush and amber otherwise:
    /// before a drag the tap square at the snapped cursor, during a drag the measured rectangle at
    /// its unsnapped centre.
    /// </summary>
    private void DrawShapeGhost(float x, float z)
    {
        var wire = _brush == "water" ? new Vector3(0.35f, 0.7f, 0.9f) : new Vector3(0.85f, 0.75f, 0.35f);
        if (!_shapeDrag)
        {
            var s = _brush == "flat" ? 8f : MathF.Max(6f, _brushRadius * 2f);
            SnapPlace(ref x, ref z);
            _renderer.DrawFootprint(x, z, YawNow(), s, s, wire);
            return;
        }
        MeasureShape(_shapeX, _shapeZ, x, z, out var cx, out var cz,
            out var w, out var d, out _);
        _renderer.DrawFootprint(cx, cz, YawNow(), w, d, wire);
    }

    /// World-space footprint of the drag in the brush's yaw frame,
    /// clamped for the active brush.
    private void MeasureShape(float x0, float z0, float x1, float z1,
        out float cx, out float cz, out float w, out float d, out float lz)
    {
        // The drag vector is rotated into the yaw frame for the size, and half of it is rotated
        // back for the centre, so the centre stays the drag midpoint even when a size is clamped.
        // Example at yaw 0: dragging from (0,0) to (10,-2) gives w = 10, d = 4 (raised from 2) and
        // centre (5,-1).
        var yaw = YawNow();
        var cy = MathF.Cos(yaw);
        var sy = MathF.Sin(yaw);
        var dx = x1 - x0;
        var dz = z1 - z0;
        var lx = dx * cy + dz * sy; // local X (width)
        lz = -dx * sy + dz * cy; // local Z (depth)
        var hi = _brush == "water" ? 2048f : 80f;
        w = Math.Clamp(MathF.Abs(lx), 4, hi);
        d = Math.Clamp(MathF.Abs(lz), 4, _brush == "water" ? 2048f
            : _brush == "flat" ? 80f : 120f);
        var hx = lx * 0.5f; // centre offset back in world space
        var hz = lz * 0.5f;
        cx = x0 + hx * cy - hz * sy;
        cz = z0 + hx * sy + hz * cy;
    }
}
