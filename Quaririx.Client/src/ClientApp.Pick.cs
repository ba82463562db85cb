/*
 * Casts the camera's view ray into the zone for three jobs: finding a raised surface for the brush
 * to rest on, selecting the nearest object into the shared _sel… fields, and building hover
 * tooltips for signs, dungeon gates, profession nodes and town clocks. Each caller gets its ray
 * from ViewRay, normalises it, and caps reach at 80 units, with most box tests going through
 * RayAabb. The dungeon-gate, profession-node and clock tips return early when _tip already holds
 * lines, so whichever tip runs first owns the tooltip. The sign tip does not make that check
 * itself.
 */
using System.Globalization;
using System.Numerics;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // Where an object under the brush would rest: on a building top or a
    // furniture top, or on a wall face (mounted, also sets yaw from the face).
    // False means nothing beyond the ground is under the ray.
    private bool TrySupport(out float x, out float z, out float lift,
        out float yaw, out bool mounted)
    {
        // All outputs are zeroed first so every early false return still leaves them defined.
        x = z = lift = yaw = 0;
        mounted = false;
        // Support is only offered when the current brush can stack and is not a shop sign.
        if (!CanStackBrush() || IsShopSign()) return false;
        if (!ViewRay(out var o, out var e)) return false;
        var d = e - o;
        var len = d.Length();
        // A near-zero ray has no usable direction, so it cannot be normalised.
        if (len < 0.001f) return false;
        var n = d / len;

        // The ground is the reference: only something strictly in front of it
        // counts.
        float max = 80f;
        // The ground hit, measured along the normalised ray, caps the search: if the ground is 12
        // units ahead, only surfaces closer than 12 can win. A ground point 0.3 units or less
        // ahead is ignored and the cap stays at 80.
        if (GroundPoint(out var gx, out var gz))
        {
            var surf = new Vector3(gx, WorldGen.Height(gx, gz), gz);
            var fwd = Vector3.Dot(surf - o, n);
            if (fwd > 0.3f) max = fwd;
        }
        float best = max;
        var found = false;
        // Two wall modes: a mounting brush hangs on any face it hits, and a "wall" brush may stand
        // on another wall's top.
        var onWall = MountsOnWall();
        var standWall = _brush == "wall";

        foreach (var bd in WorldGen.Zone.Buildings)
        {
            // Building tops give a real stand height.
            if (BuildingTop(bd, o, n, out var bt, out var topPos) && bt < best)
            {
                // A building top is a flat stand, so the placement keeps the current yaw rather
                // than taking the building's.
                best = bt; yaw = YawNow(); found = true;
                x = topPos.X; z = topPos.Z; mounted = false;
                lift = topPos.Y - WorldGen.Height(topPos.X, topPos.Z);
            }

            // Wall faces: a wall brush aimed near the top of a wall stands on
            // it; a wall-mounted piece hangs on the face and takes its yaw.
            if (FaceHit(bd, o, d, out var ft, out var hitPos, out var bel)
                && ft * len < best)
            {
                var wallTop = WorldGen.Height(bd.X, bd.Z) + bd.Y + bd.H;
                // Example: with a wall top at 4.0 and a face hit at 3.5, 3.5 >= 3.35, so a wall
                // brush stands on top. A hit at 3.0 is too low and only mounts when the brush
                // mounts on walls.
                var offer = standWall && hitPos.Y >= wallTop - 0.65f;
                if (offer || onWall)
                {
                    best = ft * len; yaw = offer ? YawNow() : bel; x = hitPos.X; z = hitPos.Z;
                    mounted = !offer; found = true;
                    // A standing wall sits at the wall's top height, and a mounted piece sits at
                    // the exact height where the ray met the face.
                    lift = (offer ? wallTop : hitPos.Y)
                           - WorldGen.Height(hitPos.X, hitPos.Z);
                }
            }
        }

        // Furniture tops are real surfaces too.
        foreach (var pr in WorldGen.Zone.Props)
            if (PropTop(pr, o, n, out var pt, out var hitPos) && pt < best)
            {
                best = pt; yaw = YawNow(); found = true;
                x = hitPos.X; z = hitPos.Z; mounted = false;
                lift = hitPos.Y - WorldGen.Height(hitPos.X, hitPos.Z);
            }

        // A chosen surface less than 0.2 above the terrain counts as ground, so the caller falls
        // back to ground placement.
        if (!found || lift < 0.2f) return false;

        // The lift is capped at 20 units above the terrain.
        lift = Math.Clamp(lift, 0f, 20f);
        // Placement inside the two-unit border at any zone edge is refused even when a surface was
        // found.
        return x > 2 && z > 2
            && x < WorldGen.Zone.Size - 2 && z < WorldGen.Zone.Size - 2;
    }

    /// <summary>
    /// Intersects the ray with the building's top plane. Because dir is unit length, t is the world
    /// distance along the ray.
    /// </summary>
    private static bool BuildingTop(BuildingDef building, Vector3 origin, Vector3 dir,
        out float t, out Vector3 hit)
    {
        t = 0; hit = default;
        var top = WorldGen.Height(building.X, building.Z) + building.Y + building.H;
        // A ray nearly parallel to the roof plane never meets it usefully.
        if (MathF.Abs(dir.Y) < 0.0001f) return false;
        t = (top - origin.Y) / dir.Y;
        // Hits closer than 0.05 or beyond the 80-unit reach are rejected.
        if (t < 0.05f || t > 80f) return false;
        hit = origin + dir * t;
        // The hit is turned into the building's local frame so the footprint test works for any
        // yaw, with 0.08 of slack on each side.
        ToBuilding(building, hit.X - building.X, hit.Z - building.Z,
            out var lx, out var lz);
        return MathF.Abs(lx) <= building.W * 0.5f + 0.08f
            && MathF.Abs(lz) <= building.D * 0.5f + 0.08f;
    }

    // Scaled furniture tops: the kit's top height and footprint, scaled by
    // the prop's axes.
    private static bool PropTop(PropDef prop, Vector3 origin, Vector3 dir,
        out float t, out Vector3 hit)
    {
        t = 0; hit = default;
        PropAxes.Of(prop, out var ax, out var ay, out var az);
        // These defaults (top 0.8, half footprint 0.45) apply to kinds that KitLibrary does not
        // know.
        var kH = 0.8f;
        var rx = 0.45f;
        var rz = 0.45f;
        if (KitLibrary.TryGet(prop.Kind, out var k))
        {
            kH = KitLibrary.Top(k);
            // Half-extents never drop below 0.25, so very thin kits still offer a usable top.
            rx = MathF.Max(0.25f, k.FootW * 0.5f);
            rz = MathF.Max(0.25f, k.FootD * 0.5f);
        }
        // The kit's top height is scaled by the prop's vertical axis scale, so a prop stretched
        // twice as tall has its top at twice the kit height.
        var top = WorldGen.Height(prop.X, prop.Z) + prop.Y + kH * ay;
        if (MathF.Abs(dir.Y) < 0.0001f) return false;
        t = (top - origin.Y) / dir.Y;
        if (t < 0.05f || t > 80f) return false;
        hit = origin + dir * t;
        var c = MathF.Cos(prop.Yaw);
        var s = MathF.Sin(prop.Yaw);
        var dx = hit.X - prop.X;
        var dz = hit.Z - prop.Z;
        // Rotates the offset into the prop's frame the same way ToBuilding does for non-wall
        // buildings, then compares against the footprint scaled per axis.
        var lx = dx * c - dz * s;
        var lz = dx * s + dz * c;
        return MathF.Abs(lx) <= rx * ax && MathF.Abs(lz) <= rz * az;
    }

    private static void ToBuilding(BuildingDef building, float dx, float dz,
        out float lx, out float lz)
    {
        // The "wall" kind turns with the opposite rotation sense to other buildings. RayBuilding
        // and BuildingTop both rely on this, so any change must keep them in step.
        var c = MathF.Cos(building.Yaw);
        var s = MathF.Sin(building.Yaw);
        if (building.Kind == "wall")
        {
            lx = dx * c + dz * s;
            lz = -dx * s + dz * c;
            return;
        }
        lx = dx * c - dz * s;
        lz = dx * s + dz * c;
    }

    /// <summary>
    /// Picks the nearest object of each kind separately, then resolves between kinds with biases.
    /// The winner's Take… method fills the selection fields, and the method returns false when
    /// nothing was picked.
    /// </summary>
    private bool RaySelect()
    {
        if (!ViewRay(out var o, out var e)) return false;
        var d = e - o;
        var len = d.Length();
        if (len < 0.001f) return false;
        var n = d / len;

        PropDef? hitProp = null;
        BuildingDef? hitBuilding = null;
        GatherDef? hitGather = null;
        ProfessionNodeDef? hitPnode = null;
        WorkstationDef? hitWs = null;
        // Every kind starts at the 80-unit reach, so a kind with no hit never beats a real hit
        // through its default.
        float bestProp = 80f, bestBuilding = 80f, bestGather = 80f, bestPn = 80f, bestWs = 80f;
        foreach (var prop in WorldGen.Zone.Props)
            if (RayProp(prop, o, n, out var t) && t < bestProp)
            {
                bestProp = t;
                hitProp = prop;
            }
        foreach (var building in WorldGen.Zone.Buildings)
            if (RayBuilding(building, o, n, out var t) && t < bestBuilding)
            {
                bestBuilding = t;
                hitBuilding = building;
            }
        foreach (var node in WorldGen.Zone.Gathers)
        {
            // Gather nodes are tested as a fixed 0.9 × 1.2 × 0.9 box standing on the terrain plus
            // the node's Y.
            const float half = 0.45f;
            var mn = new Vector3(node.X - half, WorldGen.Height(node.X, node.Z) + node.Y,
                node.Z - half);
            var mx = new Vector3(node.X + half, mn.Y + 1.2f, node.Z + half);
            if (RayAabb(o, n, mn, mx, out var t) && t < bestGather)
            {
                bestGather = t;
                hitGather = node;
            }
        }
        foreach (var node in WorldGen.Zone.ProfessionNodes)
            if (RayProfessionNode(node, o, n, out var t) && t < bestPn)
            {
                bestPn = t;
                hitPnode = node;
            }
        foreach (var ws in WorldGen.Zone.Workstations)
            if (RayWorkstation(ws, o, n, out var t) && t < bestWs)
            {
                bestWs = t;
                hitWs = ws;
            }

        // Nearest wins, with a small bias toward props, then gathers,
        // profession nodes and workstations over buildings.
        const float propBias = 0.45f;
        // Example: a prop at 5.3 beats a building at 5.0 because 5.3 <= 5.0 + 0.45. Against a
        // gather node at 5.0, the prop loses, since 5.3 > 5.2.
        const float bias = 0.2f;
        if (hitProp != null && bestProp <= bestBuilding + propBias
            && bestProp <= bestGather + bias && bestProp <= bestPn + bias
            && bestProp <= bestWs + bias)
        {
            TakeProp(hitProp);
            return true;
        }
        if (hitGather != null && bestGather <= bestBuilding + bias
            && bestGather <= bestPn + bias && bestGather <= bestWs + bias)
        {
            TakeGather(hitGather);
            return true;
        }
        if (hitPnode != null && bestPn <= bestBuilding + bias
            && bestPn <= bestWs + bias)
        {
            TakeProfessionNode(hitPnode);
            return true;
        }
        if (hitWs != null && bestWs <= bestBuilding + bias)
        {
            TakeWorkstation(hitWs);
            return true;
        }
        // A building hit is taken here whenever no earlier kind won, so water is only reached once
        // every other kind has been passed over.
        if (hitBuilding != null)
        {
            TakeBuilding(hitBuilding);
            return true;
        }
        var hitWater = RayWater(o, n, out var bestWater);
        if (hitWater != null && bestWater <= bestBuilding + bias
            && bestWater <= bestProp + bias && bestWater <= bestGather + bias)
        {
            TakeWater(hitWater);
            return true;
        }

        return false;
    }

    // Water bodies are tested as a box in the body's own frame, from just
    // above the mean surface down to its depth.
    private WaterBody? RayWater(Vector3 origin, Vector3 dir, out float hitT)
    {
        // hitT keeps the nearest water distance so far and is handed back to the caller for the
        // bias comparison.
        hitT = 80f;
        WaterBody? best = null;
        foreach (var body in WorldGen.Zone.Waters)
        {
            if (!RayWaterVolume(body, origin, dir, out var t) || t >= hitT) continue;
            hitT = t;
            best = body;
        }
        return best;
    }

    private static bool RayWaterVolume(WaterBody body, Vector3 origin, Vector3 dir,
        out float t)
    {
        t = 80f;
        // A depth of 0.1 or less is treated as 6 units deep.
        var depth = body.Depth > 0.1f ? body.Depth : 6f;
        // The surface height is averaged between the body's two surface values, and the box
        // reaches 0.2 above that average.
        var mid = (body.Surface0 + body.Surface1) * 0.5f;
        var mn = new Vector3(-body.W * 0.5f, mid - depth, -body.D * 0.5f);
        var mx = new Vector3(body.W * 0.5f, mid + 0.2f, body.D * 0.5f);
        var ox = origin.X - body.X;
        var oz = origin.Z - body.Z;
        var c = MathF.Cos(body.Yaw);
        var s = MathF.Sin(body.Yaw);
        // Origin and direction are rotated into the body's frame. Rotation keeps length, so the t
        // returned is still a world distance.
        var lo = new Vector3(ox * c + oz * s, origin.Y, -ox * s + oz * c);
        var ld = new Vector3(dir.X * c + dir.Z * s, dir.Y, -dir.X * s + dir.Z * c);
        return RayAabb(lo, ld, mn, mx, out t);
    }

    private void TakeWater(WaterBody body)
    {
        // Water is identified by the body object itself rather than an id, and its centre is also
        // stored as the home position.
        _selKind = "water";
        _selWater = body;
        _selX = body.X;
        _selZ = body.Z;
        _selW = body.W;
        _selD = body.D;
        _selYaw = body.Yaw;
        _selY = body.Surface0;
        _selY2 = body.Surface1;
        _selDepth = body.Depth;
        _selWaterKind = body.Kind;
        _selHomeX = body.X;
        _selHomeZ = body.Z;
        _selMove = false;
    }

    private void TakeProp(PropDef prop)
    {
        _selKind = "prop";
        _selId = prop.Id;
        _propModelPath = prop.ModelPath ?? "";
        _selX = prop.X;
        _selZ = prop.Z;
        _selYaw = prop.Yaw;
        _selY = prop.Y;
        // Stored scales below the thresholds (0.2 overall, 0.05 per axis) are shown as 1, so a
        // zero or unset scale edits as the neutral value.
        _selScale = prop.Scale < 0.2f ? 1f : prop.Scale;
        _selSx = prop.Sx < 0.05f ? 1f : prop.Sx;
        _selSy = prop.Sy < 0.05f ? 1f : prop.Sy;
        _selSz = prop.Sz < 0.05f ? 1f : prop.Sz;
        _selMove = false;
        if (prop.Kind == "portal")
            _portalName = PortalLabel(prop);
        LightKind preset = default;
        if (Lights.TryGet(prop.Kind, out preset))
        {
            // Light values are formatted with the invariant culture, so a range of 7.34 shows as
            // "7.3" whatever the user's locale. Brightness falls back to the preset's value when
            // the prop's own is 0.01 or less.
            _lightRange = Lights.RangeOf(prop, preset).ToString("0.#",
                CultureInfo.InvariantCulture);
            _lightBright = (prop.Bright > 0.01f ? prop.Bright : preset.Bright)
                .ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    private void TakeGather(GatherDef node)
    {
        _selKind = "gather";
        _selId = node.Id;
        _selX = node.X;
        _selZ = node.Z;
        _selYaw = node.Yaw;
        _selY = node.Y;
        _selScale = 1f;
        _selSx = _selSy = _selSz = 1f;
        _selMove = false;
    }

    private void TakeBuilding(BuildingDef building)
    {
        _selKind = "build";
        // Buildings are selected without an id, and the empty string is what gets stored.
        _selId = "";
        _buildModelPath = building.ModelPath ?? "";
        _selX = building.X;
        _selZ = building.Z;
        _selHomeX = building.X;
        _selHomeZ = building.Z;
        _selYaw = building.Yaw;
        _selY = building.Y;
        _selScale = 1f;
        _selW = building.W;
        _selD = building.D;
        _selH = building.H;
        _selMove = false;
    }

    private void TakeProfessionNode(ProfessionNodeDef node)
    {
        _selKind = "pnode";
        _selId = node.Id;
        _selX = node.X;
        _selZ = node.Z;
        _selYaw = node.Yaw;
        _selY = node.Y;
        _selScale = 1f;
        _selSx = _selSy = _selSz = 1f;
        _selMove = false;
    }

    private void TakeWorkstation(WorkstationDef ws)
    {
        _selKind = "station";
        _selId = ws.Id;
        _selX = ws.X;
        _selZ = ws.Z;
        _selYaw = ws.Yaw;
        _selY = ws.Y;
        _selScale = 1f;
        _selSx = _selSy = _selSz = 1f;
        _selMove = false;
    }

    /// <summary>
    /// Builds a world-space axis-aligned box around the prop's kit parts after scale and yaw, pads
    /// it, then runs the slab test.
    /// </summary>
    private static bool RayProp(PropDef prop, Vector3 origin, Vector3 dir, out float t)
    {
        PropAxes.Of(prop, out var ax, out var ay, out var az);
        var ground = WorldGen.Height(prop.X, prop.Z) + prop.Y;
        var cy = MathF.Cos(prop.Yaw);
        var sy = MathF.Sin(prop.Yaw);
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);

        // Local part coordinates are scaled per axis, turned by the prop's yaw about the vertical
        // axis, and lifted from the prop's ground height.
        void AddLocal(float lx, float ly, float lz)
        {
            var wx = prop.X + (lx * ax * cy + lz * az * sy);
            var wz = prop.Z + (-lx * ax * sy + lz * az * cy);
            var wy = ground + ly * ay;
            min = Vector3.Min(min, new Vector3(wx, wy, wz));
            max = Vector3.Max(max, new Vector3(wx, wy, wz));
        }

        var pad = 0.08f;
        if (KitLibrary.TryGet(prop.Kind, out var k))
        {
            // Oriented kits and kits narrower than 0.6 get a wider 0.35 pad, so they stay easy to
            // click.
            if (k.Oriented || k.FootW < 0.6f)
                pad = 0.35f;
            foreach (var p in k.Parts)
            {
                var hx = MathF.Abs(p.Sx) * 0.5f;
                var hy = MathF.Abs(p.Sy) * 0.5f;
                var hz = MathF.Abs(p.Sz) * 0.5f;
                // These four corners cover all four horizontal corners, with the lowest and
                // highest Y among them. Since yaw only turns about the vertical axis, the world
                // box bounds each part exactly.
                AddLocal(p.X - hx, p.Y - hy, p.Z - hz);
                AddLocal(p.X + hx, p.Y + hy, p.Z + hz);
                AddLocal(p.X - hx, p.Y - hy, p.Z + hz);
                AddLocal(p.X + hx, p.Y + hy, p.Z - hz);
            }
        }
        else
        {
            AddLocal(-0.55f, 0f, -0.55f);
            AddLocal(0.55f, 1.5f, 0.55f);
            AddLocal(-0.55f, 0f, 0.55f);
            AddLocal(0.55f, 1.5f, -0.55f);
        }

        var p2 = new Vector3(pad);
        return RayAabb(origin, dir, min - p2, max + p2, out t);
    }

    private static bool RayBuilding(BuildingDef building, Vector3 origin, Vector3 dir, out float t)
    {
        var ground = WorldGen.Height(building.X, building.Z) + building.Y;
        ToBuilding(building, origin.X - building.X, origin.Z - building.Z, out var lox, out var loz);
        ToBuilding(building, dir.X, dir.Z, out var ldx, out var ldz);
        var min = new Vector3(-building.W * 0.5f, 0f, -building.D * 0.5f);
        var max = new Vector3(building.W * 0.5f, building.H, building.D * 0.5f);
        // The local frame puts Y = 0 at the building's base (terrain plus Y), matching the 0-to-H
        // box.
        var lo = new Vector3(lox, origin.Y - ground, loz);
        var ld = new Vector3(ldx, dir.Y, ldz);
        return RayAabb(lo, ld, min, max, out t);
    }

    private static bool RayProfessionNode(ProfessionNodeDef node, Vector3 origin, Vector3 dir, out float t)
    {
        var ground = WorldGen.Height(node.X, node.Z) + node.Y;
        var min = new Vector3(node.X - 0.4f, ground, node.Z - 0.4f);
        var max = new Vector3(node.X + 0.4f, ground + 0.6f, node.Z + 0.4f);
        return RayAabb(origin, dir, min, max, out t);
    }

    private static bool RayWorkstation(WorkstationDef ws, Vector3 origin, Vector3 dir, out float t)
    {
        var ground = WorldGen.Height(ws.X, ws.Z) + ws.Y;
        var min = new Vector3(ws.X - 0.55f, ground, ws.Z - 0.55f);
        var max = new Vector3(ws.X + 0.55f, ground + 1f, ws.Z + 0.55f);
        return RayAabb(origin, dir, min, max, out t);
    }

    /// <summary>
    /// Slab test: each axis narrows the [near, far] interval, and the ray misses as soon as the
    /// interval empties. The returned t is the entry distance.
    /// </summary>
    private static bool RayAabb(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max, out float t)
    {
        t = 0;
        // Starting near at 0.02 means a ray that begins inside the box reports t = 0.02 rather
        // than a negative value. far caps hits at 80.
        var near = 0.02f;
        var far = 80f;
        var o = new[] { origin.X, origin.Y, origin.Z };
        var d = new[] { dir.X, dir.Y, dir.Z };
        var mins = new[] { min.X, min.Y, min.Z };
        var maxs = new[] { max.X, max.Y, max.Z };
        for (var a = 0; a < 3; a++)
        {
            // A ray parallel to an axis hits only if its origin already lies between that axis's
            // slabs.
            if (MathF.Abs(d[a]) < 1e-6f)
            {
                if (o[a] < mins[a] || o[a] > maxs[a]) return false;
                continue;
            }

            var t0 = (mins[a] - o[a]) / d[a];
            var t1 = (maxs[a] - o[a]) / d[a];
            // A negative direction component gives t0 > t1, so the two are swapped to keep the
            // entry before the exit.
            if (t0 > t1) (t0, t1) = (t1, t0);
            near = MathF.Max(near, t0);
            far = MathF.Min(far, t1);
            if (near > far) return false;
        }

        // Example: origin 0 and dir +X against x in [2, 3] give near 2 and far 3, so t = 2,
        // provided Y and Z pass their slab checks.
        t = near;
        return true;
    }

    private void OpenSignEditor()
    {
        var prop = SelectedProp();
        // Only the three sign kinds have editable faces. Other props leave the editor closed.
        if (prop?.Kind is not ("sign" or "sign_post_2" or "sign_post_3"))
            return;

        // The editor works on copies of the four face texts, and nothing reaches the prop until
        // SaveSignDescriptions sends them.
        _signLeft = prop.SignLeft;
        _signRight = prop.SignRight;
        _signFront = prop.SignFront;
        _signBack = prop.SignBack;
        _signEditorOpen = true;
        _focus = -1;
    }

    private void SaveSignDescriptions()
    {
        var prop = SelectedProp();
        if (prop == null)
            return;

        // The four face texts travel in fields B to E in the order left, right, front, back, keyed
        // by the prop id in A.
        Send(PacketType.Gm, new GmRequest
        {
            Op = "signdesc",
            A = prop.Id,
            B = _signLeft,
            C = _signRight,
            D = _signFront,
            E = _signBack,
        }, true);
        _signEditorOpen = false;
        _focus = -1;
    }

    private void AddSignHoverTip()
    {
        // No sign tip is shown while the pointer is over a hit element of _hot.
        if (_hot.Count > 0 && Hit(_hot).Length > 0)
            return;

        if (!ViewRay(out var origin, out var target))
            return;

        var delta = target - origin;
        var length = delta.Length();
        if (length < 0.001f)
            return;

        var dir = delta / length;
        var best = 80f;
        var direction = "";
        var description = "";

        foreach (var prop in WorldGen.Zone.Props)
        {
            if (prop.Kind is not ("sign" or "sign_post_2" or "sign_post_3"))
                continue;

            PropAxes.Of(prop, out var ax, out var ay, out var az);
            var ground = WorldGen.Height(prop.X, prop.Z) + prop.Y;
            var cy = MathF.Cos(prop.Yaw);
            var sy = MathF.Sin(prop.Yaw);
            var dx = origin.X - prop.X;
            var dz = origin.Z - prop.Z;
            // The ray is moved into the sign's unscaled local frame by rotating it by the yaw and
            // dividing by each axis scale. The unit-sized face boxes below therefore fit signs of
            // any scale.
            var localOrigin = new Vector3(
                (dx * cy - dz * sy) / ax,
                (origin.Y - ground) / ay,
                (dx * sy + dz * cy) / az);
            var localDir = new Vector3(
                (dir.X * cy - dir.Z * sy) / ax,
                dir.Y / ay,
                (dir.X * sy + dir.Z * cy) / az);

            void Check(string name, float axisX, float axisZ, string text)
            {
                // Each face is a board from 0.08 to 0.98 out along its arm and 0.98 to 1.38 high.
                // The other horizontal axis is a thin ±0.10 span. For example, axisX = -1 gives x
                // in [-0.98, -0.08].
                var min = new Vector3(axisX < 0 ? -0.98f : axisX > 0 ? 0.08f : -0.10f,
                    0.98f, axisZ < 0 ? -0.98f : axisZ > 0 ? 0.08f : -0.10f);
                var max = new Vector3(axisX < 0 ? -0.08f : axisX > 0 ? 0.98f : 0.10f,
                    1.38f, axisZ < 0 ? -0.08f : axisZ > 0 ? 0.98f : 0.10f);
                if (RayAabb(localOrigin, localDir, min, max, out var t) && t < best)
                {
                    best = t;
                    direction = name;
                    description = text;
                }
            }

            // A plain "sign" has only a front face, "sign_post_2" adds left and right faces, and
            // "sign_post_3" adds a back face.
            if (prop.Kind == "sign")
            {
                Check("Front", 0, 1, prop.SignFront);
            }
            else
            {
                Check("Left", -1, 0, prop.SignLeft);
                Check("Right", 1, 0, prop.SignRight);
                Check("Front", 0, 1, prop.SignFront);
                if (prop.Kind == "sign_post_3")
                    Check("Back", 0, -1, prop.SignBack);
            }
        }

        if (direction.Length == 0)
            return;

        // A hovered face with empty text still shows a placeholder line, so the hover is always
        // visible.
        AddSignTooltipText(description.Length == 0 ? "No description set." : description);
    }

    private void AddSignTooltipText(string text)
    {
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            // Words are greedily wrapped at 320 px at scale 1. A word that alone exceeds 320 still
            // gets its own line, because the break only happens once the line already holds text.
            if (line.Length > 0 && _renderer.TextWidth(candidate, 1f) > 320f)
            {
                TipLines.Add(_tip, (line, Ink));
                line = word;
            }
            else
            {
                line = candidate;
            }
        }

        if (line.Length > 0)
            TipLines.Add(_tip, (line, Ink));
    }

    /// <summary>
    /// Tooltip for hovering a dungeon gate: the gate's own label, else the name
    /// of its dungeon. Shows nothing when another tooltip is already set.
    /// </summary>
    private void AddDungeonGateHoverTip()
    {
        if (_tip.Count > 0)
            return;

        if (_hot.Count > 0 && Hit(_hot).Length > 0)
            return;

        if (!ViewRay(out var origin, out var target))
            return;

        var delta = target - origin;
        var length = delta.Length();
        if (length < 0.001f)
            return;

        var dir = delta / length;
        PropDef? hit = null;
        float best = 80f;

        foreach (var prop in WorldGen.Zone.Props)
        {
            if (prop.Kind is not ("dungeon_entrance" or "dungeon_return"))
                continue;
            if (RayDungeonGate(prop, origin, dir, out var t) && t < best)
            {
                best = t;
                hit = prop;
            }
        }

        if (hit == null)
            return;

        // The gate's target dungeon is in pieces["dungeon"]; a return gate
        // falls back to the current zone.
        var id = hit.Pieces != null && hit.Pieces.TryGetValue("dungeon", out var raw)
            ? raw : "";
        // A return gate with no target of its own shows the current zone.
        if (id.Length == 0 && hit.Kind == "dungeon_return")
            id = _zoneId;
        var label = (hit.Texture ?? "").Trim();
        // A label that is empty or starts with "tex_" (any case) is replaced by the matching
        // dungeon's name. If no name is found, the id is shown, or "Unknown" when the id is empty.
        if (label.Length == 0 || label.StartsWith("tex_", StringComparison.OrdinalIgnoreCase))
            label = _dungeons.FirstOrDefault(d => d.Id.Equals(id,
                StringComparison.OrdinalIgnoreCase))?.Name ?? "";
        if (label.Length == 0)
            label = id.Length > 0 ? id : "Unknown";

        // Return gates and entrance gates use different name colours.
        var nameColor = hit.Kind == "dungeon_return"
            ? new Vector4(0.75f, 0.88f, 1.00f, 1f)
            : new Vector4(0.78f, 0.5f, 1f, 1f);
        TipLines.Add(_tip, ("Dungeon", Ink));
        TipLines.Add(_tip, (label, nameColor));
    }

    private static bool RayDungeonGate(PropDef prop, Vector3 origin, Vector3 dir, out float t)
    {
        PropAxes.Of(prop, out var ax, out var ay, out var az);
        var ground = WorldGen.Height(prop.X, prop.Z) + prop.Y;
        var cy = MathF.Cos(prop.Yaw);
        var sy = MathF.Sin(prop.Yaw);
        var dx = origin.X - prop.X;
        var dz = origin.Z - prop.Z;
        var lo = new Vector3(
            (dx * cy - dz * sy) / ax,
            (origin.Y - ground) / ay,
            (dx * sy + dz * cy) / az);
        var ld = new Vector3(
            (dir.X * cy - dir.Z * sy) / ax,
            dir.Y / ay,
            (dir.X * sy + dir.Z * cy) / az);
        // The gate box is 3 wide, 2.8 tall and 1.2 deep in the gate's scaled, yawed local frame,
        // built the same way as the sign test.
        var min = new Vector3(-1.5f, 0f, -0.6f);
        var max = new Vector3(1.5f, 2.8f, 0.6f);
        return RayAabb(lo, ld, min, max, out t);
    }

    /// <summary>Profession node tooltip: requirement and what the player's skill allows.</summary>
    private void AddProfessionNodeHoverTip()
    {
        if (_localPlayer == null)
            return;
        if (_tip.Count > 0)
            return;

        if (_hot.Count > 0 && Hit(_hot).Length > 0)
            return;

        if (!ViewRay(out var origin, out var target))
            return;

        var delta = target - origin;
        var length = delta.Length();
        if (length < 0.001f)
            return;

        var dir = delta / length;
        ProfessionNodeDef? node = null;
        var best = 80f;
        foreach (var n in WorldGen.Zone.ProfessionNodes)
        {
            // Nodes whose id is in _professionHidden cannot be hovered.
            if (_professionHidden.Contains(n.Id))
                continue;
            if (RayProfessionNode(n, origin, dir, out var t) && t < best)
            {
                best = t;
                node = n;
            }
        }

        if (node == null)
            return;

        var prof = _localPlayer.Professions.FirstOrDefault(p =>
            p.Id.Equals(node.Profession, StringComparison.OrdinalIgnoreCase));
        // A profession the player has not learned counts as skill 0, and canWork also requires the
        // profession to be learned.
        var skill = prof?.Skill ?? 0;
        var canWork = prof != null && skill >= node.SkillReq;
        // A skill-up is shown as possible when SkillUp.Chance is above zero for the thresholds
        // req, req+5 and req+10. For example, with req 50 the thresholds are 50, 55 and 60.
        var skillUp = canWork && SkillUp.Chance(skill, node.SkillReq,
            node.SkillReq + 5, node.SkillReq + 10) > 0f;

        // Red means unlearned or too low, yellow means workable with a skill-up chance, and green
        // means workable with no gain.
        var reqColor = prof == null || skill < node.SkillReq
            ? new Vector4(0.95f, 0.35f, 0.3f, 1f)
            : skillUp
                ? new Vector4(1f, 0.9f, 0.3f, 1f)
                : new Vector4(0.4f, 0.9f, 0.4f, 1f);
        var action = node.Kind == "herb" ? "pick" : "mine";

        TipLines.Add(_tip, (node.Name, Ink));
        TipLines.Add(_tip, ($"Requires {Professions.Name(node.Profession)} {node.SkillReq}",
            reqColor));
        TipLines.Add(_tip, (
            prof == null ? "You have not learned this profession."
            : skill < node.SkillReq ? "Your skill is too low to " + action + " this."
            : skillUp ? "You can " + action + " this, with a chance to skill up."
            : "You can " + action + " this. No skill gain.",
            Dim));
    }

    /// <summary>When a town clock is hovered, tooltip shows live town time. Always HH:mm.</summary>
    private void AddTownClockHoverTip()
    {
        if (_tip.Count > 0)
            return;

        if (_hot.Count > 0 && Hit(_hot).Length > 0)
            return;

        if (!ViewRay(out var origin, out var target))
            return;

        var delta = target - origin;
        var length = delta.Length();
        if (length < 0.001f)
            return;

        var dir = delta / length;
        PropDef? hit = null;
        var best = 80f;
        foreach (var prop in WorldGen.Zone.Props)
        {
            // Clock props are matched by kind without regard to case, and the nearest hit is used.
            if (!prop.Kind.Equals("townclock", StringComparison.OrdinalIgnoreCase))
                continue;
            if (RayProp(prop, origin, dir, out var t) && t < best)
            {
                best = t;
                hit = prop;
            }
        }

        if (hit == null)
            return;

        TipLines.Add(_tip, ("Town clock", Gold));
        // Zones flagged by _dayIsDungeon show the heading and a note, with no time.
        if (_dayIsDungeon)
        {
            TipLines.Add(_tip, ("The clock does not run here.", Dim));
            return;
        }
        var (h, m) = WorldGen.ClockTime(_dayClock, _dayMinutes, _nightMinutes, _fadeMinutes);
        // Hour and minute are zero-padded, so 7 and 5 display as "07:05".
        TipLines.Add(_tip, ($"{h:00}:{m:00}", Ink));
    }
}
