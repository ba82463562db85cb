// Stand-in for the game server: the world builder's edits (placing, erasing, ground, shapes, select
// and transform, skins, signs, textures), each applied plainly to the zone the builder stands in.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    private void RegisterWorldEdits(Action<string, byte, Action<Session, GmRequest>> op)
    {
        op("building", AccountRanks.Builder, PlaceBuilding);
        op("prop", AccountRanks.Builder, PlaceProp);
        op("gather", AccountRanks.Builder, PlaceGather);
        op("workstation", AccountRanks.Builder, PlaceWorkstation);
        op("pnode", AccountRanks.Builder, PlaceNode);
        op("erase", AccountRanks.Builder, Erase);
        op("terrain", AccountRanks.Builder, Paint);
        op("terrainfill", AccountRanks.Builder, Fill);
        op("flat", AccountRanks.Builder, Flat);
        op("lake", AccountRanks.Builder, Lake);
        op("xform", AccountRanks.Builder, Transform);
        op("skin", AccountRanks.Builder, Skin);
        op("signdesc", AccountRanks.Builder, SignText);
        op("mktex", AccountRanks.Builder, MakeTexture);
    }

    /// <summary>False (after telling the builder) when x, z lies off the map.</summary>
    private bool OnMap(Session s, ZoneDef zone, float x, float z)
    {
        if (x >= 0f && z >= 0f && x <= zone.Size && z <= zone.Size) return true;
        Reply(s, $"({x:0}, {z:0}) is off the map.", false);
        return false;
    }

    /// <summary>Sends one changed prop to everyone in its zone (the client applies PropStamp in place).</summary>
    private void PropChanged(Session s, ZoneDef zone, PropDef prop, bool removed, string text)
    {
        zone.EditSequence++;
        zone.PropRevision++;
        string zoneId = ZoneIdOf(zone);
        var stamp = new PropStampDto { ZoneId = zoneId, Prop = PropWire.ToDto(prop), Remove = removed };
        foreach (var o in InWorld.Where(o => ZoneOf(o) == zone).ToList()) Send(o, PacketType.PropStamp, stamp);
        Reply(s, text);
    }

    private void PlaceBuilding(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        if (!OnMap(s, zone, r.X, r.Z)) return;
        string kind = (r.A ?? "").Trim();
        BuildingDef b;
        if (kind == "wall")
            b = new BuildingDef { Kind = "wall", W = Math.Clamp(F(r.C, 4f), 1f, 48f), D = 0.5f, H = 2.8f, Color = new[] { 0.62f, 0.6f, 0.56f }, Roof = new[] { 0.45f, 0.43f, 0.4f } };
        else if (BuildingStyle.TryGet(kind, out var style))
            b = new BuildingDef { Kind = style.Kind, W = style.W, D = style.D, H = style.H, Color = new[] { style.R, style.G, style.B }, Roof = new[] { style.Rr, style.Rg, style.Rb } };
        else { Reply(s, $"No building kind \"{kind}\".", false); return; }
        b.Id = FreeId(kind, id => zone.Buildings.Any(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)));
        b.X = r.X; b.Z = r.Z; b.Yaw = F(r.B); b.Y = F(r.D);
        Remember(zone);
        zone.Buildings.Add(b);
        Changed(s, zone, $"Placed {kind} at ({r.X:0}, {r.Z:0}).");
    }

    private void PlaceProp(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string kind = (r.A ?? "").Trim();
        if (!PropKinds.All.Contains(kind)) { Reply(s, $"No prop kind \"{kind}\".", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        // C is "scale" or "scale|height above the ground".
        var c = Fields(r.C, 2);
        var prop = new PropDef
        {
            Id = FreeId(kind, id => zone.Props.Any(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))),
            Kind = kind, X = r.X, Z = r.Z, Yaw = F(r.B), Scale = Math.Clamp(F(c[0], 1f), 0.1f, 8f), Y = F(c[1]),
        };
        Remember(zone);
        zone.Props.Add(prop);
        PropChanged(s, zone, prop, false, $"Placed {kind} at ({r.X:0}, {r.Z:0}).");
    }

    private void PlaceGather(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string kind = (r.A ?? "").Trim();
        if (!GatherKinds.Is(kind)) { Reply(s, $"No collectible kind \"{kind}\".", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        // The item a kind gives: what that kind already gives in this zone, else the item of its name.
        string item = zone.Gathers.FirstOrDefault(g => g.Kind == kind && g.ItemId.Length > 0)?.ItemId
            ?? (Content.Items.ContainsKey(kind) ? kind : "");
        Remember(zone);
        zone.Gathers.Add(new GatherDef
        {
            Id = FreeId(kind, id => zone.Gathers.Any(g => g.Id.Equals(id, StringComparison.OrdinalIgnoreCase))),
            Kind = kind, ItemId = item, X = r.X, Z = r.Z, Yaw = F(r.B),
        });
        Changed(s, zone, $"Placed {kind} at ({r.X:0}, {r.Z:0}).");
    }

    private void PlaceWorkstation(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string kind = (r.A ?? "").Trim();
        if (!Workstations.IsKind(kind)) { Reply(s, $"No workstation kind \"{kind}\".", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        Remember(zone);
        zone.Workstations.Add(new WorkstationDef
        {
            Id = FreeId(kind, id => zone.Workstations.Any(w => w.Id.Equals(id, StringComparison.OrdinalIgnoreCase))),
            Kind = kind, X = r.X, Z = r.Z, Yaw = F(r.B), Radius = r.N > 0 ? r.N : 3f,
        });
        Changed(s, zone, $"Placed {kind} at ({r.X:0}, {r.Z:0}).");
    }

    private void PlaceNode(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        var tier = ProfessionNodes.Find(r.A ?? "");
        if (tier == null) { Reply(s, $"No profession node \"{r.A}\".", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        Remember(zone);
        zone.ProfessionNodes.Add(new ProfessionNodeDef
        {
            Id = FreeId(tier.Id, id => zone.ProfessionNodes.Any(n => n.Id.Equals(id, StringComparison.OrdinalIgnoreCase))),
            Name = tier.Name, Kind = tier.Kind, Profession = tier.Profession, ItemId = tier.ItemId, SkillReq = tier.SkillReq,
            X = r.X, Z = r.Z, Yaw = F(r.B),
        });
        Changed(s, zone, $"Placed {tier.Name} at ({r.X:0}, {r.Z:0}).");
    }

    /// <summary>Removes the nearest placed thing within reach of x, z (a building when x, z is inside or beside it).</summary>
    private void Erase(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        float Dist(float x, float z) => MathF.Sqrt((x - r.X) * (x - r.X) + (z - r.Z) * (z - r.Z));
        var near = new List<(float d, Action remove, string name, PropDef prop)>();
        foreach (var b in zone.Buildings) near.Add((Dist(b.X, b.Z) - Math.Max(b.W, b.D) * 0.5f, () => zone.Buildings.Remove(b), b.Kind, null));
        foreach (var p in zone.Props) near.Add((Dist(p.X, p.Z), () => zone.Props.Remove(p), p.Kind, p));
        foreach (var g in zone.Gathers) near.Add((Dist(g.X, g.Z), () => zone.Gathers.Remove(g), g.Kind, null));
        foreach (var w in zone.Workstations) near.Add((Dist(w.X, w.Z), () => zone.Workstations.Remove(w), w.Kind, null));
        foreach (var n in zone.ProfessionNodes) near.Add((Dist(n.X, n.Z), () => zone.ProfessionNodes.Remove(n), n.Name, null));
        var hit = near.Where(h => h.d < 2.5f).OrderBy(h => h.d).FirstOrDefault();
        if (hit.remove == null) { Reply(s, "Nothing here to erase.", false); return; }
        Remember(zone);
        hit.remove();
        if (hit.prop != null) PropChanged(s, zone, hit.prop, true, $"Erased {hit.name}.");
        else Changed(s, zone, $"Erased {hit.name}.");
    }

    private static TerrainDto ToDto(TerrainEdit e) => new()
    {
        Kind = e.Kind, Shape = e.Shape, X = e.X, Z = e.Z, X2 = e.X2, Z2 = e.Z2, Radius = e.Radius, Amount = e.Amount,
        Yaw = e.Yaw, Order = e.Order, Opacity = e.Opacity, Target = e.Target,
    };

    /// <summary>Adds a ground stroke to the zone and stamps it on every client there.</summary>
    private void Stamp(Session s, ZoneDef zone, TerrainEdit edit, string text)
    {
        edit.Order = zone.Terrain.Count == 0 ? 1 : zone.Terrain.Max(t => t.Order) + 1;
        Remember(zone);
        zone.Terrain.Add(edit);
        zone.EditSequence++;
        var dto = ToDto(edit);
        foreach (var o in InWorld.Where(o => ZoneOf(o) == zone).ToList()) Send(o, PacketType.TerrainStamp, dto);
        if (text.Length > 0) Reply(s, text);
    }

    private void Paint(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string kind = (r.A ?? "").Trim();
        if (!TerrainKinds.IsTerrainKind(kind) && kind != "water") { Reply(s, $"No ground kind \"{kind}\".", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        // B: radius|lift|shape|x2|z2|yaw|opacity; a disc is the empty shape.
        var b = Fields(r.B, 7);
        string shape = b[2] is "box" or "line" ? b[2] : "";
        Stamp(s, zone, new TerrainEdit
        {
            Kind = kind, Shape = shape, X = r.X, Z = r.Z, X2 = F(b[3]), Z2 = F(b[4]), Radius = Math.Max(0.4f, F(b[0], 2f)),
            Amount = F(b[1], 1f), Yaw = F(b[5]), Opacity = Math.Clamp(F(b[6], 1f), 0.05f, 1f),
        }, "");
    }

    /// <summary>
    /// Repaints the ground under x, z: the stroke showing there over its own extent (just above it), else the
    /// land band (biome) there, else the whole map, beneath every stroke, so painted patches stay.
    /// </summary>
    private void Fill(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string kind = (r.A ?? "").Trim();
        if (!TerrainKinds.IsSolid(kind)) { Reply(s, "Pick a solid ground paint first.", false); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        WorldGen.SetZone(zone);
        var fill = new TerrainEdit { Kind = kind, Opacity = Math.Clamp(F(r.B, 1f), 0.05f, 1f) };
        int at = 0;
        string what;
        if (WorldGen.TopPaintAt(r.X, r.Z, out var top))
        {
            (fill.Shape, fill.X, fill.Z, fill.X2, fill.Z2, fill.Radius, fill.Yaw, fill.Order) = (top.Shape, top.X, top.Z, top.X2, top.Z2, top.Radius, top.Yaw, top.Order);
            at = zone.Terrain.IndexOf(top) + 1;
            what = TerrainKinds.Label(top.Kind).ToLowerInvariant() + " patch";
        }
        else
        {
            var biome = WorldGen.BiomeAt(r.X, r.Z);
            if (biome != null) (fill.X, fill.Z, fill.Radius, what) = (biome.X, biome.Z, biome.Radius, biome.Name);
            else (fill.Shape, fill.X, fill.Z, fill.Radius, what) = ("box", zone.Size * 0.5f, zone.Size * 0.5f, zone.Size * 0.5f, "the map");
            fill.Order = zone.Terrain.Count == 0 ? 0 : zone.Terrain.Min(t => t.Order) - 1;
        }
        Remember(zone);
        zone.Terrain.Insert(at, fill);
        Changed(s, zone, $"Filled {what} with {kind}.");
    }

    private void Flat(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        if (!OnMap(s, zone, r.X, r.Z)) return;
        // B: depth|width|yaw|height.
        var b = Fields(r.B, 4);
        Remember(zone);
        zone.Flats.Add(new FlatStamp
        {
            X = r.X, Z = r.Z, D = Math.Max(1f, F(b[0], 8f)), W = Math.Max(1f, F(b[1], 8f)), Yaw = F(b[2]), Height = F(b[3]),
            Order = zone.Flats.Count == 0 ? 1 : zone.Flats.Max(f => f.Order) + 1,
        });
        Changed(s, zone, $"Flattened ground at ({r.X:0}, {r.Z:0}).");
    }

    private void Lake(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        if (!OnMap(s, zone, r.X, r.Z)) return;
        // B: depth|width|yaw|surface at one end|at the other.
        var b = Fields(r.B, 5);
        Remember(zone);
        zone.Waters.Add(new WaterBody
        {
            Kind = "lake", X = r.X, Z = r.Z, D = Math.Max(2f, F(b[0], 6f)), W = Math.Max(2f, F(b[1], 6f)), Yaw = F(b[2]),
            Surface0 = F(b[3]), Surface1 = F(b[4], F(b[3])), Depth = 3f,
        });
        Changed(s, zone, $"Water laid at ({r.X:0}, {r.Z:0}).");
    }

    /// <summary>Select and transform: N 0 applies the pose, 1 duplicates, 2 deletes. A names the row (or "build" / "water", found by B's old spot).</summary>
    private void Transform(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string id = r.A ?? "";
        if (id == "build") { TransformBuilding(s, zone, r); return; }
        if (id == "water") { TransformWater(s, zone, r); return; }
        if (!OnMap(s, zone, r.X, r.Z)) return;
        var c = Fields(r.C, 4);
        bool Is(string rowId) => rowId.Equals(id, StringComparison.OrdinalIgnoreCase);
        Remember(zone);
        if (zone.Props.FirstOrDefault(p => Is(p.Id)) is { } prop)
        {
            if (r.N == 2) { zone.Props.Remove(prop); PropChanged(s, zone, prop, true, $"Deleted {prop.Kind}."); return; }
            var target = prop;
            if (r.N == 1)
            {
                target = PropWire.FromDto(PropWire.ToDto(prop));
                target.Range = prop.Range;
                target.Id = FreeId(prop.Kind, x => zone.Props.Any(p => p.Id.Equals(x, StringComparison.OrdinalIgnoreCase)));
                zone.Props.Add(target);
            }
            target.X = r.X + (r.N == 1 ? 2f : 0f); target.Z = r.Z; target.Yaw = F(r.B); target.Y = F(r.D);
            (target.Scale, target.Sx, target.Sy, target.Sz) = (F(c[0], 1f), F(c[1], 1f), F(c[2], 1f), F(c[3], 1f));
            target.ModelPath = (r.ModelPath ?? "").Trim();
            if (target.Kind == "portal" && r.E.Trim().Length > 0) target.Texture = r.E.Trim();
            if (r.F.Length > 0) { var lit = Fields(r.F, 2); target.Range = F(lit[0]); target.Bright = F(lit[1]); }
            if (target.Kind is "dungeon_entrance" or "dungeon_return")
            {
                if (r.H.Length > 0) target.Pieces["dungeon"] = r.H; else target.Pieces.Remove("dungeon");
            }
            PropChanged(s, zone, target, false, r.N == 1 ? $"Copied {prop.Kind}." : $"Moved {prop.Kind}.");
            return;
        }
        // Collectibles, nodes and stations share the pose fields.
        object row = zone.Gathers.FirstOrDefault(g => Is(g.Id)) ?? (object)zone.ProfessionNodes.FirstOrDefault(n => Is(n.Id))
            ?? zone.Workstations.FirstOrDefault(w => Is(w.Id));
        if (row == null) { _undo.Pop(); Reply(s, $"Nothing named {id} here.", false); return; }
        float dx = r.N == 1 ? 2f : 0f;
        switch (row)
        {
            case GatherDef g when r.N == 2: zone.Gathers.Remove(g); break;
            case GatherDef g when r.N == 1: zone.Gathers.Add(new GatherDef { Id = FreeId(g.Kind, x => zone.Gathers.Any(o => Is2(o.Id, x))), Kind = g.Kind, ItemId = g.ItemId, Respawn = g.Respawn, X = r.X + dx, Z = r.Z, Y = F(r.D), Yaw = F(r.B) }); break;
            case GatherDef g: (g.X, g.Z, g.Y, g.Yaw) = (r.X, r.Z, F(r.D), F(r.B)); break;
            case ProfessionNodeDef n when r.N == 2: zone.ProfessionNodes.Remove(n); break;
            case ProfessionNodeDef n when r.N == 1:
                zone.ProfessionNodes.Add(new ProfessionNodeDef
                {
                    Id = FreeId(n.Kind, x => zone.ProfessionNodes.Any(o => Is2(o.Id, x))), Name = n.Name, Kind = n.Kind, Profession = n.Profession,
                    ItemId = n.ItemId, SkillReq = n.SkillReq, YieldMin = n.YieldMin, YieldMax = n.YieldMax, Xp = n.Xp, Respawn = n.Respawn,
                    X = r.X + dx, Z = r.Z, Y = F(r.D), Yaw = F(r.B),
                });
                break;
            case ProfessionNodeDef n: (n.X, n.Z, n.Y, n.Yaw) = (r.X, r.Z, F(r.D), F(r.B)); break;
            case WorkstationDef w when r.N == 2: zone.Workstations.Remove(w); break;
            case WorkstationDef w when r.N == 1: zone.Workstations.Add(new WorkstationDef { Id = FreeId(w.Kind, x => zone.Workstations.Any(o => Is2(o.Id, x))), Kind = w.Kind, Radius = w.Radius, X = r.X + dx, Z = r.Z, Y = F(r.D), Yaw = F(r.B) }); break;
            case WorkstationDef w: (w.X, w.Z, w.Y, w.Yaw) = (r.X, r.Z, F(r.D), F(r.B)); break;
        }
        Changed(s, zone, r.N == 2 ? $"Deleted {id}." : r.N == 1 ? $"Copied {id}." : $"Moved {id}.");
    }

    private static bool Is2(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The building standing at B's "x|z" (within 0.35): C yaw, D height, E "w|d|h".</summary>
    private void TransformBuilding(Session s, ZoneDef zone, GmRequest r)
    {
        var home = Fields(r.B, 2);
        float hx = F(home[0]), hz = F(home[1]);
        var b = zone.Buildings.Where(x => MathF.Abs(x.X - hx) <= 0.35f && MathF.Abs(x.Z - hz) <= 0.35f)
            .OrderBy(x => MathF.Abs(x.X - hx) + MathF.Abs(x.Z - hz)).FirstOrDefault();
        if (b == null) { Reply(s, $"No building at ({hx:0.#}, {hz:0.#}).", false); return; }
        if (r.N != 2 && !OnMap(s, zone, r.X, r.Z)) return;
        Remember(zone);
        if (r.N == 2) { zone.Buildings.Remove(b); Changed(s, zone, $"Deleted {b.Kind}."); return; }
        var target = b;
        if (r.N == 1)
        {
            target = new BuildingDef
            {
                Id = FreeId(b.Kind, x => zone.Buildings.Any(o => Is2(o.Id, x))), Kind = b.Kind, Color = b.Color, Roof = b.Roof,
                Texture = b.Texture, Pieces = new Dictionary<string, string>(b.Pieces), PieceTints = new Dictionary<string, float[]>(b.PieceTints),
            };
            zone.Buildings.Add(target);
        }
        var size = Fields(r.E, 3);
        target.X = r.X + (r.N == 1 ? b.W + 1f : 0f); target.Z = r.Z; target.Yaw = F(r.C); target.Y = F(r.D);
        (target.W, target.D, target.H) = (Math.Max(0.2f, F(size[0], b.W)), Math.Max(0.2f, F(size[1], b.D)), Math.Max(0.2f, F(size[2], b.H)));
        target.ModelPath = (r.ModelPath ?? "").Trim();
        Changed(s, zone, r.N == 1 ? $"Copied {b.Kind}." : $"Moved {b.Kind}.");
    }

    /// <summary>The water at B's "x|z": C "w|d|yaw|surface0|surface1|depth|kind".</summary>
    private void TransformWater(Session s, ZoneDef zone, GmRequest r)
    {
        var home = Fields(r.B, 2);
        float hx = F(home[0]), hz = F(home[1]);
        var w = zone.Waters.Where(x => MathF.Abs(x.X - hx) <= 0.35f && MathF.Abs(x.Z - hz) <= 0.35f)
            .OrderBy(x => MathF.Abs(x.X - hx) + MathF.Abs(x.Z - hz)).FirstOrDefault();
        if (w == null) { Reply(s, $"No water at ({hx:0.#}, {hz:0.#}).", false); return; }
        Remember(zone);
        if (r.N == 2) { zone.Waters.Remove(w); Changed(s, zone, "Deleted water."); return; }
        var target = w;
        if (r.N == 1) { target = new WaterBody(); zone.Waters.Add(target); }
        var c = Fields(r.C, 7);
        target.X = r.X + (r.N == 1 ? w.W + 2f : 0f); target.Z = r.Z;
        (target.W, target.D, target.Yaw) = (Math.Max(2f, F(c[0], w.W)), Math.Max(2f, F(c[1], w.D)), F(c[2]));
        (target.Surface0, target.Surface1, target.Depth) = (F(c[3]), F(c[4]), Math.Max(1f, F(c[5], w.Depth)));
        target.Kind = c[6].Length > 0 ? c[6] : w.Kind;
        Changed(s, zone, r.N == 1 ? "Copied water." : "Moved water.");
    }

    /// <summary>A texture (A) onto one piece (B) of a building (C "build", nearest X, Z) or a prop (C its id).</summary>
    private void Skin(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string tex = r.A ?? "", piece = (r.B ?? "").Trim();
        if (piece.Length == 0) { Reply(s, "Drop the texture on a piece.", false); return; }
        if (!zone.Textures.Any(t => Is2(t.Id, tex))) { Reply(s, $"No texture {tex}.", false); return; }
        if (r.C == "build")
        {
            var b = zone.Buildings.OrderBy(x => (x.X - r.X) * (x.X - r.X) + (x.Z - r.Z) * (x.Z - r.Z)).FirstOrDefault();
            if (b == null || MathF.Abs(b.X - r.X) + MathF.Abs(b.Z - r.Z) > 1.5f) { Reply(s, "No building there.", false); return; }
            Remember(zone);
            b.Pieces[piece] = tex;
            Changed(s, zone, $"Skinned the {b.Kind}'s {piece}.");
            return;
        }
        var prop = zone.Props.FirstOrDefault(p => Is2(p.Id, r.C ?? ""));
        if (prop == null) { Reply(s, $"No prop {r.C}.", false); return; }
        Remember(zone);
        prop.Pieces[piece] = tex;
        PropChanged(s, zone, prop, false, $"Skinned the {prop.Kind}'s {piece}.");
    }

    private void SignText(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        var prop = zone.Props.FirstOrDefault(p => Is2(p.Id, r.A ?? ""));
        if (prop == null) { Reply(s, $"No sign {r.A}.", false); return; }
        Remember(zone);
        (prop.SignLeft, prop.SignRight, prop.SignFront, prop.SignBack) = (r.B.Trim(), r.C.Trim(), r.D.Trim(), r.E.Trim());
        PropChanged(s, zone, prop, false, "Sign text saved.");
    }

    /// <summary>A 32x32 texture (D: six hex digits a pixel) saved under its name A; the same name replaces it.</summary>
    private void MakeTexture(Session s, GmRequest r)
    {
        var zone = ZoneOf(s);
        string name = (r.A ?? "").Trim(), hex = r.D ?? "";
        if (name.Length < 2) { Reply(s, "Name the texture first.", false); return; }
        if (hex.Length != 1024 * 6) { Reply(s, "A texture is 32 by 32 pixels.", false); return; }
        var pixels = new int[1024];
        for (int i = 0; i < pixels.Length; i++)
            if (!int.TryParse(hex.Substring(i * 6, 6), System.Globalization.NumberStyles.HexNumber, null, out pixels[i]))
            { Reply(s, "The texture data is not hex.", false); return; }
        Remember(zone);
        var tex = zone.Textures.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (tex == null)
        {
            tex = new TextureDef { Id = FreeId("tex_" + Slug(name), x => zone.Textures.Any(t => Is2(t.Id, x))), Name = name };
            zone.Textures.Add(tex);
        }
        tex.Pixels = pixels;
        Changed(s, zone, $"Saved texture {name}.");
    }
}
