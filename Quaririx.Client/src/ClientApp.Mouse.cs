/*
 * Turns each frame's mouse state into UI and world actions, and draws each frame in an order that
 * feeds the next mouse read. ReadMouse compares the buttons with the previous frame to find press
 * and release edges. On a press it looks up the element under the cursor in _prevHot and starts a
 * drag, pan, orbit or click; while the button is held it updates that drag; on release it
 * completes or cancels it and resets it. OnRender draws the world and the interface, rebuilds
 * _hot, copies it into _prevHot for the next ReadMouse, and clears _clicked. Every Hit lookup
 * therefore uses the hot zones of the last rendered frame.
 */
using System;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// Press and release are edges against _leftWas and _rightWas. Those fields are written only
    /// near the end, so every block in this method sees the same edges.
    /// </summary>
    private void ReadMouse(float dt)
    {
        // With no mouse device the method returns before anything runs, and the button history is
        // left untouched.
        if (_mouse == null) return;

        // uiPos is in interface pixels and is used for hit testing and sliders. The raw
        // _mouse.Position is used for camera deltas and look/orbit thresholds.
        Vector2 uiPos = MousePx();
        Vector2 pos = _mouse.Position;
        // Movement since the previous call. For example, last (400,300) and now (410,300) gives
        // delta (10,0).
        Vector2 delta = pos - _lastMouse;
        _lastMouse = pos;
        _mousePos = uiPos;
        // Runs every frame before any button handling, including while travelling or behind a
        // cover screen.
        RefreshSkinAim();

        bool left = _mouse.IsButtonPressed(MouseButton.Left);
        bool right = _mouse.IsButtonPressed(MouseButton.Right);
        // No right-release edge is computed; right-button release is handled by the !right block
        // further down.
        bool leftPressed = left && !_leftWas;
        bool leftReleased = !left && _leftWas;
        bool rightPressed = right && !_rightWas;

        // While travelling or behind a cover screen the mouse does nothing and every drag is dropped.
        if (_travelLeft > 0f || CoverUp)
        {
            // Drag indices use -1 and strings use "" to mean none. Because left and right are
            // forced false here and later stored in _leftWas and _rightWas, a button still held
            // when the cover lifts produces a fresh press edge on the next frame.
            _clicked = "";
            left = right = false;
            leftPressed = leftReleased = rightPressed = false;
            _mouseRun = false;
            _orbit = _looking = _steerLook = false;
            _regionDrag = _regionPan = _playerMapPan = false;
            _dragLoc = null;
            _dragBag = _dragBank = _dragGuildBank = _dragBar = -1;
            _dragFromId = "";
            _shapeDrag = _wallDrag = false;
            _npcDrag = false;
        }

        if (rightPressed)
        {
            // Hit resolves the cursor against the hot zones recorded by the last OnRender. An
            // empty result means no interface element is under the pointer.
            string hit = Hit(_prevHot);
            if (hit == "region-map")
            {
                // The pan stores its anchor point and the starting view, so each frame sets an
                // absolute offset from the start instead of adding up per-frame deltas.
                _regionPan = true;
                _regionPanAt = UiMouse;
                _regionPanX = _regionViewX;
                _regionPanZ = _regionViewZ;
            }
            else if (hit == "playermap")
            {
                _playerMapPan = true;
                _playerMapPanAt = UiMouse;
                _playerMapPanX = _playerMapViewX;
                _playerMapPanZ = _playerMapViewZ;
            }
            else if (hit.Length > 0)
            {
                HandleRight(hit);
            }
            else if (_screen == Screen.World && !Typing() && !_playerMapOpen)
            {
                // A right press over empty world starts look mode. If left is already held it
                // becomes a steering look, and it counts as moved from the start, so releasing it
                // never attacks.
                _looking = true;
                _steerLook = left;
                _lookAt = pos;
                _lookMoved = _steerLook;
                _orbit = false;
                _orbitMoved = false;
            }
        }

        // Panning runs only while right is held. It also requires the map to be wider than 8 px,
        // which keeps the division below away from a tiny width.
        if (right && _regionPan && _regionMap.W > 8f)
        {
            // shown is the number of world units across the map: zone size divided by zoom, with
            // both floored at 1. With shown = 128 and a 200 px wide map, a 50 px drag moves the
            // view 50/200*128 = 32 units.
            float shown = Math.Max(1f, Quaririx.Shared.WorldGen.Zone.Size / Math.Max(1f, _regionZoom));
            _regionViewX = _regionPanX + (UiMouse.X - _regionPanAt.X) / _regionMap.W * shown;
            _regionViewZ = _regionPanZ + (UiMouse.Y - _regionPanAt.Y) / _regionMap.H * shown;
            ClampRegionView();
        }

        if (right && _playerMapPan && _playerMapRect.W > 8f)
        {
            // Same mapping as the region map, using the player map's own zoom, rectangle and
            // anchor.
            float shown = Math.Max(1f, Quaririx.Shared.WorldGen.Zone.Size / Math.Max(1f, _playerMapZoom));
            _playerMapViewX = _playerMapPanX + (UiMouse.X - _playerMapPanAt.X) / _playerMapRect.W * shown;
            _playerMapViewZ = _playerMapPanZ + (UiMouse.Y - _playerMapPanAt.Y) / _playerMapRect.H * shown;
            ClampPlayerMapView();
        }

        // Releasing right ends both map pans and any look. The attack check below reads
        // _lookMoved, which becomes true once the cursor strays more than 4 px from where the look
        // began.
        if (!right)
        {
            _regionPan = false;
            _playerMapPan = false;
            // A right click that did not turn the camera (or landed on a hostile) attacks.
            if (_looking && _screen == Screen.World && !_buildMode && !_mapOpen && !_steerLook
                && (!_lookMoved || HostileUnderCursor()))
                AttackClick();
            _looking = false;
            _steerLook = false;
        }

        // A left press on the region map is a click until the cursor moves more than 4 px from the
        // press point. After that it drags the view with the same mapping as the right-button pan.
        if (_regionDrag && left && _regionMap.W > 8f)
        {
            if (!_regionDragMoved && Vector2.Distance(UiMouse, _regionDragAt) > 4f) _regionDragMoved = true;
            if (_regionDragMoved)
            {
                float shown = Math.Max(1f, Quaririx.Shared.WorldGen.Zone.Size / Math.Max(1f, _regionZoom));
                _regionViewX = _regionDragVX + (UiMouse.X - _regionDragAt.X) / _regionMap.W * shown;
                _regionViewZ = _regionDragVZ + (UiMouse.Y - _regionDragAt.Y) / _regionMap.H * shown;
                ClampRegionView();
            }
        }

        if (!left && _regionDrag)
        {
            // A release that never passed the 4 px threshold picks the region under the cursor
            // instead of panning.
            if (!_regionDragMoved) PickRegionAt(UiMouse.X, UiMouse.Y);
            _regionDrag = false;
            _regionDragMoved = false;
        }

        // Skipped on the press frame, so that frame's delta (measured from before the look began)
        // does not turn the camera. Per-axis motion of 0.5 px or less is ignored.
        if (_looking && !rightPressed)
        {
            if (!_lookMoved && Vector2.Distance(pos, _lookAt) > 4f) _lookMoved = true;
            if (_lookMoved && (MathF.Abs(delta.X) > 0.5f || MathF.Abs(delta.Y) > 0.5f)) OrbitCamera(delta);
        }

        // Pressing left during a right-button look turns it into a steering look. That look is
        // marked moved, so its release does not attack.
        if (leftPressed && _looking)
        {
            _steerLook = true;
            _lookMoved = true;
        }

        // The orbit is started by a left press on empty world further down. It uses the same 4 px
        // click-versus-drag threshold as looking.
        if (left && _orbit)
        {
            if (!_orbitMoved && Vector2.Distance(pos, _orbitAt) > 4f) _orbitMoved = true;
            if (_orbitMoved) OrbitCamera(delta);
        }

        if (leftReleased && _orbit)
        {
            // An orbit released without moving is treated as a plain left click on the world.
            if (!_orbitMoved && _screen == Screen.World) HandleWorldLeftClick();
            _orbit = false;
            _orbitMoved = false;
        }

        // Active only while the GM panel is open on left tab 3. Movement is measured per frame,
        // and more than 3 px (|dx|+|dy|) in a single frame disarms the click-to-pick.
        if (_socketDragging && left && _gmOpen && _gmLeftTab == 3)
        {
            float dx = UiMouse.X - _socketLastX, dy = UiMouse.Y - _socketLastY;
            _socketLastX = UiMouse.X;
            _socketLastY = UiMouse.Y;
            if (MathF.Abs(dx) + MathF.Abs(dy) > 3f) _socketStageDragArmed = false;
            // With no gesture and no hot axis, dragging rotates the preview instead. For example,
            // 100 px to the right lowers yaw by 1, and pitch is held within ±1.2.
            if (_socketGesture.Length == 0 && _socketHotAxis == -1)
            {
                _renderer.PreviewYaw -= dx * 0.01f;
                _renderer.PreviewPitch = Math.Clamp(_renderer.PreviewPitch + dy * 0.01f, -1.2f, 1.2f);
            }
            else if (_socketGesture.Length > 0)
            {
                DragSocketGesture();
            }
        }

        // Must run before the reset below, which clears the armed flag this check reads.
        if (leftReleased && _socketStageDragArmed) PickSocketAtCursor();
        if (leftReleased)
        {
            _socketDragging = false;
            _socketStageDragArmed = false;
            _socketGesture = "";
            _socketAxis = -1;
            _socketAxisFallback = false;
        }

        // Holding both buttons while looking runs forward.
        _mouseRun = _looking && right && left && !Typing() && !_menuOpen && !_settingsOpen && !_playerMapOpen && !_mapOpen;

        // Left-press dispatch. The socket gizmo, slider and chat checks are independent of the
        // item/map chain that starts at the texdrag test, so one press can go through several of
        // them.
        if (leftPressed)
        {
            string hit = Hit(_prevHot);
            if (SocketGizmoHot())
            {
                _socketDragging = true;
                _socketStageDragArmed = true;
                _socketLastX = UiMouse.X;
                _socketLastY = UiMouse.Y;
                BeginSocketGesture();
                _clicked = "";
            }
            // Slider drags are remembered by hit id in _volDrag and reapplied on every held frame
            // by the slider chain below.
            if (hit == "vol:music" || hit == "vol:sfx" || hit == "chat-alpha") _volDrag = hit;
            if (hit == "cam:sensitivity" || hit == "cam:distance" || hit == "cam:smoothing" || hit == "cam:fov") _volDrag = hit;
            // These sliders take the value at the press point straight away, so a click without
            // any drag still changes the setting.
            if (hit == "brush-size")
            {
                _brushDrag = true;
                SetBrushSlider(SliderAt(_brushSlider));
            }
            if (hit == "ground-strength")
            {
                _groundStrengthDrag = true;
                SetGroundStrengthSlider(SliderAt(_groundStrengthSlider));
            }
            if (hit == "paint-opacity")
            {
                _opacityDrag = true;
                _paintOpacity = Math.Clamp(SliderAt(_opacitySlider), 0.05f, 1f);
            }
            if (hit == "look-Height")
            {
                _charHeightDrag = true;
                SetCharHeightSlider(SliderAt(_charHeightSlider));
            }
            if (hit == "look-Width")
            {
                _charWidthDrag = true;
                SetCharWidthSlider(SliderAt(_charWidthSlider));
            }

            if (hit == "chat-scroll")
            {
                _chatDrag = "scroll";
                ApplyChatScroll(UiMouse.Y);
                _clicked = "";
            }
            else if (hit == "log-tab")
            {
                _showLog = true;
                if (!_chatLocked) BeginChatMove();
                _clicked = "";
            }
            else if (hit == "chat-tab")
            {
                _showLog = false;
                if (!_chatLocked) BeginChatMove();
                _clicked = "";
            }
            else if (!_chatLocked && hit == "chat-body")
            {
                BeginChatMove();
                _clicked = "";
            }
            else if (!_chatLocked && hit == "chat-size")
            {
                _chatDrag = "size";
                _chatGrab = UiMouse;
                _chatGrabW = _chatW;
                _chatGrabH = _chatH;
                _chatCustom = true;
                _clicked = "";
            }
            else if (hit == "chat-trans")
            {
                _chatAlphaOpen = !_chatAlphaOpen;
                _clicked = "";
            }
            else if (hit == "chat-lock")
            {
                _chatLocked = !_chatLocked;
                _chatMenu = false;
                _chatAlphaOpen = false;
                if (_chatLocked) _chatDrag = "";
                SaveSettings();
                _clicked = "";
            }
            else if (_chatMenu && !(hit == "chat-alpha" || hit == "chat-tab"))
            {
                _chatMenu = false;
                _chatAlphaOpen = false;
            }

            if (hit.StartsWith("texdrag:", StringComparison.Ordinal))
            {
                // Keeps the texture id that follows the "texdrag:" prefix. It is used on release
                // to skin a piece in the world.
                _texDrag = hit.Substring("texdrag:".Length);
                _clicked = "";
            }
            else if (hit.StartsWith("bag:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(4), out int slot))
            {
                // With Shift held, the press opens a split for the slot if TryOpenSplit accepts
                // it. Otherwise it starts dragging the slot.
                if (Shift() && TryOpenSplit(new MoveLoc { Container = 0, SlotIndex = slot }))
                {
                    _clicked = "";
                }
                else
                {
                    _dragBag = slot;
                    _dragLoc = new MoveLoc { Container = 0, SlotIndex = slot };
                    _dragFromId = hit;
                    _clicked = "";
                }
            }
            else if (hit.StartsWith("bagslot:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(8), out int bagIndex))
            {
                // Pressing a bag slot both arms a drag of that slot and, when a bag is present
                // there, toggles its panel.
                _dragLoc = new MoveLoc { Container = 1, ContainerIndex = bagIndex };
                _dragFromId = hit;
                _clicked = "";
                if (HasBagAt(bagIndex)) ToggleBagPanel(bagIndex);
            }
            else if (hit.StartsWith("bagcontent:", StringComparison.Ordinal) && TryParseBagContent(hit, out int contentBag, out int contentSlot))
            {
                if (Shift() && TryOpenSplit(new MoveLoc { Container = 2, ContainerIndex = contentBag, SlotIndex = contentSlot }))
                {
                    _clicked = "";
                }
                else
                {
                    _dragLoc = new MoveLoc { Container = 2, ContainerIndex = contentBag, SlotIndex = contentSlot };
                    _dragFromId = hit;
                    _clicked = "";
                }
            }
            else if (hit.StartsWith("bank:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(5), out int bankSlot))
            {
                // Bank and guild-bank drags set only their own index and leave _dragLoc null. Each
                // kind has its own finish handler on release.
                _dragBank = bankSlot;
                _dragFromId = hit;
                _clicked = "";
            }
            else if (hit.StartsWith("guildbank:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(10), out int guildSlot))
            {
                _dragGuildBank = guildSlot;
                _dragFromId = hit;
                _clicked = "";
            }
            else if (hit.StartsWith("unit:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan("unit:".Length), out int unitId))
            {
                // Targets any unit except the local player's own entity, clears the attack flag
                // locally, and sends a Target request with Attack false. A press on one's own unit
                // changes nothing.
                if (_localPlayer != null && unitId != _localPlayer.EntityId)
                {
                    _localPlayer.TargetId = unitId;
                    _localPlayer.Attacking = false;
                    this.Send(PacketType.Target, new IdRequest { Id = unitId, Attack = false }, true);
                }
                _clicked = "";
            }
            else if (hit == "region-map" && TryMapTeleport(UiMouse, hit))
            {
                // On the region map a successful teleport takes the press. Only when it fails does
                // the press become a drag or pick.
                _clicked = "";
            }
            else if (hit == "region-map")
            {
                _regionDrag = true;
                _regionDragMoved = false;
                _regionDragAt = UiMouse;
                _regionDragVX = _regionViewX;
                _regionDragVZ = _regionViewZ;
                _clicked = "";
            }
            else if (hit == "quest-tracker")
            {
                // The quest tracker drag keeps the grab point and the panel origin. The panel
                // follows the cursor in the held-button chain below.
                _questDrag = true;
                _questGrab = UiMouse;
                _questGrabX = _questPanelX;
                _questGrabY = _questPanelY;
                _clicked = "";
            }
            else if (hit.StartsWith("paneldrag:", StringComparison.Ordinal))
            {
                // Passed on as _clicked without clearing any drag state.
                _clicked = hit;
            }
            else
            {
                // Any other hit, including an empty one, becomes the click and drops any bag drag
                // started on this press.
                _clicked = hit;
                _dragBag = -1;
                _dragLoc = null;
                _dragFromId = "";
                if (TryMapTeleport(UiMouse, hit))
                {
                    _clicked = "";
                }
                else if (hit.StartsWith("bar:", StringComparison.Ordinal) && _armed.Length == 0
                    && int.TryParse(hit.AsSpan(4), out int bar) && _localPlayer != null
                    && bar < _localPlayer.ActionBar.Count && _localPlayer.ActionBar[bar].Length > 0)
                {
                    _dragBar = bar;
                    _dragBarAt = uiPos;
                    _dragFromId = hit;
                    _clicked = "";
                }

                if (hit.Length == 0 && _screen == Screen.World)
                {
                    // A press on empty world closes any open dialog, and the guild bank with it.
                    if (_dialog != null)
                    {
                        _dialog = null;
                        _guildBankOpen = false;
                    }
                    bool builder = _localPlayer != null && AccountRanks.Build(_localPlayer.Role);
                    // `&&` binds tighter than `||`. The orbit is blocked for builders who are in
                    // build mode, or who have the map open on tab 0 or with place/remove armed. It
                    // is also blocked whenever the player map is open or a look is active.
                    if (!(builder && (_buildMode || _mapOpen && (_mapTab == 0 || _placeArmed || _removeArmed))) && !_playerMapOpen && !_looking)
                    {
                        _orbit = true;
                        _orbitAt = pos;
                        _orbitMoved = false;
                    }
                    else if (_mapOpen && _localPlayer != null && AccountRanks.Build(_localPlayer.Role)
                        && GroundPoint(out float mapX, out float mapZ) && (_mapTab == 0 || _placeArmed || _removeArmed))
                    {
                        // In map editing, tab 0 places spawns and every other tab applies the
                        // brush at the ground point.
                        if (_mapTab == 0) UseSpawnClick(mapX, mapZ);
                        else UseBrush(mapX, mapZ);
                    }
                    else if (_buildMode && _localPlayer != null && AccountRanks.Build(_localPlayer.Role))
                    {
                        bool hasGround = GroundPoint(out float groundX, out float groundZ);
                        // Moving or picking an NPC takes priority. Brushes and selection run only
                        // when there is no ground point or that attempt declines.
                        if (!hasGround || !TryMoveOrPickNpc(groundX, groundZ))
                        {
                            if (_selectMode)
                            {
                                if (_selMove && _selKind.Length > 0 && hasGround)
                                {
                                    // Finishes a pending move of the selection by snapping the
                                    // ground point, storing it and sending the transform.
                                    SnapPlace(ref groundX, ref groundZ);
                                    _selX = groundX;
                                    _selZ = groundZ;
                                    _selMove = false;
                                    SendXform(0);
                                }
                                else if (hasGround) TrySelect(groundX, groundZ);
                                else RaySelect();
                            }
                            else if (hasGround)
                            {
                                // Pick and fill act once per press. Water, flat and line-shaped
                                // paint start a shape that is finished on release. Other paint
                                // brushes are applied every held frame further down.
                                if (IsPickBrush()) PickTerrain(groundX, groundZ);
                                else if (IsFillBrush()) FillTerrain(groundX, groundZ);
                                else if (_brush == "water" || _brush == "flat" || (IsPaintBrush() && _groundShape == "line"))
                                    BeginShape(groundX, groundZ);
                                else if (_brush == "wall")
                                {
                                    // A wall starts on a support point with its lift when one is
                                    // found and not blocked. Otherwise it starts on the ground
                                    // with zero lift.
                                    if (TrySupport(out float wallX, out float wallZ, out float lift, out _, out bool blocked) && !blocked)
                                    {
                                        _placeLift = lift;
                                        BeginWall(wallX, wallZ);
                                    }
                                    else
                                    {
                                        _placeLift = 0f;
                                        BeginWall(groundX, groundZ);
                                    }
                                }
                                else UseBuild(groundX, groundZ);
                            }
                        }
                    }
                    else
                    {
                        // Reached when the orbit is blocked (for example, player map open or
                        // already looking) and no build or map-edit case applies.
                        HandleWorldLeftClick();
                    }
                }

                // A "field:" hit gives keyboard focus to the field with that index.
                if (hit.StartsWith("field:", StringComparison.Ordinal) && int.TryParse(hit.AsSpan(6), out int field))
                    _focus = field;
            }
        }

        if (_npcDrag && left)
        {
            // The NPC drag counts as moved once the UI cursor is more than 4 px from its start.
            // When the ground ray misses, the last valid drop point is kept.
            if (Vector2.Distance(_mousePos, _npcDragAt) > 4f) _npcDragMoved = true;
            if (GroundPoint(out float dragX, out float dragZ))
            {
                _npcDragX = dragX;
                _npcDragZ = dragZ;
            }
        }

        if (!left && _npcDrag)
        {
            // The move request is sent only if the drag moved and a ground point exists, with the
            // point snapped as for other placements. Otherwise nothing is sent.
            if (_npcDragMoved && GroundPoint(out float dropX, out float dropZ))
            {
                SnapPlace(ref dropX, ref dropZ);
                this.Send(PacketType.Gm, new GmRequest { Op = "movenpc", A = _npcDragId, X = dropX, Z = dropZ }, true);
            }
            _npcDrag = false;
            _npcDragId = "";
            _npcDragMoved = false;
        }

        if (leftReleased && _dragLoc != null)
        {
            // Each drop handler receives the element under the cursor at release time, and each
            // drag field is then reset to its none value.
            FinishDragLoc(Hit(_prevHot));
            _dragLoc = null;
            _dragBag = -1;
            _dragFromId = "";
        }
        if (leftReleased && _dragBank >= 0)
        {
            FinishDragBank(Hit(_prevHot));
            _dragBank = -1;
            _dragFromId = "";
        }
        if (leftReleased && _dragGuildBank >= 0)
        {
            FinishDragGuildBank(Hit(_prevHot));
            _dragGuildBank = -1;
            _dragFromId = "";
        }
        if (leftReleased && _dragBar >= 0)
        {
            FinishBarDrag(Hit(_prevHot), uiPos);
            _dragBar = -1;
            _dragFromId = "";
        }
        // Shape and wall finish only in build mode and over ground. If they cannot finish, their
        // flags are still cleared by the !left line below with no result.
        if (leftReleased && _shapeDrag && _buildMode && GroundPoint(out float shapeX, out float shapeZ)) FinishShape(shapeX, shapeZ);
        if (leftReleased && _wallDrag && _buildMode && GroundPoint(out float wallEndX, out float wallEndZ)) FinishWall(wallEndX, wallEndZ);

        // A texture dropped on the world (not on any panel) skins the piece under the pointer.
        if (leftReleased && _texDrag.Length > 0)
        {
            // An empty hit means the drop landed outside every panel. The renderer's skin preview
            // is cleared whether or not a request was sent.
            if (Hit(_prevHot).Length == 0 && _skinPiece.Length > 0)
            {
                RememberPieceSkin();
                this.Send(PacketType.Gm, new GmRequest
                {
                    Op = "skin",
                    A = _texDrag,
                    B = _skinPiece,
                    C = _skinBuild ? "build" : _skinProp,
                    X = _skinX,
                    Z = _skinZ
                }, true);
            }
            _texDrag = "";
            _skinPiece = "";
            _renderer.ClearSkinPreview();
        }

        if (!left) _shapeDrag = _wallDrag = false;

        // Each held-button drag moves by the offset from its grab point. For example, grabbing at
        // (100,100) with chat at (20,400) and moving to (130,90) puts chat at (50,390). Only the
        // first active branch runs each frame.
        if (left && _chatDrag == "move")
        {
            _chatX = _chatGrabX + (UiMouse.X - _chatGrab.X);
            _chatY = _chatGrabY + (UiMouse.Y - _chatGrab.Y);
        }
        else if (left && _questDrag)
        {
            _questPanelX = _questGrabX + (UiMouse.X - _questGrab.X);
            _questPanelY = _questGrabY + (UiMouse.Y - _questGrab.Y);
        }
        else if (left && _dragPanel.Length > 0)
        {
            _panelPos[_dragPanel] = new Vector2(_panelGrabX + (UiMouse.X - _panelGrab.X), _panelGrabY + (UiMouse.Y - _panelGrab.Y));
        }
        else if (left && _chatDrag == "size")
        {
            _chatW = _chatGrabW + (UiMouse.X - _chatGrab.X);
            _chatH = _chatGrabH + (UiMouse.Y - _chatGrab.Y);
        }
        else if (left && _chatDrag == "scroll")
        {
            ApplyChatScroll(UiMouse.Y);
        }

        // Only the first matching slider is updated on each held frame. The paint opacity is kept
        // between 0.05 and 1 and the chat alpha between 0.08 and 1.
        if (left && _volDrag == "vol:music") SetMusicVolume(SliderAt(_musicSlider));
        else if (left && _volDrag == "vol:sfx") SetSfxVolume(SliderAt(_sfxSlider));
        else if (left && _volDrag == "chat-alpha") _chatAlpha = Math.Clamp(SliderAt(_chatSlider), 0.08f, 1f);
        else if (left && _volDrag == "cam:sensitivity") SetCameraSensitivity(SliderAt(_camSensitivitySlider));
        else if (left && _volDrag == "cam:distance") SetCameraDistance(SliderAt(_camDistanceSlider));
        else if (left && _volDrag == "cam:smoothing") SetCameraSmoothing(SliderAt(_camSmoothingSlider));
        else if (left && _volDrag == "cam:fov") SetCameraFov(SliderAt(_camFovSlider));
        else if (left && _groundStrengthDrag) SetGroundStrengthSlider(SliderAt(_groundStrengthSlider));
        else if (left && _opacityDrag) _paintOpacity = Math.Clamp(SliderAt(_opacitySlider), 0.05f, 1f);
        else if (left && _brushDrag) SetBrushSlider(SliderAt(_brushSlider));
        else if (left && _charHeightDrag) SetCharHeightSlider(SliderAt(_charHeightSlider));
        else if (left && _charWidthDrag) SetCharWidthSlider(SliderAt(_charWidthSlider));

        // Releasing any drag persists what it changed.
        if (!left)
        {
            // A pending audio change also triggers a save on release, even when no drag was
            // active.
            if (_volDrag.Length > 0 || _chatDrag.Length > 0 || _questDrag || _dragPanel.Length > 0 || _audioDirty)
                SaveSettings();
            _volDrag = "";
            _chatDrag = "";
            _questDrag = false;
            _dragPanel = "";
            _brushDrag = false;
            _groundStrengthDrag = false;
            _opacityDrag = false;
            _charHeightDrag = false;
            _charWidthDrag = false;
            _audioDirty = false;
        }

        // Stored only after every edge check above has run. On cover frames the forced false
        // values are what get stored.
        _leftWas = left;
        _rightWas = right;

        if (!left)
        {
            // Painting continues on each held frame in build mode with a non-line paint brush, but
            // only while not looking, not dragging a paint slider, and not over any interface
            // element.
            _paintHas = false;
        }
        else if (_buildMode && !_mapOpen && !_selectMode && _localPlayer != null && AccountRanks.Build(_localPlayer.Role)
            && IsPaintBrush() && _groundShape != "line" && !_looking && !_brushDrag && !_groundStrengthDrag && !_opacityDrag
            && Hit(_prevHot).Length == 0 && GroundPoint(out float paintX, out float paintZ))
        {
            PaintTerrain(paintX, paintZ);
        }

        if (!left)
        {
            // Releasing ends the stroke. With the cells and anchors back at -1, the next press
            // always stamps its first pixel.
            _paintCell = _texCell = -1;
            _texAnchor = -1;
            _texSnap = null;
            _paintAnchor = -1;
            _paintSnap = null;
        }

        if (left && _texOpen)
        {
            string texHit = Hit(_prevHot);
            if (texHit.StartsWith("texpix:", StringComparison.Ordinal) && int.TryParse(texHit.AsSpan(7), out int texPixel))
            {
                // Pick and fill fire once per pixel entered, so holding still does not repeat
                // them. Other tools stamp on every held frame.
                bool once = _texTool == "pick" || _texTool == "fill";
                if (!once || texPixel != _texCell)
                {
                    _texCell = texPixel;
                    StampTex(texPixel);
                }
            }
        }

        if (left && _forgeOpen)
        {
            string forgeHit = Hit(_prevHot);
            if (forgeHit.StartsWith("pix:", StringComparison.Ordinal) && int.TryParse(forgeHit.AsSpan(4), out int forgePixel))
            {
                // The forge editor follows the same rule, with copy and paste also limited to once
                // per pixel.
                bool once = _paintTool == "pick" || _paintTool == "fill" || _paintTool == "copy" || _paintTool == "paste";
                if (!once || forgePixel != _paintCell)
                {
                    _paintCell = forgePixel;
                    StampPaint(forgePixel);
                }
            }
        }
    }

    /// <summary>
    /// Stores the grab point and the chat origin for the move branch in ReadMouse, and marks the
    /// chat layout as customised.
    /// </summary>
    private void BeginChatMove()
    {
        _chatDrag = "move";
        _chatGrab = UiMouse;
        _chatGrabX = _chatX;
        _chatGrabY = _chatY;
        _chatCustom = true;
    }

    /// <summary>
    /// Nothing is drawn or updated while minimized, so _prevHot keeps the last frame's zones.
    /// </summary>
    private void OnRender(double dt)
    {
        if (_minimized) return;

        ResolveInteractTarget();
        _gl.Viewport(0, 0, (uint)_fbW, (uint)_fbH);
        // The scissor test is turned off so that the clear below covers the whole framebuffer.
        _gl.Disable(EnableCap.ScissorTest);
        if (_screen != Screen.Login)
        {
            // Dungeons use an interior sky built from their light level, fog and colour (with a
            // fixed fallback colour) and get no weather. Elsewhere the sky follows the day clock.
            Quaririx.Shared.WorldGen.Sky sky = _dayIsDungeon
                ? Quaririx.Shared.WorldGen.Interior(_dayLightLevel, GameColors.Hex(_dayLightColor, new Vector3(0.54f, 0.48f, 0.39f)), _dayFog)
                : Quaririx.Shared.WorldGen.SampleSky(_dayClock, _dayMinutes, _nightMinutes, _fadeMinutes);
            _renderer.ApplyDaylight(sky);
            _renderer.ApplyWeather(_dayIsDungeon ? "" : Quaririx.Shared.WorldGen.WeatherAt(_x, _z));
        }
        _gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

        // Once the loading screen has been shown the world is drawn underneath it.
        bool showWorld = !_loadingActive || _loadingPresented;
        // _worldDrawn is set on login frames too, as long as loading is not hiding the world.
        if (showWorld && _screen != Screen.Login) DrawWorld();
        if (showWorld) _worldDrawn = true;

        _renderer.BeginUi();
        // The interface pass rebuilds the hot zones and tooltips from scratch each frame.
        _hot.Clear();
        _tip.Clear();
        _hotClip = default;
        DrawInterface();
        if (_screen == Screen.World) AddActorHoverTip();
        if (_screen == Screen.World) AddSignHoverTip();
        if (_screen == Screen.World) AddDungeonGateHoverTip();
        if (_screen == Screen.World) AddProfessionNodeHoverTip();
        _renderer.FlushUi();

        _prevHot.Clear();
        // ReadMouse resolves hits against this copy. Zones added by the overlays below come after
        // the copy, and _hot is cleared before the next one, so those zones are never hit-tested.
        _prevHot.AddRange(_hot);
        _clicked = "";

        // Each overlay is drawn in its own UI batch after the main flush, so it is layered above
        // the interface.
        if (DragActive)
        {
            _renderer.BeginUi();
            DrawDragSprite();
            _renderer.FlushUi();
        }
        if (_tip.Count > 0)
        {
            _renderer.BeginUi();
            DrawTooltip();
            _renderer.FlushUi();
        }
        if (_loadingActive)
        {
            _renderer.BeginUi();
            DrawLoadingScreen();
            _renderer.FlushUi();
            // Set after the first loading frame, so the world starts drawing beneath the loading
            // screen from the next frame on.
            _loadingPresented = true;
        }
    }
}
