/*
 * Turns the mouse into world positions for placing things and draws a matching translucent preview
 * of the current brush each frame. It also holds small client helpers: network sends, guild
 * requests, clearing input fields, UI hotspot tests, key and mouse queries, worn-gear visuals for
 * the renderer, and log colours. For placement, ViewRay builds a ray through the cursor.
 * TrySignPoint tests that ray against every building face with FaceHit and falls back to
 * GroundPoint when no face is hit. DrawBrushGhost picks one branch by mode and brush, and records
 * the cursor in _haveCursor, _cursorX and _cursorZ. WearPaints reads the equipment through
 * PaintOf, ModelOf and Equipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>A brush sign takes its height from the building face on the cursor side;
    /// with no face under the cursor it sits on the ground.</summary>
    private bool TrySignPoint(out float wx, out float wz, out float lift, out float yaw)
    {
        // All outputs are zeroed first so a false return still leaves them set; the yaw defaults
        // to the current placement yaw, which stays in use for a ground sign.
        wx = wz = lift = 0;
        yaw = YawNow();
        // A view-projection that cannot be inverted gives no ray, so there is no sign point.
        if (!ViewRay(out var origin, out var far)) return false;
        var delta = far - origin;
        // The ray runs from 0 at origin to 1 at far, so best starts at the segment's end; each
        // nearer face hit lowers it, and the closest face across all buildings wins.
        var best = 1f;
        var hit = false;
        foreach (var building in WorldGen.Zone.Buildings)
        {
            if (!FaceHit(building, origin, delta, out var t, out var found, out var along) || t >= best) continue;
            best = t; wx = found.X; wz = found.Z;
            // Lift is the hit's height above the terrain there: a hit at y 7.5 over ground at 5
            // gives lift 2.5.
            lift = found.Y - WorldGen.Height(found.X, found.Z);
            // The face's outward yaw replaces the placement yaw so the sign turns to face out from
            // the wall.
            yaw = along;
            hit = true;
        }
        if (hit)
        {
            // The nudge can raise or lower a wall-mounted sign, but the lift stays within
            // 0.2 to 12.
            lift = Math.Clamp(lift + _signNudge, 0.2f, 12);
            // A face hit within 2 units of any zone edge is refused even though the outputs are
            // filled: with Size 256, wx 1.5 or wx 254.5 returns false.
            return wx > 2f && wz > 2f && wx < WorldGen.Zone.Size - 2 && wz < WorldGen.Zone.Size - 2;
        }
        // With no face under the cursor, the sign falls back to the ground point, and it fails if
        // the ray misses the ground.
        if (!GroundPoint(out wx, out wz)) return false;
        SnapPlace(ref wx, ref wz);
        // On the ground a negative nudge cannot sink the sign: a nudge of -3 gives lift 0 and a
        // nudge of 15 gives 12.
        lift = Math.Clamp(Math.Max(0, _signNudge), 0, 12);
        return true;
    }

    /// <summary>The view pushed through the inverse camera matrices — the ray the mouse
    /// casts into the world.</summary>
    private bool ViewRay(out Vector3 origin, out Vector3 far)
    {
        // Both points start at zero so a failed inversion returns with defined outputs.
        var viewSpace = default(Vector3); far = viewSpace; origin = viewSpace;
        if (!Matrix4x4.Invert(_renderer.ViewProj, out var inverse)) return false;
        // The cursor maps to normalised device x from -1 to 1; at width 800, mouse x 600 gives
        // 0.5. Max(1, ...) keeps a zero-width framebuffer from dividing by zero.
        var nx = _mousePos.X / Math.Max(1, _fbW) * 2 - 1;
        // Screen y grows downward, so it is flipped: mouse y 0 gives +1 and the bottom edge gives
        // -1.
        var ny = 1 - _mousePos.Y / Math.Max(1, _fbH) * 2;
        // The points at depth 0 and depth 1 bound the segment that callers take as delta = far -
        // origin, and both unprojections must succeed.
        return Unproject(inverse, nx, ny, 0, out origin) && Unproject(inverse, nx, ny, 1, out far);
    }

    /// <summary>Tests the ray against a building's four vertical faces in its own frame;
    /// the nearest face wins and its outward yaw comes back with the hit.</summary>
    private static bool FaceHit(BuildingDef building, Vector3 origin, Vector3 delta,
        out float t, out Vector3 hit, out float faceYaw)
    {
        // These are the no-hit results; t stays 1 and the yaw stays the building's own yaw unless
        // a face is accepted.
        t = 1; hit = default;
        faceYaw = building.Yaw;
        var c = MathF.Cos(building.Yaw);
        var s = MathF.Sin(building.Yaw);
        // The base is the terrain height under the building's centre plus its own Y offset; ray
        // heights are measured from here.
        var baseY = WorldGen.Height(building.X, building.Z) + building.Y;
        var dx0 = origin.X - building.X;
        var dz0 = origin.Z - building.Z;
        // Walls use the opposite rotation from other buildings, so each transform below picks its
        // branch by this flag.
        var standing = building.Kind == "wall";
        // The ray origin is moved into the building's frame, first by translation and then by
        // rotation; at yaw 0, c is 1 and s is 0, so lx and lz equal the plain offsets.
        var lx = standing ? dx0 * c + dz0 * s : dx0 * c - dz0 * s;
        var lz = standing ? -dx0 * s + dz0 * c : dx0 * s + dz0 * c;
        var ly = origin.Y - baseY;
        // The direction gets the same rotation but no translation, so lx + vx·k traces the ray in
        // local space.
        var vx = standing ? delta.X * c + delta.Z * s : delta.X * c - delta.Z * s;
        var vz = standing ? -delta.X * s + delta.Z * c : delta.X * s + delta.Z * c;
        var vy = delta.Y;
        // The four faces lie at ±hx and ±hz, half the width and the depth.
        var hx = building.W * 0.5f;
        var hz = building.D * 0.5f;

        // These locals are captured by Plane so that across its four calls only the nearest
        // accepted face survives.
        var best = float.MaxValue;
        var any = false;
        var yawOut = building.Yaw;
        var hitOut = default(Vector3);
        var tOut = 1f;
        // Plane takes a face's coordinate on one local axis, the ray's start and direction on that
        // axis, which other axis bounds the face, and the face's outward yaw.
        void Plane(float plane, float axis, float dir, bool alongZ, float outward)
        {
            // A ray nearly parallel to the face never reaches it, and the test avoids dividing by
            // almost zero.
            if (MathF.Abs(dir) < 0.0001f) return;
            // k is the fraction of the segment at which the ray reaches the plane: with lz -10, vz
            // 20 and a face at 3, k is 0.65.
            var k = (plane - axis) / dir;
            // Hits at the very ends of the segment (outside 0.02 to 0.98) and hits no nearer than
            // the best so far are dropped.
            if (k < 0.02f || k > 0.98f || k >= best) return;
            var px = lx + vx * k;
            var py = ly + vy * k;
            var pz = lz + vz * k;
            // The hit must lie between 0.25 above the base and 0.2 above the building's height.
            if (py < 0.25f || py > building.H + 0.2f) return;
            // A z-face spans x and an x-face spans z, so the other coordinate is checked against
            // its half-extent with 0.15 of slack.
            if (alongZ
                    ? MathF.Abs(px) > hx + 0.15f
                    : MathF.Abs(pz) > hz + 0.15f) return;
            best = k; yawOut = outward;
            // Rotate the local hit back to world space, using the inverse of whichever
            // transform was applied above.
            var wx = building.X + (standing ? px * c - pz * s : px * c + pz * s);
            var wz = building.Z + (standing ? px * s + pz * c : -px * s + pz * c);
            // The hit is pushed 0.2 outward along the face's yaw so a sign sits just off the
            // surface instead of inside it.
            hitOut = new Vector3(wx + MathF.Sin(outward) * 0.2f, baseY + py,
                                 wz + MathF.Cos(outward) * 0.2f);
            tOut = k; any = true;
        }
        // Four faces are tested: the +z face keeps the building's yaw, -z adds a half turn, and
        // the x faces add ±quarter turns. On an exact tie the earlier face stays, because k >=
        // best is rejected.
        Plane(hz, lz, vz, true, building.Yaw);
        Plane(-hz, lz, vz, true, building.Yaw + MathF.PI);
        Plane(hx, lx, vx, false, building.Yaw + MathF.PI * 0.5f);
        Plane(-hx, lx, vx, false, building.Yaw - MathF.PI * 0.5f);
        faceYaw = yawOut;
        hit = hitOut;
        t = tOut;
        return any;
    }

    /// <summary>Every placement mode ships as a translucent ghost at the cursor — held back
    /// only while an open page covers it — so the build overlay keeps showing what a click
    /// drops, wall-drag span included; ground brushes draw their footprint; everything
    /// else gets a cursor ring.</summary>
    private void DrawBrushGhost()
    {
        // Select mode shows only a plain ring at the ground point.
        if (_selectMode)
        {
            // A non-empty hotspot id means the cursor is over UI, so the preview is hidden and the
            // cursor is cleared.
            if (Hit(_prevHot).Length > 0 || !GroundPoint(out var sx, out var sz)) { _haveCursor = false; return; }
            _haveCursor = true; _cursorX = sx; _cursorZ = sz;
            _renderer.DrawRing(sx, sz, new Vector3(0.85f, 0.9f, 0.95f), 0);
            return;
        }
        // Shop signs go through TrySignPoint, so their preview can hang on a building face at the
        // lift it found.
        if (IsShopSign())
        {
            if (Hit(_prevHot).Length > 0 || !TrySignPoint(out var kx, out var kz, out var ky, out var kyaw))
            { _haveCursor = false; return; }
            _haveCursor = true; _cursorX = kx; _cursorZ = kz;
            _renderer.DrawPropGhost(new PropDef { Kind = _brush, X = kx, Z = kz, Yaw = kyaw, Scale = 1, Y = ky });
            return;
        }
        if (Hit(_prevHot).Length > 0 || !GroundPoint(out var wx, out var wz)) { _haveCursor = false; return; }
        _haveCursor = true; _cursorX = wx; _cursorZ = wz;
        // This colour is shared by the wall previews and the fallback ring.
        var vivid = new Vector3(0.95f, 0.82f, 0.28f);
        if (IsPickBrush())
        {
            // The pick disc is 0.4 of the brush radius with a floor of 1.2: radius 2 draws 1.2 and
            // radius 5 draws 2.
            _renderer.DrawDisc(wx, wz, MathF.Max(1.2f, _brushRadius * 0.4f), new(0.55f, 0.85f, 0.95f));
            return;
        }
        if (IsFillBrush())
        {
            // The fill disc is 0.6 of the brush radius with a floor of 1.5, tinted by the chosen
            // paint kind.
            _renderer.DrawDisc(wx, wz, MathF.Max(1.5f, _brushRadius * 0.6f), PaintTint(_paintKind));
            return;
        }
        if (IsPaintBrush())
        {
            var tint = PaintTint(PaintKind());
            // During a line drag, the strip is centred between the drag start and the cursor and
            // turned by Atan2(px, pz). Its length is at least one brush diameter: a start at
            // (0,0), cursor at (0,10) and radius 2 give centre (0,5), width 4 and length 10.
            if (_groundShape == "line" && _shapeDrag)
            {
                var px = wx - _shapeX; var pz = wz - _shapeZ;
                var span = MathF.Max(_brushRadius * 2, MathF.Sqrt(px * px + pz * pz));
                _renderer.DrawFootprint((_shapeX + wx) * 0.5f, (_shapeZ + wz) * 0.5f,
                    MathF.Atan2(px, pz), _brushRadius * 2, span, tint);
            }
            else if (_groundShape == "box")
                _renderer.DrawFootprint(wx, wz, _placeYaw, _brushRadius * 2, _brushRadius * 2, tint);
            else
                _renderer.DrawDisc(wx, wz, _brushRadius, tint);
            return;
        }
        if (_brush is "water" or "flat")
        {
            DrawShapeGhost(wx, wz);                   // the footprint a drag would paint
            return;
        }
        // The point is snapped before the support lookup, so TrySupport sees the snapped position.
        SnapPlace(ref wx, ref wz);
        var yaw = YawNow();
        float lift = 0;
        // A support may replace the position and lift; the yaw is replaced only when the item is
        // laid along a face.
        if (TrySupport(out var rx, out var rz, out var rlift, out var rw, out var alongFace))
        {
            wx = rx; wz = rz; lift = rlift;
            if (alongFace) yaw = rw;
            _cursorX = wx; _cursorZ = wz;
        }
        // The plain building brush previews the first entry in BuildingStyle.All, and any other
        // style brush previews its own style.
        if (_brush == "building" || BuildingStyle.TryGet(_brush, out _))
        {
            // The exact geometry the stamp will cut, not a stand-in box: windows, roof,
            // colours and declared size are the preview.
            var styleKey = _brush == "building" ? "house" : _brush;
            var style = BuildingStyle.All[0];
            if (_brush != "building") BuildingStyle.TryGet(styleKey, out style);
            _renderer.DrawBuildingGhost(new BuildingDef
            {
                X = wx, Z = wz, Yaw = yaw, Y = lift,
                W = style.W, D = style.D, H = style.H, Kind = style.Kind,
                Color = [style.R, style.G, style.B],
                Roof = [style.Rr, style.Rg, style.Rb],
            });
        }
        else if (_brush == "wall")
        {
            // An in-progress drag previews the wall it will lay.
            if (_wallDrag && GroundPoint(out var tx, out var tz))
            {
                WallSpan(tx, tz, out var sx, out var sz, out var syaw, out var slen);
                _haveCursor = true; _cursorX = sx; _cursorZ = sz;
                _renderer.DrawWallGhost(sx, sz, syaw, slen, 0.5f, 2.8f, vivid, _placeLift);
            }
            else
            {
                // Snapping rounds the yaw to the nearest quarter turn: 1.2 radians is 0.76 of a
                // quarter, which rounds to 1, giving about 1.571.
                var wyaw = _snap ? MathF.Round(YawNow() / (MathF.PI * 0.5f)) * (MathF.PI * 0.5f) : YawNow();
                // A snapped segment is 4 long and a free one 4.2.
                var side = _snap ? 4f : 4.2f;
                // The centre sits half a segment ahead along the yaw, so the wall starts at the
                // cursor rather than being centred on it.
                var cx = wx + MathF.Cos(wyaw) * side * 0.5f;
                var cz = wz + MathF.Sin(wyaw) * side * 0.5f;
                _renderer.DrawWallGhost(cx, cz, wyaw, side, 0.5f, 2.8f, vivid, lift);
            }
        }
        else if (GatherKinds.Is(_brush))
            _renderer.DrawGatherGhost(new GatherDef { Kind = _brush, X = wx, Z = wz, Yaw = yaw });
        else if (Workstations.IsKind(_brush))
            _renderer.DrawWorkstation(new WorkstationDef { Kind = _brush, X = wx, Z = wz, Yaw = yaw });
        else if (ProfessionNodes.Find(_brush) is { } professionNode)
            _renderer.DrawProfessionNode(new ProfessionNodeDef
            {
                Profession = professionNode.Profession, ItemId = professionNode.ItemId,
                Kind = professionNode.Kind, X = wx, Z = wz, Yaw = yaw
            });
        else if (PropKinds.All.Contains(_brush))
            _renderer.DrawPropGhost(new PropDef
            {
                Kind = _brush, X = wx, Z = wz, Yaw = yaw,
                Scale = _propScale, Y = lift
            });
        else _renderer.DrawRing(wx, wz, _brush == "erase" ? new(0.9f, 0.25f, 0.25f) : vivid, 0);
    }

    private void Send<T>(PacketType type, T value, bool reliable = true)
    {
        // Packets sent while there is no peer or the peer is not connected are dropped without
        // notice.
        if (_peer == null || _peer.ConnectionState != ConnectionState.Connected) return;
        // Reliable packets go ordered on channel 0 and unreliable ones on channel 1, keeping the
        // two streams apart.
        _peer.Send(Packets.Write(type, value), (byte)(reliable ? 0 : 1),
            reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable);
    }

    /// <summary>
    /// Each guild action is one GuildRequest keyed by op, and fields an op does not use go out as
    /// empty strings or zero.
    /// </summary>
    private void SendGuild(string op, string name = "", int rank = 0, int permissions = 0,
        string description = "", string motd = "", int rankIndex = 0)
        => Send(PacketType.GuildRequest, new GuildRequest
        {
            Op = op, Name = name, Rank = rank, Permissions = permissions,
            Description = description, Motd = motd, RankIndex = rankIndex
        });

    /// <summary>
    /// Every bit of the permission must be set: with MyPermissions 0b101, 0b100 passes and 0b110
    /// fails. Not being in a guild always fails.
    /// </summary>
    private bool HasGuildPermission(GuildPermission permission)
        => _guild is { InGuild: true }
           && (_guild.MyPermissions & (int)permission) == (int)permission;

    private void SendGuildBankGold()
    {
        // Text that is not a number, or is zero or negative, is cleared and nothing is sent.
        if (!int.TryParse(_guildBankGold, out var amount) || amount <= 0)
        {
            _guildBankGold = "";
            return;
        }
        Send(PacketType.GuildBankGoldRequest, new GuildBankGoldRequest
        {
            Copper = amount,
            Deposit = _guildBankGoldDeposit
        });
        _guildBankGold = "";
        // After a send the field is emptied and text focus is dropped.
        _focus = -1;
    }

    /// <summary>Empties the text behind one input field.</summary>
    private void ClearInput(int field)
    {
        // Field ids are the numbers the input code uses. Some cases also reset a list scroll, so a
        // cleared filter shows its list from the top.
        switch (field)
        {
            case 0: _host = ""; break;
            case 1: _port = ""; break;
            case 2: _user = ""; break;
            case 3: _pass = ""; break;
            case 90: _email = ""; break;
            case 91: _resetCode = ""; break;
            case 4: _charName = ""; break;
            case 62: _partyInvite = ""; break;
            case 100: _guildInviteNameInput = ""; break;
            case 101: _guildMotdField = ""; break;
            case 102: _guildDescField = ""; break;
            case 103: _guildCreateField = ""; break;
            case 104: _guildBankGold = ""; break;
            case 20: _gmFilter = ""; _gmItemScroll = 0; break;
            case 97: _npcFilter = ""; _npcListScroll = 0; break;
            case 21: _gmCount = ""; break;
            case 22: _gmAccount = ""; break;
            case 23: _spTemplate = ""; _mobListScroll = 0; break;
            case 24: _spLevel = ""; break;
            case 25: _spCount = ""; break;
            case 26: _spRespawn = ""; break;
            case 27: _spRadius = ""; break;
            case 88: _spXp = ""; break;
            case 28: _npcName = ""; break;
            case 29: _npcTalk = ""; break;
            case 70: _npcPre = ""; break;
            case 71: _npcActive = ""; break;
            case 72: _npcDone = ""; break;
            case 73: _npcAfter = ""; break;
            case 30: _questName = ""; break;
            case 31: _questTarget = ""; break;
            case 32: _questCount = ""; break;
            case 33: _questXp = ""; break;
            case 34: _questGold = ""; break;
            case 228: _questLevel = ""; break;
            case 35: _questDesc = ""; break;
            case 74: _questPre = ""; break;
            case 75: _questActive = ""; break;
            case 76: _questDone = ""; break;
            case 36: _questGive = ""; break;
            case 37: _questTurn = ""; break;
            case 38: _questReward = ""; break;
            case 39: _buildQuery = ""; _buildScroll = 0; break;
            case 49: _portalName = ""; break;
            case 217: _splitAmount = ""; break;
            case 218: _tradeOfferAmount = ""; break;
            case 77: _dayLen = ""; break;
            case 78: _nightLen = ""; break;
            case 79: _fadeLen = ""; break;
            case 80: _lightRange = ""; break;
            case 81: _lightBright = ""; break;
            case 82: _guideReply = ""; break;
            case 83: _gmGold = ""; break;
            case 89: _gmLevel = ""; break;
            case 84: _ticketText = ""; break;
            case 120: _mailTo = ""; break;
            case 121: _mailSubject = ""; break;
            case 122: _mailBody = ""; break;
            case 123: _mailGold = ""; break;
            case 130: _dgName = ""; break;
            case 131: _dgDesc = ""; break;
            case 132: _dgReq = ""; break;
            case 133: _dgRec = ""; break;
            case 134: _dgEntX = ""; break;
            case 135: _dgEntZ = ""; break;
            case 136: _dgRetX = ""; break;
            case 137: _dgRetZ = ""; break;
            case 138: _dgSpawnX = ""; break;
            case 139: _dgSpawnZ = ""; break;
            case 140: _dgRespX = ""; break;
            case 141: _dgRespZ = ""; break;
            case 144: _dgLight = ""; break;
            case 145: _dgTint = ""; break;
            case 146: _dgFog = ""; break;
            case 220: _enemyName = ""; break;
            case 221: _enemyR = ""; break;
            case 222: _enemyG = ""; break;
            case 223: _enemyB = ""; break;
            case 224: _enemyFilter = ""; break;
            case 225: _enemyDebuffChance = ""; break;
            case 226: _enemyDebuffStrength = ""; break;
            case 227: _enemyDebuffDuration = ""; break;
            case 92: _signLeft = ""; break;
            case 93: _signRight = ""; break;
            case 94: _signFront = ""; break;
            case 95: _signBack = ""; break;
            case 40: _forgeName = ""; break;
            case 41: _forgeDamage = ""; break;
            case 42: _forgeArmor = ""; break;
            case 43: _forgeStr = ""; break;
            case 44: _forgeDex = ""; break;
            case 45: _forgeAgi = ""; break;
            case 46: _forgeVit = ""; break;
            case 47: _forgeInt = ""; break;
            case 48: _forgeWis = ""; break;
            case 50: _chat = ""; break;
            case 51: _forgeMagic = ""; break;
            case 52: _forgeCrit = ""; break;
            case 53: _forgeHaste = ""; break;
            case 54: _forgeStrBonus = ""; break;
            case 55: _forgeLevel = ""; break;
            case 56: _forgeCost = ""; break;
            case 57: _forgeSell = ""; break;
            case 58: _texName = ""; break;
            case 59: _mobHp = ""; break;
            case 60: _mobDmg = ""; break;
            case 61: _mobArm = ""; break;
            case 96: _dropSearch = ""; _dropPickScroll = 0; break;
            case 64: _mobGear = ""; break;
            case 85: _mobGoldMin = ""; break;
            case 86: _mobGoldMax = ""; break;
            case 87: _mobGoldChance = ""; break;
            case 65: _shopItem = ""; break;
            case 66: _shopPrice = ""; break;
            case 67: _questReq = ""; break;
            case 68: _regionName = ""; break;
            case 69: _regionRadius = ""; break;
            case 210: _regionWeatherDuration = ""; break;
            // RGB fields hold three entries per colour: field NpcRgbFieldBase + 4 clears entry 4
            // and marks colour 1 as authored. EnsureNpcCustom runs before either array is touched.
            case >= NpcRgbFieldBase and < 278:
                EnsureNpcCustom();
                _npcRgb[field - NpcRgbFieldBase] = "";
                _npcRgbAuthored[(field - NpcRgbFieldBase) / 3] = true;
                break;
            case >= DropFieldBase:
                // The id is an offset into the drop rows, and an offset with no row leaves
                // everything unchanged.
                if (DropRowAt(field - DropFieldBase) is { } row) row.Chance = "";
                break;
            case >= SocketFieldBase and < 319:
                // Socket fields index _socketText by their offset from SocketFieldBase.
                _socketText[field - SocketFieldBase] = "";
                break;
            case 320: _socketModel = ""; break;
            case 321: _socketItemQuery = ""; break;
            case 300: _npcModelPath = ""; break;
            case 301: _enemyModelPath = ""; break;
            case 302: _forgeModelPath = ""; break;
            case 303: _propModelPath = ""; break;
            case 304: _buildModelPath = ""; break;
        }
    }


    /// <summary>Last-to-first so a stacked-in-code hotspot atop another wins, the same way
    /// the per-shape rects order a widget's own sub-controls.</summary>
    private string Hit(List<(string Id, Rect Rect)> rects)
    {
        // An empty string means no hotspot is under the mouse, which is what callers test with
        // Length > 0.
        for (var i = rects.Count - 1; i >= 0; i--)
        {
            var (id, rect) = rects[i];
            if (rect.Contains(UiMouse.X, UiMouse.Y)) return rects[i].Id;
        }
        return "";
    }

    private Vector2 MousePx()
    {
        // With no mouse device the position is the zero vector.
        if (_mouse == null) return default;
        var window = _window.Size;
        // Window coordinates are scaled to framebuffer pixels: a 1280-wide window over a 2560-wide
        // framebuffer doubles x. A zero-sized window keeps a factor of 1.
        var sx = window.X > 0 ? (float)_fbW / window.X : 1f;
        var sy = window.Y > 0 ? (float)_fbH / window.Y : 1f;
        return new Vector2(_mouse.Position.X * sx, _mouse.Position.Y * sy);
    }

    private bool Held(Key key)
    {
        return _keys.Contains(key);
    }

    private bool Shift() => Held(Key.ShiftLeft) || Held(Key.ShiftRight);

    private bool SprintHeld()
    {
        // Sprint counts only when a key is bound to it and that key is held.
        return Binds.TryGetValue("Sprint", out var key) && Held(key);
    }



    /// <summary>The tool the character is holding, or nothing when the action is not a
    /// gather — the meter names whichever tool runs out.</summary>
    private string GatherTool()
    {
        // The result is empty when there is no player, when the action is not a gather, or when
        // the profession is unknown.
        if (_localPlayer == null || _localPlayer.ActionKind != "gather") return "";
        return Professions.Find(_localPlayer.ActionProfession)?.ToolItemId ?? "";
    }

    /// <summary>Hands the renderer each worn slot's paint, model and socket.</summary>
    private void WearPaints()
    {
        // Each PaintOf call writes the slot's paint family straight into the renderer's matching
        // field.
        _renderer.WearHelm = PaintOf("helmet", out _renderer.HelmFamily);
        _renderer.WearChest = PaintOf("chest", out _renderer.ChestFamily);
        _renderer.WearLegs = PaintOf("legs", out _renderer.LegsFamily);
        _renderer.WearBoots = PaintOf("boots", out _renderer.BootsFamily);
        _renderer.WearMain = PaintOf("mainhand", out _renderer.MainFamily);
        _renderer.WearOff = PaintOf("offhand", out _renderer.OffFamily);
        _renderer.WearHelmModel = ModelOf("helmet");
        _renderer.WearChestModel = ModelOf("chest");
        _renderer.WearLegsModel = ModelOf("legs");
        _renderer.WearBootsModel = ModelOf("boots");
        _renderer.WearMainModel = ModelOf("mainhand");
        _renderer.WearOffModel = ModelOf("offhand");
        // The attach points are fixed per slot; only paints and models depend on what is worn.
        _renderer.WearMainSocket = "LeftHand";
        _renderer.WearOffSocket = "RightHand";
        _renderer.WearHelmSocket = "Head";
        _renderer.WearChestSocket = "Chest";
        _renderer.WearLegsSocket = "Legs";
        _renderer.WearBootsSocket = "Boots";
    }

    /// <summary>What sits in a slot, or null when the slot is bare.</summary>
    private ItemDef? Equipped(string slot)
    {
        // The first slot whose name matches without regard to case decides: an empty slot or an
        // item id missing from content gives null.
        if (_localPlayer == null) return null;
        foreach (var e in _localPlayer.Equipment)
            if (e.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase))
                return e.Item is { Has: true } ? (_content.Items.TryGetValue(e.Item.ItemId, out var d) ? d : null) : null;
        return null;
    }

    /// <summary>The gear model a slot's item declares — empty for none.</summary>
    private string ModelOf(string slot) => Equipped(slot) is { ModelPath.Length: > 0 } item ? item.ModelPath : "";

    /// <summary>Only the item's own slot wears its surface.</summary>
    private uint PaintOf(string slot, out string family)
    {
        // The family stays empty on every path that returns 0, so the renderer never gets a family
        // without a paint.
        family = "";
        if (_localPlayer == null) return 0;
        BagSlotDto? bag = null;
        foreach (var e in _localPlayer.Equipment)
            if (e.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase)) { bag = e.Item; break; }
        if (bag == null || !bag.Has) return 0;
        if (!_content.Items.TryGetValue(bag.ItemId, out var def)) return 0;
        // An item whose definition names another slot is not painted there; an item with no
        // declared slot passes.
        if (def.Slot.Length > 0 && !def.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase)) return 0;
        if (!PaintAtlas.HasInk(def.Paint)) return 0;
        // The paint's length picks the family: 1024 bytes is treated as legacy, and 3072 asks
        // PaintAtlas.Family using the item's slot and icon.
        if (def.Paint.Length == 1024) family = "legacy";
        else if (def.Paint.Length == 3072) family = PaintAtlas.Family(def.Slot, def.Icon);
        else return 0;   // an atlas of any other size is never drawn
        // The renderer is handed the paint keyed by item id and returns the value stored as the
        // slot's paint.
        return _renderer.EnsurePaint(bag.ItemId, def.Paint);
    }

    /// <summary>The self body's own skin tone — the authored avatar paint when one is
    /// worn, otherwise the class colour, which is what stands in for it.</summary>
    private byte[] SelfColors()
    {
        // The actor's own colours win when it has any.
        if (_localPlayer != null && _actors.TryGetValue(_localPlayer.EntityId, out var me) && me.Colors.Length != 0)
            return me.Colors;
        // Class colours are fractions scaled to bytes with truncation, so 0.5 becomes 127; a
        // missing component reads as 0.
        if (_localPlayer != null && _content.Classes.TryGetValue(_localPlayer.ClassId, out var cls))
            return new[] {
                (byte)((cls.Color.ElementAtOrDefault(0)) * 255),
                (byte)((cls.Color.ElementAtOrDefault(1)) * 255),
                (byte)((cls.Color.ElementAtOrDefault(2)) * 255) };
        // Without a player or a known class, a fixed tone is returned.
        return new byte[] { 210, 200, 180 };
    }

    /// <summary>The character's own swing rate as its actor carries it.</summary>
    private float SelfAttack()
    {
        // The swing rate is 0 when there is no player or its actor is not yet known.
        return _localPlayer != null && _actors.TryGetValue(_localPlayer.EntityId, out var me) ? me.Attack : 0;
    }

    /// <summary>
    /// Each log kind maps to a fixed colour, and any kind not listed gets the off-white default.
    /// </summary>
    private static Vector4 LogColor(byte kind) => kind switch
    {
        1 => new(1f, 0.35f, 0.28f, 1f),
        6 => new(1f, 0.82f, 0.2f, 1f),
        2 => new(0.35f, 0.95f, 0.45f, 1f),
        3 => new(0.75f, 0.75f, 0.75f, 1f),
        4 => new(0.55f, 0.45f, 1f, 1f),
        5 => new(1f, 0.84f, 0.35f, 1f),
        7 => new(0.55f, 0.78f, 1f, 1f),
        8 => new(0.95f, 0.8f, 0.3f, 1f),
        9 => new(1f, 0.85f, 0.35f, 1f),
        10 => new(0.6f, 0.95f, 0.55f, 1f),
        _ => new(0.92f, 0.9f, 0.82f, 1f)
    };
}
