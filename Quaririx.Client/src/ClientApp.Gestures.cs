/*
 * Handles two kinds of pointer gesture: dragging a socket gizmo on a model preview, and
 * drag-and-drop of items between bags, equipment, bank, action bar and trade. BeginSocketGesture
 * records the grab in shared fields: the screen centre, distance and angle, the base rotation or
 * scale, and either an axis line or a fallback plane. DragSocketGesture reads those fields on
 * every later mouse move to rewrite the selected socket, then reloads the edit fields. The drop
 * handlers turn the hit id under the cursor, such as "bag:3", "eq:Head" or "bank", into request
 * packets. The split and trade-offer prompts keep a location, a maximum and an amount string, mark
 * themselves with focus 217 or 218, and clamp the amount before sending.
 */
using System.Numerics;
using LiteNetLib;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Client.Assets;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Builds two unit vectors u and v perpendicular to the chosen local axis. It walks a circle of
    /// radius 0.16 around the socket centre in 24 steps of 15 degrees, projects each point with
    /// SocketScreen and keeps the smallest pixel distance to the cursor. If no point projects, it
    /// returns float.MaxValue.
    /// </summary>
    private float RingScreenDistance(Matrix4x4 socketWorld, int axis, Vector2 originUi, Vector2 cursor)
    {
        Vector3 centre = socketWorld.Translation;
        Vector3 normal = Sockets.LocalAxis(socketWorld, axis);
        // Crossing the axis with UnitY gives a near-zero vector when the axis is close to
        // vertical, so UnitX is used once the axis's Y part exceeds 0.9.
        Vector3 helper = MathF.Abs(normal.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY;
        Vector3 u = Vector3.Normalize(Vector3.Cross(normal, helper));
        Vector3 v = Vector3.Cross(normal, u);
        float best = float.MaxValue;
        const int segments = 24;
        for (int i = 0; i < segments; i++)
        {
            float a = i * (MathF.PI * 2f / segments);
            Vector3 p = centre + (u * MathF.Cos(a) + v * MathF.Sin(a)) * 0.16f;
            if (SocketScreen(p, out Vector2 screen))
                best = MathF.Min(best, Vector2.Distance(screen, cursor));
        }
        return best;
    }

    /// <summary>
    /// Starts a gesture, or clears one, from the handle under the cursor. An empty _socketGesture
    /// means DragSocketGesture changes nothing.
    /// </summary>
    private void BeginSocketGesture()
    {
        _socketGesture = "";
        _socketAxis = -1;
        _socketAxisFallback = false;
        (string kind, int axis) = PickSocketHandle();
        // The hot handle is stored even when nothing was picked or gizmos are hidden. No gesture
        // starts in those cases.
        _socketHotKind = kind;
        _socketHotAxis = axis;
        if (kind.Length == 0 || !_socketGizmos) return;
        // A pick handle always wins over the dead-ground "rotate the actor" drag.
        _socketStageDragArmed = false;

        // Committed before the selected socket is read, in the same way as in DragSocketGesture
        // and the save methods.
        CommitSocketFields();
        SocketDef selected = SelectedSocket();
        Matrix4x4 world = selected.Matrix() * _renderer.ActorWorld;
        Vector3 origin = world.Translation;
        _socketGesture = kind;
        _socketAxis = axis;
        SocketScreen(origin, out Vector2 centre);
        _socketGrabCentre = centre;
        // The grab distance is floored at 8 pixels so the scale factor never divides by a tiny
        // number. For example, a grab 3 px from the centre counts as 8, and moving out to 24 px
        // then gives a factor of 3.
        _socketGrabDistance = MathF.Max(8f, Vector2.Distance(centre, UiMouse));
        // The starting cursor angle around the centre. Rotation drags measure their delta from it.
        _socketGrabAngle = MathF.Atan2(UiMouse.Y - centre.Y, UiMouse.X - centre.X);

        if (kind == "rotate")
        {
            _socketBaseEuler = EulerOf(selected);
            return;
        }

        if (kind == "scale")
        {
            _socketBaseScale = ScaleOf(selected);
            return;
        }

        // Move gestures keep the world start point and the socket's local start position. Each
        // drag frame offsets from these, not from the previous frame.
        _socketGrabPos = origin;
        _socketGrabLocal = MoveStart(selected);
        Vector3 axisWorld = Sockets.LocalAxis(world, axis);
        // Intersect the grab ray with the axis line, not the point under the
        // cursor: the latter loses track of it when the two rays are near-parallel.
        Vector3 rayOrigin, dir;
        // Without a preview ray there is nothing to intersect, so the gesture is cancelled.
        if (!_renderer.PreviewRay(SocketPixels(), out rayOrigin, out dir))
        {
            _socketGesture = "";
            return;
        }
        // These dot products form the determinant used by ClosestOnLines. It reaches 0 when the
        // axis and the ray are parallel. For example, a unit axis with a unit ray along it gives
        // 1·1 − 1² = 0.
        float a2 = Vector3.Dot(axisWorld, axisWorld);
        float b2 = Vector3.Dot(axisWorld, dir);
        float c2 = Vector3.Dot(dir, dir);
        float det = a2 * c2 - b2 * b2;
        // When the axis is seen end-on, the move uses a plane through the socket that faces the
        // camera, with normal −dir, instead of the axis line.
        if (MathF.Abs(det) < 1e-4f)
        {
            _socketAxisFallback = true;
            _socketPlaneNormal = -dir;
            return;
        }
        // These two fields enable the axis branch in DragSocketGesture, which also requires a
        // non-zero direction.
        _socketAxisOrigin = origin;
        _socketAxisDir = axisWorld;
    }

    /// <summary>
    /// Continues the active socket drag from the current mouse: an axis-constrained move,
    /// a camera-facing plane move, a rotation about one axis, or a uniform scale.
    /// </summary>
    private void DragSocketGesture()
    {
        CommitSocketFields();
        SocketDef selected = SelectedSocket();
        if (_socketGesture == "scale")
        {
            // The scale is relative to the grab distance. A grab at 40 px and a cursor now at 80
            // px give a factor of 2. The factor is clamped to 0.05–20, and each axis is floored at
            // 0.01.
            float factor = MathF.Max(8f, Vector2.Distance(_socketGrabCentre, UiMouse)) / _socketGrabDistance;
            factor = Math.Clamp(factor, 0.05f, 20f);
            selected.Scale = new[]
            {
                MathF.Max(0.01f, _socketBaseScale.X * factor),
                MathF.Max(0.01f, _socketBaseScale.Y * factor),
                MathF.Max(0.01f, _socketBaseScale.Z * factor),
            };
        }
        else if (_socketGesture == "rotate")
        {
            // Subtracting two atan2 results can jump by almost 2π where the angle wraps. Wrapping
            // into −π..π keeps the turn continuous: a grab at 3.0 rad and a cursor at −3.0 rad
            // give −6.0, which becomes about +0.28.
            float delta = MathF.Atan2(UiMouse.Y - _socketGrabCentre.Y, UiMouse.X - _socketGrabCentre.X) - _socketGrabAngle;
            if (delta > MathF.PI) delta -= MathF.PI * 2f;
            if (delta < -MathF.PI) delta += MathF.PI * 2f;
            // Rebuilt from the base Euler angles each frame, so the result depends only on the
            // current cursor angle and errors do not build up. The spin axis is the selected local
            // axis of that base rotation.
            Matrix4x4 rot = Sockets.Rotation(EulerArray(_socketBaseEuler));
            Vector3 worldAxis = Sockets.LocalAxis(rot, _socketAxis);
            Matrix4x4 target = rot * Matrix4x4.CreateFromAxisAngle(worldAxis, delta);
            // Converted back to Euler degrees, because the socket stores its rotation as a
            // three-float array.
            Vector3 euler = Sockets.Degrees(target);
            selected.Rotation = new[] { euler.X, euler.Y, euler.Z };
        }
        else if (_socketGesture == "move" && !_socketAxisFallback && _socketAxisDir.LengthSquared() > 0f)
        {
            // An early return leaves the socket unchanged for this frame and skips
            // LoadSocketFields.
            if (!_renderer.PreviewRay(SocketPixels(), out Vector3 rayOrigin, out Vector3 rayDir))
            {
                return;
            }
            if (!ClosestOnLines(_socketAxisOrigin, _socketAxisDir, rayOrigin, rayDir, out float tAxis))
            {
                return;
            }
            // The point on the axis line nearest the current ray. Its offset from the grab point
            // is passed through ActorWorldInv and added to the local start position.
            Vector3 hitAxis = _socketAxisOrigin + _socketAxisDir * tAxis;
            Vector3 worldDelta = hitAxis - _socketGrabPos;
            WritePosition(selected, _socketGrabLocal + Vector3.Transform(worldDelta, _renderer.ActorWorldInv));
        }
        else if (_socketGesture == "move")
        {
            // No usable axis line (seen end-on): slide in a fixed camera-facing plane.
            if (!_renderer.PreviewRay(SocketPixels(), out Vector3 rayOrigin, out Vector3 rayDir))
            {
                return;
            }
            // RayPlane fails when the ray runs along the plane or the plane lies behind the ray
            // origin. The socket then stays where it was.
            if (!RayPlane(rayOrigin, rayDir, _socketGrabPos, _socketPlaneNormal, out Vector3 hit))
            {
                return;
            }
            Vector3 worldDelta = hit - _socketGrabPos;
            WritePosition(selected, _socketGrabLocal + Vector3.Transform(worldDelta, _renderer.ActorWorldInv));
        }

        // Refreshes the edit fields from the socket just rewritten.
        LoadSocketFields();
    }

    /// <summary>
    /// A position array shorter than three values is treated as the origin.
    /// </summary>
    private Vector3 MoveStart(SocketDef def)
    {
        if (def.Position.Length < 3) return Vector3.Zero;
        return new Vector3(def.Position[0], def.Position[1], def.Position[2]);
    }

    private static Vector3 EulerOf(SocketDef def)
    {
        // A rotation array shorter than three values is treated as zero rotation.
        if (def.Rotation.Length < 3) return Vector3.Zero;
        return new Vector3(def.Rotation[0], def.Rotation[1], def.Rotation[2]);
    }

    private static Vector3 ScaleOf(SocketDef def)
    {
        // A missing scale means unit scale. Each stored axis is floored at 0.01, matching the
        // floor used during a drag.
        if (def.Scale.Length < 3) return Vector3.One;
        return new Vector3(MathF.Max(0.01f, def.Scale[0]), MathF.Max(0.01f, def.Scale[1]), MathF.Max(0.01f, def.Scale[2]));
    }

    private static float[] EulerArray(Vector3 euler) => new[] { euler.X, euler.Y, euler.Z };

    private void WritePosition(SocketDef def, Vector3 pos)
        => def.Position = new[] { pos.X, pos.Y, pos.Z };

    /// <summary>
    /// If the point does not project onto the screen, the cursor position is returned instead.
    /// </summary>
    private Vector2 SocketScreenOrZero(Vector3 world)
        => SocketScreen(world, out Vector2 s) ? s : UiMouse;

    /// <summary>
    /// The cursor in 3D-stage pixels (preview-image space), for the socket rays: the
    /// stage may be smaller than the window, so raw mouse coordinates go off its picture.
    /// </summary>
    private Vector2 SocketPixels()
    {
        // Offsets by the stage's top-left and multiplies by UiScale. With the stage at (100,50),
        // the cursor at (300,250) and a scale of 2, this gives (400,400).
        float s = _renderer.UiScale;
        return new Vector2((UiMouse.X - _socketStage.X) * s, (UiMouse.Y - _socketStage.Y) * s);
    }

    /// <summary>
    /// Finds the parameter t on line p + t·d at the point of closest approach to line q + s·e. It
    /// returns false when the determinant is below 1e-5, which means the lines are nearly parallel.
    /// Example: p = 0, d = (1,0,0), q = (5,1,−3), e = (0,0,1) give w0 = (−5,−1,3), a = 1, b = 0, c
    /// = 1, dd = −5, ee = 3, det = 1, so t = 5.
    /// </summary>
    private static bool ClosestOnLines(Vector3 p, Vector3 d, Vector3 q, Vector3 e, out float t)
    {
        t = 0f;
        Vector3 w0 = p - q;
        float a = Vector3.Dot(d, d);
        float b = Vector3.Dot(d, e);
        float c = Vector3.Dot(e, e);
        float dd = Vector3.Dot(d, w0);
        float ee = Vector3.Dot(e, w0);
        float det = a * c - b * b;
        if (MathF.Abs(det) < 1e-5f) return false;
        t = (b * ee - c * dd) / det;
        return true;
    }

    /// <summary>
    /// Solves t = ((planePoint − origin)·n) / (n·dir) and rejects near-parallel rays or t &lt; 0.
    /// Example: origin 0, dir (0,0,1), plane point (0,0,4) and normal (0,0,−1) give −4 / −1 = 4, so
    /// the hit is (0,0,4).
    /// </summary>
    private static bool RayPlane(Vector3 origin, Vector3 dir, Vector3 planePoint, Vector3 normal, out Vector3 hit)
    {
        hit = Vector3.Zero;
        float denom = Vector3.Dot(normal, dir);
        if (MathF.Abs(denom) < 1e-5f) return false;
        float t = Vector3.Dot(planePoint - origin, normal) / denom;
        if (t < 0f) return false;
        hit = origin + dir * t;
        return true;
    }

    private void SaveSocketSidecar()
    {
        CommitSocketFields();
        // A blank or whitespace model path stops the save with a status message. The trimmed path
        // is used for both the save and the message.
        if (_socketModel.Trim().Length == 0) { _gmStatus = "Pick a model first."; return; }
        // Writes the normalized socket set through the model manager. Success or failure is only
        // reported in _gmStatus.
        bool ok = _models.SaveSidecar(_socketModel.Trim(), _socketSet.Normalized());
        _gmStatus = ok ? "Saved sockets to " + ModelManager.SidecarPath(_socketModel.Trim()) : "Could not write the socket sidecar.";
    }

    private void SaveSocketOverride()
    {
        CommitSocketFields();
        if (_socketModel.Trim().Length == 0) { _gmStatus = "Pick a model first."; return; }
        // The status only says the request went out. This method sends it and waits for no answer.
        _gmStatus = "Saving sockets for " + _socketModel.Trim() + " to the world...";
        Send(PacketType.GmRequest, new GmRequest
        {
            Op = "socketsave",
            ModelPath = _socketModel.Trim(),
            SocketSet = _socketSet.Normalized()
        });
    }

    // -------------------------------------------------------- chat/targeting
    private void PushChat(ChatMessage line)
    {
        // Chooses a colour by channel. Any channel not listed gets near-white.
        Vector4 color = line.Channel switch
        {
            ChatChannels.Party => new Vector4(0.72f, 0.80f, 0.95f, 1f),
            ChatChannels.Guild => new Vector4(0.60f, 0.85f, 0.72f, 1f),
            ChatChannels.Whisper => new Vector4(0.92f, 0.28f, 0.22f, 1f),
            ChatChannels.System => new Vector4(0.95f, 0.82f, 0.28f, 1f),
            ChatChannels.Warning => new Vector4(0.95f, 0.35f, 0.28f, 1f),
            ChatChannels.Local => new Vector4(0.35f, 0.85f, 0.4f, 1f),
            ChatChannels.Fun => new Vector4(0.75f, 0.7f, 0.55f, 1f),
            ChatChannels.Global => new Vector4(0.54f, 0.82f, 0.95f, 1f),
            _ => new Vector4(0.94f, 0.94f, 0.92f, 1f),
        };
        // The server stamps the display text, so it is kept as one line.
        _chatLog.Add((line.Text, color));
        // Keeps the newest 40 lines by dropping the oldest one from the front.
        if (_chatLog.Count > 40)
            _chatLog.RemoveAt(0);
    }

    private void ExitToCharacters()
    {
        // The leaving flag and the closed menu are set before the logout request is sent.
        _leaving = true;
        _menuOpen = false;
        Send(PacketType.LogoutRequest, new IdRequest());
    }

    // ------------------------------------------------------------- inventory
    private void FinishDrag(string hit)
    {
        // Handles drops from a main bag slot, _dragBag. The order of checks matters: indexed
        // "bank:"/"guildbank:" ids come before the bare "bank"/"guildbank", which send index −1.
        if (_localPlayer is null || _dragBag < 0 || _dragBag >= _localPlayer.Bag.Count) return;
        // Dropping onto a bank deposits the item; onto another bag slot is a rearrange.
        if (hit.StartsWith("bank:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(5), out int bankAt))
            Send(PacketType.BankDeposit, new BankDepositRequest { BagIndex = _dragBag, BankIndex = bankAt });
        else if (hit.StartsWith("guildbank:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(10), out int gbankAt))
            Send(PacketType.GuildBankDeposit, new GuildBankDepositRequest { BagIndex = _dragBag, BankIndex = gbankAt });
        else if (hit == "bank")
            Send(PacketType.BankDeposit, new BankDepositRequest { BagIndex = _dragBag, BankIndex = -1 });
        else if (hit == "guildbank")
            Send(PacketType.GuildBankDeposit, new GuildBankDepositRequest { BagIndex = _dragBag, BankIndex = -1 });
        // Dropping a usable item onto an action-bar slot binds it there.
        else if (hit.StartsWith("bar:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(4), out int barSlot) && barSlot >= 0 && barSlot < 10)
        {
            // Only bar slots 0–9 are accepted, and only usable items are bound, as "item:" plus
            // the item id. The local bar is updated at once when the slot exists, and the method
            // returns whether or not anything was bound.
            BagSlotDto sl = _localPlayer.Bag[_dragBag];
            if (sl.Has && _content.Items.TryGetValue(sl.ItemId, out ItemDef? bound) && bound.IsUsable)
            {
                string skillId = "item:" + sl.ItemId;
                Send(PacketType.ActionBar, new ActionBarRequest { Slot = barSlot, SkillId = skillId });
                if (barSlot < _localPlayer.ActionBar.Count)
                    _localPlayer.ActionBar[barSlot] = skillId;
            }
            return;
        }
        else if (hit.StartsWith("bag:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(4), out int to) && to != _dragBag)
        {
            // A drop on a different bag slot is a move. A drop on the same slot falls through to
            // the branch below, where it counts as an equip.
            Send(PacketType.MoveItem, new MoveItemRequest { From = _dragBag, To = to });
        }
        else
        {
            BagSlotDto slot = _localPlayer.Bag[_dragBag];
            if (!slot.Has) return;
            // Dropping on an "eq:" target sends that slot name. Dropping the item on its own bag
            // slot sends an empty slot name. Either way, only items with an equip slot are sent.
            // An empty hit marks the slot for a trash confirmation.
            if (hit.StartsWith("eq:", StringComparison.Ordinal) || hit == "bag:" + _dragBag)
            {
                string eqSlot = hit.StartsWith("eq:", StringComparison.Ordinal) ? hit[3..] : "";
                if (_content.Items.TryGetValue(slot.ItemId, out ItemDef? def) && def.Slot.Length > 0)
                    Send(PacketType.Equip, new IndexRequest { Index = _dragBag, Slot = eqSlot });
            }
            else if (hit.Length == 0)
            {
                // Dropped on the world: ask the player before trashing it.
                _pendingTrash = _dragBag;
            }
        }
    }

    /// <summary>
    /// The caller has already checked the "bagcontent:" prefix. For example, "bagcontent:2:5"
    /// leaves "2:5", splits at the colon at index 1, and yields bag 2, slot 5. A missing colon, or
    /// one at position 0, fails.
    /// </summary>
    private static bool TryParseBagContent(string id, out int bagIndex, out int slot)
    {
        bagIndex = -1;
        slot = -1;
        string rest = id["bagcontent:".Length..];
        int colon = rest.IndexOf(':');
        if (colon <= 0) return false;
        return int.TryParse(rest.AsSpan(0, colon), out bagIndex)
               && int.TryParse(rest.AsSpan(colon + 1), out slot);
    }

    /// <summary>
    /// Maps a hit id to a location. "bagslot:N" names an equipped bag itself via ContainerIndex,
    /// while "bagcontent:B:S" names a slot inside it. Ids such as "eq:", "bar:" and "guildbank"
    /// give null.
    /// </summary>
    private MoveLoc? TargetLoc(string hit)
    {
        if (hit.StartsWith("bag:", StringComparison.Ordinal)
            && int.TryParse(hit.AsSpan(4), out int invSlot))
            return new MoveLoc { Container = ItemContainer.Inventory, SlotIndex = invSlot };
        if (hit.StartsWith("bagslot:", StringComparison.Ordinal)
            && int.TryParse(hit.AsSpan(8), out int thatSlot))
            return new MoveLoc { Container = ItemContainer.Equipment, ContainerIndex = thatSlot };
        if (hit.StartsWith("bagcontent:", StringComparison.Ordinal)
            && TryParseBagContent(hit, out int intoBag, out int intoSlot))
            return new MoveLoc { Container = ItemContainer.BagContent, ContainerIndex = intoBag, SlotIndex = intoSlot };
        if (hit.StartsWith("bank:", StringComparison.Ordinal)
            && int.TryParse(hit.AsSpan(5), out int bankSlot))
            return new MoveLoc { Container = ItemContainer.Bank, SlotIndex = bankSlot };
        if (hit == "bank")
            return new MoveLoc { Container = ItemContainer.Bank, SlotIndex = -1 }; // append at end
        if (hit == "trade-offer")
            return new MoveLoc { Container = ItemContainer.Offer, SlotIndex = -1 }; // open trade's offer
        return null;
    }

    /// <summary>
    /// Opens the split prompt for the stack at <paramref name="loc"/>; the split-off
    /// amount goes to a free slot. Returns whether the prompt was opened.
    /// </summary>
    private bool TryOpenSplit(MoveLoc loc)
    {
        // A split needs a living player, a stack of at least 2 of a stackable non-bag item in the
        // inventory or inside a bag, and somewhere free to put the split-off part.
        if (_localPlayer is null || _localPlayer.Ghost) return false;
        BagSlotDto slot = LocSlot(loc);
        if (!slot.Has || slot.Count <= 1) return false;
        if (!_content.Items.TryGetValue(slot.ItemId, out ItemDef? def)) return false;
        if (!def.Stackable || def.IsBag) return false;
        if (loc.Container != ItemContainer.Inventory && loc.Container != ItemContainer.BagContent)
            return false;
        if (!HasFreeSplitSlot()) return false;
        _splitLoc = loc;
        // The maximum leaves at least one item behind. For example, a count of 10 with MaxStack 20
        // gives 9, and the default amount is then 4.
        _splitMax = Math.Min(slot.Count - 1, Math.Max(1, def.MaxStack));
        _splitAmount = Math.Max(1, _splitMax / 2).ToString();
        _splitLabel = ItemName(slot.ItemId);
        // Focus 217 marks the split prompt. Any drag in progress is dropped so the release does
        // not also move the item.
        _focus = 217;
        _dragLoc = null;
        _dragBag = -1;
        _dragFromId = "";
        return true;
    }

    /// <summary>
    /// A free slot is any empty main bag slot or any empty slot inside an equipped bag. Slot names
    /// are compared without regard to case.
    /// </summary>
    private bool HasFreeSplitSlot()
    {
        if (_localPlayer is null) return false;
        foreach (BagSlotDto bag in _localPlayer.Bag)
            if (!bag.Has) return true;
        foreach (EquipSlotDto eq in _localPlayer.Equipment)
        {
            if (!Slots.BagEquip.Contains(eq.Slot, StringComparer.OrdinalIgnoreCase)) continue;
            foreach (BagSlotDto inner in eq.Item.Contents)
                if (!inner.Has) return true;
        }
        return false;
    }

    private void CloseSplit()
    {
        _splitLoc = null;
        _splitAmount = "";
        _splitMax = 0;
        _splitLabel = "";
        // Focus is cleared only if the split prompt still holds it.
        if (_focus == 217) _focus = -1;
    }

    private void SubmitSplit()
    {
        if (_splitLoc is not { } loc)
        {
            CloseSplit();
            return;
        }
        // Text that does not parse becomes 0 and is then clamped up to 1. For example, "50" with a
        // maximum of 9 sends 9. The destination index −1 leaves the slot choice to the receiver.
        int.TryParse(_splitAmount, out int n);
        n = Math.Clamp(n, 1, Math.Max(1, _splitMax));
        Send(PacketType.SplitItem, new SplitItemRequest
        {
            From = loc,
            To = new MoveLoc { Container = ItemContainer.Inventory, SlotIndex = -1 },
            Count = n
        });
        CloseSplit();
    }

    private void OpenTradeOfferPrompt(MoveLoc loc, BagSlotDto slot)
    {
        _tradeOfferLoc = loc;
        // The amount starts at the full stack.
        _tradeOfferMax = Math.Max(1, slot.Count);
        _tradeOfferAmount = _tradeOfferMax.ToString();
        _tradeOfferLabel = ItemName(slot.ItemId);
        _focus = 218;
        _dragLoc = null;
        _dragBag = -1;
        _dragFromId = "";
    }

    private void CloseTradeOffer()
    {
        _tradeOfferLoc = null;
        _tradeOfferAmount = "";
        _tradeOfferMax = 0;
        _tradeOfferLabel = "";
        if (_focus == 218) _focus = -1;
    }

    private void SubmitTradeOffer()
    {
        if (_tradeOfferLoc is not { } loc)
        {
            CloseTradeOffer();
            return;
        }
        // The same clamping as SubmitSplit, applied to the offer amount.
        int.TryParse(_tradeOfferAmount, out int n);
        n = Math.Clamp(n, 1, Math.Max(1, _tradeOfferMax));
        Send(PacketType.Trade, new TradeRequest { Op = TradeOps.Offer, From = loc, Count = n });
        CloseTradeOffer();
    }

    private void NudgeTradeOffer(int delta)
    {
        // Unreadable text counts as 1 before the step. For example, "abc" with +1 becomes 2. Focus
        // is taken back so typing continues in the prompt.
        if (!int.TryParse(_tradeOfferAmount, out int n)) n = 1;
        n = Math.Clamp(n + delta, 1, Math.Max(1, _tradeOfferMax));
        _tradeOfferAmount = n.ToString();
        _focus = 218;
    }

    // ----------------------------------------------------------- drag & drop
    private bool DragActive => _dragLoc is not null || _dragBank >= 0 || _dragGuildBank >= 0 || _dragBar >= 0;

    /// <summary>Whether a list entry (id "bag:3", "eq:RightHand", "bank:1"...) is the one being dragged.</summary>
    private bool IsDragSource(string id) => DragActive && _dragFromId.Length > 0 && id == _dragFromId;

    /// <summary>
    /// The item or skill grabbed by the cursor right now, for the drag ghost. Covers
    /// every drag (bag, equipment, bank, guild bank, action bar), returning false when
    /// nothing is being held.
    /// </summary>
    private bool DraggedVisual(out string icon, out string label, out int count, out Vector4 tint)
    {
        // The drag sources are checked in a fixed order: a location, then the bank, the guild
        // bank, and the action bar. The first one that is set wins.
        icon = ""; label = ""; count = 0; tint = Gold;
        BagSlotDto? slot = null;
        if (_dragLoc is { } loc)
            slot = LocSlot(loc);
        else if (_dragBank >= 0 && _localPlayer is not null && _dragBank < _localPlayer.Bank.Count)
            slot = _localPlayer.Bank[_dragBank];
        else if (_dragGuildBank >= 0 && _guildBank is not null && _dragGuildBank < _guildBank.Slots.Count)
            slot = _guildBank.Slots[_dragGuildBank];
        else if (_dragBar >= 0 && _localPlayer is not null && _dragBar < _localPlayer.ActionBar.Count)
        {
            // Bar entries for items start with "item:", five characters, which are stripped to get
            // the item id. Skills are tinted gold and show no count, while items show how many are
            // carried.
            string entry = _localPlayer.ActionBar[_dragBar];
            if (entry.Length == 0) return false;
            bool isItem = BarEntryIsItem(entry);
            string id = isItem ? entry[5..] : entry;
            icon = BarIcon(entry);
            label = isItem ? ItemName(id) : SkillName(id);
            (float r, float g, float b) = isItem ? ItemRgb(id) : (Gold.X, Gold.Y, Gold.Z);
            tint = new Vector4(r, g, b, 1f);
            count = isItem ? BagCount(id) : 0;
            return icon.Length > 0 || label.Length > 0;
        }
        if (slot is null || !slot.Has) return false;
        icon = _content.Items.TryGetValue(slot.ItemId, out ItemDef? def) ? def.Icon : "";
        label = ItemName(slot.ItemId);
        count = slot.Count;
        (float tr, float tg, float tb) = ItemRgb(slot.ItemId);
        tint = new Vector4(tr, tg, tb, 1f);
        return true;
    }

    /// <summary>
    /// Moves the dragged location onto a drop target. A stack of more than one being
    /// offered into a trade opens a count prompt instead.
    /// </summary>
    private void FinishDragLoc(string hit)
    {
        // The null check also covers a call made with no location drag in progress.
        MoveLoc from = _dragLoc!;
        if (_localPlayer is null || from is null) return;
        BagSlotDto source = LocSlot(from);
        if (!source.Has) return;
        bool isBag = _content.Items.TryGetValue(source.ItemId, out ItemDef? itemDef) && itemDef.IsBag;
        // Dropping onto the open trade's offer pads posts the item.
        if (hit == "trade-offer" || hit.StartsWith("trade-mine:", StringComparison.Ordinal))
        {
            if (_trade is not null)
            {
                // A stackable stack of more than one opens the amount prompt. Anything else is
                // offered whole. With no open trade, a trade drop does nothing.
                if (source.Count > 1 && itemDef is not null && itemDef.Stackable)
                {
                    OpenTradeOfferPrompt(from, source);
                    return;
                }
                Send(PacketType.Trade,
                    new TradeRequest { Op = TradeOps.Offer, From = from, Count = Math.Max(1, source.Count) });
            }
            return;
        }
        if (hit.StartsWith("eq:", StringComparison.Ordinal))
        {
            // Equipping only works from the main inventory, and only for non-bag items that name a
            // slot.
            if (!isBag && itemDef is not null && itemDef.Slot.Length > 0 && from.Container == ItemContainer.Inventory)
                Send(PacketType.Equip, new IndexRequest { Index = from.SlotIndex, Slot = hit[3..] });
        }
        else if (hit.StartsWith("bar:", StringComparison.Ordinal)
                 && int.TryParse(hit.AsSpan(4), out int barSlot) && barSlot >= 0 && barSlot < 10
                 && from.Container == ItemContainer.Inventory)
        {
            // Only usable items can be slotted; anything else is ignored rather than
            // binding a dead cast.
            if (itemDef is not null && itemDef.IsUsable)
            {
                string skillId = "item:" + source.ItemId;
                Send(PacketType.ActionBar, new ActionBarRequest { Slot = barSlot, SkillId = skillId });
                if (barSlot < _localPlayer.ActionBar.Count)
                    _localPlayer.ActionBar[barSlot] = skillId;
            }
        }
        // A bag item dropped on the guild bank goes through its deposit, which reads _dragBag.
        else if (hit == "guildbank" || hit.StartsWith("guildbank:", StringComparison.Ordinal))
            FinishDrag(hit);
        else if (TargetLoc(hit) is { } to)
        {
            if (to.Container == ItemContainer.Offer)
                return;          // not a drop target outside a trade — handled above when the trade is up
            // All three parts of the location must match for a drop to count as the same place.
            if (to.Container == from.Container && to.ContainerIndex == from.ContainerIndex
                                                && to.SlotIndex == from.SlotIndex)
                return;          // same place
            Send(PacketType.MoveItemLoc, new ItemMoveRequest { From = from, To = to });
        }
        else if (hit.Length == 0 && from.Container == ItemContainer.Inventory)
        {
            // Only main-inventory items can be trashed this way, and only after confirmation.
            _pendingTrash = from.SlotIndex; // the player confirms first
        }
    }

    /// <summary>
    /// Returns a fresh empty slot for anything it cannot resolve, so callers can simply test Has.
    /// For an equipped bag, ContainerIndex indexes the names in Slots.BagEquip, and an index out of
    /// range matches nothing.
    /// </summary>
    private BagSlotDto LocSlot(MoveLoc loc)
    {
        if (_localPlayer is null) return new BagSlotDto();
        switch (loc.Container)
        {
            case ItemContainer.Inventory:
                return loc.SlotIndex >= 0 && loc.SlotIndex < _localPlayer.Bag.Count
                    ? _localPlayer.Bag[loc.SlotIndex] : new BagSlotDto();
            case ItemContainer.Equipment:
                {
                    // The equipped bag's own item.
                    string name = Slots.BagEquip.ElementAtOrDefault(loc.ContainerIndex) ?? "";
                    return _localPlayer.Equipment.FirstOrDefault(e =>
                        e.Slot.Equals(name, StringComparison.OrdinalIgnoreCase))?.Item ?? new BagSlotDto();
                }
            case ItemContainer.BagContent:
                {
                    string name = Slots.BagEquip.ElementAtOrDefault(loc.ContainerIndex) ?? "";
                    EquipSlotDto? eq = _localPlayer.Equipment.FirstOrDefault(e =>
                        e.Slot.Equals(name, StringComparison.OrdinalIgnoreCase));
                    // A slot inside an equipped bag, range-checked against its contents.
                    return eq is not null && loc.SlotIndex >= 0 && loc.SlotIndex < eq.Item.Contents.Count
                        ? eq.Item.Contents[loc.SlotIndex] : new BagSlotDto();
                }
            default:
                return new BagSlotDto();
        }
    }

    /// <summary>
    /// Searches the main bag first, then each bag-equip slot in Slots.BagEquip order, comparing ids
    /// without regard to case. The first match wins, and ContainerIndex uses the same indexing as
    /// LocSlot.
    /// </summary>
    private bool TryFindItemLoc(string itemId, out MoveLoc loc)
    {
        loc = new MoveLoc();
        if (_localPlayer is null) return false;
        for (int i = 0; i < _localPlayer.Bag.Count; i++)
            if (_localPlayer.Bag[i].Has && _localPlayer.Bag[i].ItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase))
            {
                loc = new MoveLoc { Container = ItemContainer.Inventory, SlotIndex = i };
                return true;
            }
        for (int b = 0; b < Slots.BagEquip.Length; b++)
        {
            EquipSlotDto? eq = _localPlayer.Equipment.FirstOrDefault(x =>
                x.Slot.Equals(Slots.BagEquip[b], StringComparison.OrdinalIgnoreCase));
            if (eq is null) continue;
            for (int i = 0; i < eq.Item.Contents.Count; i++)
                if (eq.Item.Contents[i].Has && eq.Item.Contents[i].ItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase))
                {
                    loc = new MoveLoc
                    {
                        Container = ItemContainer.BagContent,
                        ContainerIndex = b,
                        SlotIndex = i
                    };
                    return true;
                }
        }
        return false;
    }

    private void FinishDragBank(string hit)
    {
        if (_localPlayer is null || _dragBank < 0 || _dragBank >= _localPlayer.Bank.Count) return;
        // A drop onto another bank slot moves the item. A drop onto its own slot does nothing.
        if (hit.StartsWith("bank:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(5), out int to))
        {
            if (to != _dragBank)
                Send(PacketType.BankMove, new BankMoveRequest { FromBankIndex = _dragBank, ToBankIndex = to });
        }
        else if (hit.StartsWith("bag:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(4), out int bagTo))
            Send(PacketType.BankWithdraw, new BankWithdrawRequest { BankIndex = _dragBank, BagIndex = bagTo });
        else if (hit == "bags" || hit == "bag" || hit.StartsWith("bag:", StringComparison.Ordinal))
            Send(PacketType.BankWithdraw, new BankWithdrawRequest { BankIndex = _dragBank, BagIndex = -1 });
    }
}
