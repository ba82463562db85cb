/*
 * Renders the world each frame and runs local movement prediction, targeting and click picking.
 * DrawWorld builds the camera from the predicted player position, or from an orbit around the
 * first town on other screens. It then draws terrain, editor and target rings, nearby actors, the
 * local avatar, water and weather, in that order. MoveTick sends numbered move requests, predicts
 * each one with MovementMotor.Step and queues it in _pendingMoves. ApplyMoveAck adopts the server
 * state, replays the unacked inputs and folds the difference into _corrX/_corrZ. PickActor,
 * NearestHostile and CanAttack feed the targeting methods, which report each choice in a
 * SelectTarget packet.
 */
using System;
using System.Linq;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
    {
        /// <summary>
        /// Runs once per drawn frame. Renderer settings are pushed before BeginWorld, and terrain
        /// is drawn on every screen. Everything after the Screen.World check is drawn only in the
        /// world.
        /// </summary>
        private void DrawWorld()
        {
            Vector3 target, eye;
            // The chase camera uses the predicted _x/_z plus the residual correction, so it lines
            // up with where the local avatar is drawn further down.
            if (_screen == Screen.World && _havePos)
            {
                float x = _x + _corrX, z = _z + _corrZ;
                // In build mode the height is the free-fly _flyY. Otherwise the feet sit at the
                // terrain stand height plus the current jump or fall offset _air.
                float groundFeetY = _buildMode ? _flyY : WorldGen.Stand(x, z) + _air;
                Vector3 playerPos = new(x, groundFeetY, z);
                Vector3 camPivotOffset = CameraPivotOffset(playerPos);
                Vector3 pivotPos = playerPos + camPivotOffset;
                // The eye sits _dist behind the pivot along the yaw and rises with pitch. For
                // example, pitch 0 puts the eye a full _dist back horizontally at pivot height
                // +1.5, while the target stays at +1.45.
                float cp = MathF.Cos(_pitch), sp = MathF.Sin(_pitch);
                target = new(pivotPos.X, pivotPos.Y + 1.45f, pivotPos.Z);
                eye = new(pivotPos.X - MathF.Sin(_yaw) * _dist * cp, pivotPos.Y + 1.5f + _dist * sp,
                    pivotPos.Z - MathF.Cos(_yaw) * _dist * cp);
                // Stored so the local avatar later in this method is drawn at the same offset
                // pivot. The menu branch zeroes it.
                _camPivotOffset = camPivotOffset;
                // The collision pull-in runs before the shake, so the shake offset is added to the
                // final eye rather than being pulled back in.
                if (_camCollision)
                    eye = PullCamera(target, eye);
                eye += ShakeOffset(target, eye);
            }
            else
            {
                // Preview the start town with a slow orbit behind the menu.
                TownDef t = WorldGen.Zone.Towns.Count > 0
                    ? WorldGen.Zone.Towns[0]
                    : new TownDef { X = 200, Z = 200 };
                // When the zone lists no towns, the orbit centres on (200, 200).
                float gy = WorldGen.Height(t.X, t.Z);
                target = new(t.X, gy + 2f, t.Z);
                // The eye circles at radius 34 and 18 above the target. At 0.12 rad per unit of
                // _time, one lap takes about 52 units.
                float a2 = _time * 0.12f;
                eye = target + new Vector3(MathF.Sin(a2) * 34f, 18f, MathF.Cos(a2) * 34f);
                _camPivotOffset = Vector3.Zero;
            }

            _renderer.Time = _time;
            _renderer.LimitChunkBuilds = _loadingActive;
            _renderer.BeginWorld(eye, target, (float)_fbW / _fbH, _camFov);
            // Weather is sampled at the camera target, not the eye, on both the menu and the world
            // screens.
            _renderer.ApplyWeather(WorldGen.WeatherAt(target.X, target.Z));
            _renderer.ApplyPoints();
            // The skin preview shows only while both a texture drag and a target piece are set. In
            // every other case it is cleared, so a stale preview does not linger.
            if (_texDrag.Length > 0 && _skinPiece.Length > 0)
                _renderer.SetSkinPreview(_skinBuild, _skinProp, _skinX, _skinZ, _skinPiece, _texDrag);
            else
                _renderer.ClearSkinPreview();
            // These renderer sets are cleared and refilled from the client's own collections every
            // frame, so a removal is reflected on the next frame.
            _renderer.GatherSpark.Clear();
            foreach (string id in _gatherSpark) _renderer.GatherSpark.Add(id);
            _renderer.GatherHidden.Clear();
            foreach (string id in _gatherHidden) _renderer.GatherHidden.Add(id);
            _renderer.ProfessionHidden.Clear();
            foreach (string t in _professionHidden) _renderer.ProfessionHidden.Add(t);
            // Hidden gather nodes are shown only to accounts whose role passes AccountRanks.Build.
            _renderer.ShowGatherHidden = _localPlayer != null && AccountRanks.Build(_localPlayer.Role);

            // Terrain is built around the camera target. On non-world screens this is the last
            // draw, which gives the menu its backdrop.
            _renderer.DrawTerrain(target.X, target.Z);
            if (_screen != Screen.World) return;

            // Editor overlays appear only for build-rank accounts, and only while build mode or
            // the map is open.
            if (_localPlayer != null && AccountRanks.Build(_localPlayer.Role) &&
                (_buildMode || _mapOpen))
            {
                foreach (SpawnerDto sp in _spawners)
                {
                    bool on = sp.Id == _selectedSpawn;
                    // Disabled spawners get dim red, the selected one pale yellow and the rest
                    // amber. Disabled takes priority over selected.
                    Vector3 ring = !sp.Enabled
                        ? new Vector3(0.45f, 0.2f, 0.2f)
                        : on
                            ? new Vector3(1f, 1f, 0.85f)
                            : new Vector3(0.95f, 0.85f, 0.2f);
                    _renderer.DrawRing(sp.X, sp.Z, ring, 0f);
                }

                DrawBrushGhost();
                // An empty _selKind means nothing is selected, so no selection ring is drawn.
                if (_selKind.Length > 0)
                    _renderer.DrawRing(_selX, _selZ, new Vector3(0.3f, 0.95f, 0.5f), _selY);
                if (_selectedNpc.Length > 0)
                {
                    foreach (ActorView a in _actors.Values)
                    {
                        // Rings every kind-2 actor whose template matches the selected NPC name,
                        // ignoring case, so all instances of that template light up.
                        if (a.Kind == 2 && a.Template.Equals(_selectedNpc, StringComparison.OrdinalIgnoreCase))
                            _renderer.DrawRing(a.X, a.Z, new Vector3(0.3f, 0.85f, 0.45f), 0f);
                    }
                }

                if (_npcDrag) _renderer.DrawRing(_npcDragX, _npcDragZ, new Vector3(1f, 0.85f, 0.3f), 0f);
            }

            // A ghost gets two rings at its corpse position in two blues; the second passes 0.7 as
            // the last argument instead of 0.
            if (_localPlayer is { Ghost: true })
            {
                _renderer.DrawRing(_localPlayer.CorpseX, _localPlayer.CorpseZ, new Vector3(0.55f, 0.78f, 1f), 0f);
                _renderer.DrawRing(_localPlayer.CorpseX, _localPlayer.CorpseZ, new Vector3(0.35f, 0.55f, 0.9f), 0.7f);
            }
            // The target ring is skipped for kind 4. Kind 1 is magenta, kind 3 takes its colour
            // from ThreatColor comparing the two levels, and any other kind is red.
            if (_localPlayer?.TargetId is { } targetId && _actors.TryGetValue(targetId, out ActorView? targetActor) &&
                targetActor.Kind != 4)
            {
                Vector3 c = targetActor.Kind switch
                {
                    1 => new Vector3(0.85f, 0.3f, 0.95f),
                    3 => ThreatColor(_localPlayer.Level, targetActor.Level),
                    _ => new Vector3(0.9f, 0.25f, 0.18f),
                };
                _renderer.DrawRing(targetActor.X, targetActor.Z, c, 0f);
            }

            // The interact highlight prefers a known actor id. When the id is 0 or not in _actors,
            // it falls back to the anchor of a named world target.
            if (_interact.Valid)
            {
                Vector3 c = new(0.95f, 0.82f, 0.42f);
                if (_interact.ActorId != 0 && _actors.TryGetValue(_interact.ActorId, out ActorView? actor))
                    _renderer.DrawRing(actor.X, actor.Z, c, 0f);
                else if (_interact.WorldTarget.Length > 0 &&
                         WorldTargetAnchor(_interact.WorldTarget, out Vector3 anchor))
                    _renderer.DrawRing(anchor.X, anchor.Z, c, 0f);
            }

            // Every other visible actor within 170 m of the camera target.
            float maxDrawSq = 170f * 170f;
            // Scratch outputs for TryWater, shared by the whole loop and overwritten on each call.
            float waterSurface = 0f, waterFloor = 0f, waterDepth = 0f;
            foreach (ActorView a in _actors.Values)
            {
                // The local player is skipped here and drawn after the loop from predicted state.
                if (_localPlayer != null && a.Id == _localPlayer.EntityId) continue;
                if (Hidden(a)) continue;
                float dx = a.X - target.X, dz = a.Z - target.Z;
                // Culling uses XZ distance only. For example, an actor 100 m east and 140 m north
                // of the target gives 10000 + 19600 = 29600, which exceeds 28900, so it is not
                // drawn.
                if (dx * dx + dz * dz > maxDrawSq) continue;
                // Kind-5 actors whose template is a listed effect are drawn as a ground effect at
                // terrain height and skip the body path. Other kind-5 actors fall through to the
                // body path.
                if (a.Kind == 5 && IsWorldEffect(a.Template))
                {
                    _renderer.DrawEffect(new Vector3(a.X, WorldGen.Stand(a.X, a.Z), a.Z), a.Yaw, a.Template,
                        a.HpPct, _time);
                    continue;
                }

                // An actor counts as dead if it is kind 4, plays anim 3, or is kind 3 at or below
                // 0.1% HP. The && binds tighter than the ||.
                bool dead = a.Kind == 4 || a.Anim == 3 || a.HpPct <= 0.001f && a.Kind == 3;
                float y = WorldGen.Stand(a.X, a.Z) + a.Air;
                // Airborne means anim 5 or more than 0.05 of air under the feet.
                bool airborne = a.Anim == 5 || a.Air > 0.05f;
                bool mounted = a.Mounted && !dead && !a.Ghost;
                if (a.Lootable && dead)
                    _renderer.DrawLootCorpse(new Vector3(a.X, y, a.Z), _time);
                string mesh = VisualMesh(a);
                // The hover bob and water float apply only to living, unmounted bodies. Aquatic
                // bodies are raised to 0.35 below the water surface but are never lowered.
                if (!dead && !mounted)
                {
                    if (CreatureBodies.IsAirborne(mesh))
                        y += CreatureBodies.HoverHeight(mesh) + MathF.Sin(_time * 2f + a.Phase) * 0.12f;
                    else if (CreatureBodies.IsAquatic(mesh) &&
                             WorldGen.TryWater(a.X, a.Z, ref waterSurface, ref waterFloor, ref waterDepth))
                        y = MathF.Max(y, waterSurface - 0.35f);
                }

                // The mount is drawn at y and the rider MountSaddleHeight above it. The rider's
                // own anim and airborne flags are passed as false.
                if (mounted)
                {
                    DrawMount(a.X, a.Z, a.Yaw, a.MountItemId, a.Phase, a.Gait, _time, y);
                    _renderer.DrawActor(new Vector3(a.X, y + MountSaddleHeight, a.Z), a.Yaw, a.Colors, mesh, a.Kind,
                        a.Phase, a.Gait, a.Attack, false, false, dead, _time, true);
                }
                else if (a.Ghost)
                    _renderer.DrawGhostActor(new Vector3(a.X, y, a.Z), a.Yaw, a.Colors, mesh, a.Kind, a.Phase,
                        a.Gait, a.Attack, a.Anim == 4, airborne, _time);
                else
                    _renderer.DrawActor(new Vector3(a.X, y, a.Z), a.Yaw, a.Colors, mesh, a.Kind, a.Phase, a.Gait,
                        a.Attack, a.Anim == 4, airborne, dead, _time, false,
                        emote: EmotePose(a.Anim), model: VisualModel(a));
            }

            // The local avatar uses the predicted position plus correction, the camera pivot
            // offset and _face. It is drawn only once the server has sent an actor entry for it,
            // since phase, gait and attack come from that entry.
            if (_localPlayer != null && _havePos && _actors.TryGetValue(_localPlayer.EntityId, out ActorView? mine))
            {
                byte[] colors = SelfColors();
                float x = _x + _corrX, z = _z + _corrZ;
                float y = (_buildMode ? _flyY : WorldGen.Stand(x, z) + _air) + _camPivotOffset.Y;
                float sx = x + _camPivotOffset.X, sz = z + _camPivotOffset.Z;
                // A non-empty Transform replaces the body mesh. It also blocks the mount branch
                // and suppresses the gather tool.
                string selfTransform = _localPlayer.Transform.Length > 0 ? _localPlayer.Transform : "";
                // The mount is drawn only when the avatar is untransformed, mounted, out of build
                // mode, above 0 HP and not a ghost.
                if (_localPlayer.Transform.Length == 0 && _localPlayer.Mounted && !_buildMode && _localPlayer.Hp > 0f && !_localPlayer.Ghost)
                {
                    DrawMount(sx, sz, _face, _localPlayer.MountItemId, mine.Phase, mine.Gait, _time, y);
                    WearPaints();
                    _renderer.DrawActor(new Vector3(sx, y + MountSaddleHeight, sz), _face, colors, "", 1,
                        mine.Phase, mine.Gait, mine.Attack, false, false, _localPlayer.Hp <= 0f, _time, true);
                }
                else if (_localPlayer.Ghost)
                {
                    WearPaints();
                    _renderer.DrawGhostActor(new Vector3(sx, y, sz), _face, colors, "", 1, mine.Phase, mine.Gait,
                        mine.Attack, mine.Anim == 4, !_buildMode && _air > 0.05f, _time);
                }
                else
                {
                    WearPaints();
                    _renderer.DrawActor(new Vector3(sx, y, sz),
                        _face, colors, selfTransform, 1,
                        mine.Phase, mine.Gait, mine.Attack, mine.Anim == 4, !_buildMode && _air > 0.05f,
                        _localPlayer.Hp <= 0f, _time, false,
                        gatherTool: selfTransform.Length > 0 ? "" : GatherTool(),
                        emote: EmotePose(mine.Anim));
                }
            }

            // The underwater test uses the renderer's final eye and runs before the water is
            // drawn.
            if (WorldGen.InWater3D(_renderer.Eye.X, _renderer.Eye.Y, _renderer.Eye.Z, out float waterY))
                _renderer.ApplyUnderwaterSky(waterY);
            _renderer.DrawWater();
            _renderer.DrawSplashes();
            _renderer.DrawWeather(eye);
        }

        /// <summary>
        /// Templates in this list are drawn as ground effects rather than bodies when the actor is
        /// kind 5.
        /// </summary>
        private static bool IsWorldEffect(string template) => template is
            "shockwave" or "blink_out" or "polymorph" or "trap_snap" or "explosion" or
            "duel_flag" or "earthshatter" or "charge" or "poison" or "volley" or "rend" or
            "hook" or "trap" or "poop" or "blink_in" or "pet_heal" or "smoke" or "mana_shield" or
            "flamestrike" or "frost_nova" or "pee_puddle" or "pet_feed_heal";

        // Anim codes from 6 up are emote poses; lower codes map to no emote.
        private static byte EmotePose(byte anim) => anim >= 6 ? anim : (byte)0;

        /// <summary>
        /// Draws a horse mesh as a kind-3 actor at the given position, yaw, phase and gait, with
        /// attack 0 and every flag off.
        /// </summary>
        private void DrawMount(float x, float z, float yaw, string mountItemId, float phase, float gait,
            float time, float y)
        {
            // Item color drives the horse body and mane; default is brown, the mane a darker shade.
            Vector3 color = new(0.48f, 0.33f, 0.2f);
            if (mountItemId.Length > 0 && _content.Items.TryGetValue(mountItemId, out ItemDef? item) &&
                item.Color is { Length: >= 3 })
                color = new Vector3(item.Color[0], item.Color[1], item.Color[2]);
            // Twelve bytes: the body colour twice, then the mane colour twice. The default brown
            // becomes 122, 84, 51 and its 0.7 mane 85, 58, 35, because the byte cast truncates.
            Vector3 mane = color * 0.7f;
            byte[] colors =
            {
                (byte)(color.X * 255), (byte)(color.Y * 255), (byte)(color.Z * 255),
                (byte)(color.X * 255), (byte)(color.Y * 255), (byte)(color.Z * 255),
                (byte)(mane.X * 255), (byte)(mane.Y * 255), (byte)(mane.Z * 255),
                (byte)(mane.X * 255), (byte)(mane.Y * 255), (byte)(mane.Z * 255),
            };
            _renderer.DrawActor(new Vector3(x, y, z), yaw, colors, "horse", 3, phase,
                gait, 0f, false, false, false, time);
        }

        /// <summary>
        /// Draws the local avatar at the origin, facing yaw 0.6, into the preview rectangle, then
        /// blits it. The draw must sit between BeginPreview and EndPreview.
        /// </summary>
        private void DrawPaperdoll()
        {
            Rect pv = PaperRect();
            _renderer.BeginPreview((int)pv.X, (int)pv.Y, (int)pv.W, (int)pv.H, 1.8f);
            WearPaints();    // outfitter preview shows the actual wear colors
            _renderer.DrawActor(Vector3.Zero, 0.6f, SelfColors(), "", 1, 0f, 0f, 0f, false, false, false,
                _time);
            _renderer.EndPreview();
            _renderer.BlitPreview();
        }

        /// <summary>
        /// Zeroing every wear slot and family first keeps whatever an earlier draw left on the
        /// renderer off this NPC. The model spins at 0.45 rad per unit of _time.
        /// </summary>
        private void DrawNpcStage()
        {
            _renderer.WearHelm = _renderer.WearChest = _renderer.WearLegs = _renderer.WearBoots =
                _renderer.WearMain = _renderer.WearOff = 0;
            _renderer.HelmFamily = _renderer.ChestFamily = _renderer.LegsFamily = _renderer.BootsFamily =
                _renderer.MainFamily = _renderer.OffFamily = "";
            _renderer.BeginPreview((int)_npcStage.X, (int)_npcStage.Y, (int)_npcStage.W, (int)_npcStage.H, 1.8f);
            _renderer.DrawActor(Vector3.Zero, _time * 0.45f, NpcPreviewColors(), "", 2, 0f, 0f, 0f, false, false,
                false, _time, model: _npcModelPath.Trim());
            _renderer.EndPreview();
            _renderer.BlitPreview();
        }

        /// <summary>
        /// Works like the NPC stage, but draws a kind-3 actor using EnemyMesh, the enemy colours
        /// and the enemy model path.
        /// </summary>
        private void DrawEnemyStage()
        {
            _renderer.WearHelm = _renderer.WearChest = _renderer.WearLegs = _renderer.WearBoots =
                _renderer.WearMain = _renderer.WearOff = 0;
            _renderer.HelmFamily = _renderer.ChestFamily = _renderer.LegsFamily = _renderer.BootsFamily =
                _renderer.MainFamily = _renderer.OffFamily = "";
            _renderer.BeginPreview((int)_enemyStage.X, (int)_enemyStage.Y, (int)_enemyStage.W, (int)_enemyStage.H,
                1.8f);
            _renderer.DrawActor(Vector3.Zero, _time * 0.45f, EnemyPreviewColors(), EnemyMesh(), 3, 0f, 0f, 0f,
                false, false, false, _time, model: _enemyModelPath.Trim());
            _renderer.EndPreview();
            _renderer.BlitPreview();
        }

        /// <summary>
        /// Runs per input tick, and the order matters. The move is sent, then predicted with
        /// identical values, then recorded with its speed. Only then does _inputSeq advance, so the
        /// next call gets a fresh number.
        /// </summary>
        private void MoveTick(float dt)
        {
            if (_travelLeft > 0f) return; // the ride is server-scripted; movement input is ignored
            // Dead non-ghosts send no movement, while ghosts still move.
            if (_localPlayer == null || (_localPlayer.Hp <= 0f && !_localPlayer.Ghost)) return;
            // Build-rank fly moves the client directly through FlyPredict and sends a Fly/God
            // request without a Seq. No pending move is kept, and ApplyMoveAck ignores acks while
            // in build mode.
            if (_buildMode && AccountRanks.Build(_localPlayer.Role))
            {
                // Free build fly.
                FlyPredict(dt);
                MoveInput(out float f, out float s);
                Send(PacketType.Move, new MoveRequest
                {
                    Forward = f, Strafe = s, Yaw = _orbit ? _face : _yaw,
                    Fly = true, God = true,
                });
                return;
            }
            if (!_havePos) return;
            MoveInput(out float inForward, out float inStrafe);
            bool flyRequested = _buildMode && AccountRanks.Build(_localPlayer.Role);
            float predYaw = _orbit ? _face : _yaw;
            bool predJump = !flyRequested && _jumpSend > 0f;
            bool predDive = !flyRequested && !Typing() && (Held(Key.X) || Held(Key.ControlLeft));
            bool predMounted = _localPlayer.Mounted && !_buildMode && !_localPlayer.Ghost;
            // Sprint is gated off while flying or mounted.
            bool predSprint = !flyRequested && !predMounted && SprintHeld();
            _sprintHeld = predSprint;

            float sendF = inForward, sendS = inStrafe;
            if (flyRequested && (Held(Key.ShiftLeft) || Held(Key.ShiftRight)))
            {
                sendF *= 2f;
                sendS *= 2f;
            }

            // The uint increment wraps from 0xFFFFFFFF to 0, which SeqLE treats as newer.
            uint seq = _inputSeq + 1;
            Send(PacketType.Move, new MoveRequest
            {
                Forward = sendF, Strafe = sendS, Yaw = predYaw,
                Jump = predJump, Fly = flyRequested,
                God = _buildMode && AccountRanks.Build(_localPlayer.Role) || (_gmOpen && AccountRanks.Guide(_localPlayer.Role)),
                Dive = predDive, Seq = seq, Sprint = predSprint,
            });
            // Predict locally with exactly the input that was sent.
            PredictMove(sendF, sendS, predYaw, predJump, flyRequested, predDive, predMounted, predSprint,
                dt);
            // The speed is captured at send time, so a replay reproduces this step even if the ack
            // speed changes in between.
            _pendingMoves.Add(new PendingMove
            {
                Seq = seq, Forward = sendF, Strafe = sendS, Yaw = predYaw, Jump = predJump,
                Dive = predDive, Fly = flyRequested, Sprint = predSprint,
                Speed = CurrentSpeed(predSprint),
            });
            // The oldest entry is dropped past 128, so the list never grows without bound.
            if (_pendingMoves.Count > 128)
                _pendingMoves.RemoveAt(0); // safety net; a full ring means the ack stream died
            _inputSeq = seq;
        }

        // Authority speed for the active locomotion state: ack-provided, else the last player
        // snapshot, else the common guard of 5.2.
        private float CurrentSpeed(bool sprint = false)
        {
            // The base speed is the ack speed if above 0.1, else the snapshot MoveSpeed if above
            // 0.1, else 5.2. If the last ack was sprinting, the 1.1 factor is divided out first.
            // For example, an ack of 5.72 while sprinting yields 5.2 for walking and 5.72 for a
            // sprint request.
            float s = _ackSpeed > 0.1f ? _ackSpeed : (_localPlayer != null && _localPlayer.MoveSpeed > 0.1f ? _localPlayer.MoveSpeed : 5.2f);
            float sprintMult = 1.1f;
            if (_ackSprinting) s /= sprintMult;
            if (sprint) s *= sprintMult;
            return s;
        }

        private void PredictMove(float forward, float strafe, float yaw, bool jump, bool fly, bool dive,
            bool mounted, bool sprint, float dt)
        {
            float speed = CurrentSpeed(sprint);
            // Motor state is seeded from the client fields and written back after Step. This lets
            // PredictMove and the replay in ApplyMoveAck advance the same fields the same way.
            MoveState st = new() { X = _x, Z = _z, Yaw = _face, Air = _air, AirVel = _airVel,
                AirTime = _airTime, ApexY = _jumpApexY };
            MoveInput inp = new() { Forward = forward, Strafe = strafe, Yaw = yaw, Jump = jump,
                Fly = fly, Dive = dive, Sprint = sprint };
            MovementMotor.Step(ref st, ref inp, dt, speed, mounted);
            _x = st.X;
            _z = st.Z;
            // While mouse-looking, facing is left to UpdateFacing instead of the motor.
            if (!_looking)
                _face = st.Yaw;
            _air = st.Air;
            _airVel = st.AirVel;
            _airTime = st.AirTime;
            _jumpApexY = st.ApexY;
            // Water entry/exit spawns a splash.
            bool inWater = WorldGen.InWater3D(_x, WorldGen.Stand(_x, _z) + _air + 0.8f, _z, out float wy);
            if (inWater != _meWasInWater)
            {
                _meWasInWater = inWater;
                _renderer.SpawnWaterSplash(_x, wy, _z);
            }
        }

        // Fly camera walk in build mode. Hold Shift for the fast speed.
        private void FlyPredict(float dt)
        {
            // Speed is 14, or 28 with Shift held. Input longer than 1 is normalised; for example,
            // f = 1 and s = 1 has length 1.414 and becomes 0.707 each, so diagonal motion is no
            // faster.
            float flySpeed = (Held(Key.ShiftLeft) || Held(Key.ShiftRight)) ? 28f : 14f;
            MoveInput(out float f, out float s);
            float mag = MathF.Sqrt(f * f + s * s);
            if (mag > 1f)
            {
                f /= mag;
                s /= mag;
            }
            float yaw = _orbit ? _face : _yaw;
            // Forward maps to (sin yaw, cos yaw) on X/Z, and strafe to (cos yaw, −sin yaw).
            float cy = MathF.Sin(yaw), cz = MathF.Cos(yaw);
            _x += (cy * f + cz * s) * flySpeed * dt;
            _z += (cz * f - cy * s) * flySpeed * dt;
            if (!Typing() && Held(Binds["Jump"])) _flyY += flySpeed * dt;
            if (!Typing() && (Held(Key.X) || Held(Key.ControlLeft))) _flyY -= flySpeed * dt;
            // Fly height is clamped to 0.2–80.2 above the terrain, and X/Z to 4 inside the zone
            // edges. The jump state is zeroed so leaving fly starts from the ground.
            float floor = WorldGen.Height(_x, _z) + 0.2f;
            _flyY = Math.Clamp(_flyY, floor, floor + 80f);
            _x = Math.Clamp(_x, 4f, WorldGen.Zone.Size - 4f);
            _z = Math.Clamp(_z, 4f, WorldGen.Zone.Size - 4f);
            _air = 0f;
            _airVel = 0f;
        }

        private void UpdateFacing(float dt)
        {
            // Panned orbit: the avatar holds its locomotion direction while the eye swings.
            if (_orbit) return;
            // The turn amount passed to TurnToward is 14 × dt, for example 0.224 at dt 0.016.
            MoveInput(out float forward, out float strafe);
            bool walking = forward * forward + strafe * strafe > 0.01f;

            // While mouse-looking, _face follows _yaw only once the look has moved.
            if (_looking)
            {
                if (_lookMoved)
                    _face = Rules.TurnToward(_face, _yaw, 14f * dt);
                return;
            }

            // Walking faces the movement direction. When idle and not typing, the player faces a
            // living kind-3 target. Otherwise the current facing is kept.
            float desired = _face;
            if (walking)
                desired = Rules.MoveYaw(_yaw, forward, strafe);
            else if (!Typing() && _localPlayer?.TargetId is { } step &&
                     _actors.TryGetValue(step, out ActorView? stepActor) && stepActor.Kind == 3 &&
                     stepActor.HpPct > 0.001f)
                desired = MathF.Atan2(stepActor.X - _x, stepActor.Z - _z);

            _face = Rules.TurnToward(_face, desired, 14f * dt);
        }

        // Correction on authoritative snapshot: adopt the acked state, then replay the pending
        // inputs newer than the ack through the shared prediction tick.
        private void ApplyMoveAck(MoveAckDto ack)
        {
            // Acks are ignored in build mode and during scripted travel, so the prediction state
            // is left untouched there.
            if (_localPlayer == null || _buildMode) return;
            if (_travelLeft > 0f) return; // the scripted ride owns X/Z; prediction stays on hold
            // SeqLE compares by unsigned difference: a = 0xFFFFFFFE and b = 1 gives 3, which
            // passes. An ack equal to the last one also passes; only older numbers are dropped.
            if (!SeqLE(_lastAckSeq, ack.Seq)) return; // duplicate / reordered datagram guard
            _lastAckSeq = ack.Seq;
            if (ack.Speed > 0.1f) _ackSpeed = ack.Speed;
            // Records whether the acked speed included the sprint factor, so CurrentSpeed can
            // divide it out. The lookup must happen before RemoveAll drops the acked move.
            _ackSprinting = _pendingMoves.Any(p => p.Seq == ack.Seq && p.Sprint) || _sprintHeld;

            // Inputs at or before the ack are finished; the rest are still in flight and get
            // replayed.
            _pendingMoves.RemoveAll(p => SeqLE(p.Seq, ack.Seq));
            // A plain unsigned max keeps _inputSeq from falling behind an ack, so new moves are
            // numbered after it.
            _inputSeq = MathMax(_inputSeq, ack.Seq);

            // Saves the position predicted before the ack, which the correction below is measured
            // against.
            float px = _x, pz = _z;
            _x = ack.X;
            _z = ack.Z;
            _air = ack.Air;
            _airVel = ack.AirVel;

            // Replay unacked inputs with the exact per-tick speed captured at send time, so a
            // sprint toggle mid-flight replays identically to how it was predicted.
            foreach (PendingMove rp in _pendingMoves)
            {
                float moveSpeed = rp.Speed > 0.1f ? rp.Speed : CurrentSpeed(rp.Sprint);
                MoveState st = new() { X = _x, Z = _z, Yaw = _face, Air = _air, AirVel = _airVel,
                    AirTime = _airTime, ApexY = _jumpApexY };
                MoveInput inp = new() { Forward = rp.Forward, Strafe = rp.Strafe, Yaw = rp.Yaw,
                    Jump = rp.Jump, Fly = rp.Fly, Dive = rp.Dive, Sprint = rp.Sprint };
                // Every replay step uses a fixed 0.05 step and the current mount flag, not the dt
                // used when the move was first predicted.
                MovementMotor.Step(ref st, ref inp, 0.05f, moveSpeed, _localPlayer.Mounted);
                _x = st.X;
                _z = st.Z;
                if (!_looking)
                    _face = st.Yaw;
                _air = st.Air;
                _airVel = st.AirVel;
                _airTime = st.AirTime;
                _jumpApexY = st.ApexY;
            }
            // Adding old minus new keeps the drawn position _x + _corrX unchanged. For example,
            // predicted 10.0 and reconciled 9.4 add 0.6, so the avatar still draws at 10.0.
            _corrX += px - _x;
            _corrZ += pz - _z;
            // A residual over 2.5 is discarded and the smoothed eye reset, so a large jump snaps
            // into place.
            if (MathF.Sqrt(_corrX * _corrX + _corrZ * _corrZ) > 2.5f)
            {
                _corrX = 0f;
                _corrZ = 0f;
                _haveSmoothEye = false; // a teleport must snap, not glide
            }
            _havePos = true;
        }

        /// Wraparound ack clock: true when a is not after b (newer handles wrap).
        private static bool SeqLE(uint a, uint b) => (b - a) < 0x8000_0000u;
        private static uint MathMax(uint a, uint b) => a < b ? b : a;

        /// Discard prediction history and residual correction. Used at every non-locomotion
        /// reposition where the next datagram is the new truth.
        private void ResetPrediction()
        {
            // Clears the pending inputs and zeroes the correction. _inputSeq and _lastAckSeq keep
            // their values.
            _pendingMoves.Clear();
            _corrX = 0f;
            _corrZ = 0f;
        }

        /// <summary>
        /// Any living kind-3 actor is attackable. Another kind-1 actor needs either a started duel
        /// with it, or both it and the player standing where PvpAt holds. At or below 0.1% HP is
        /// refused.
        /// </summary>
        private bool CanAttack(ActorView actor)
        {
            if (_localPlayer == null || actor.HpPct <= 0.001f) return false;
            if (actor.Kind == 3) return true;
            return actor.Kind == 1 && actor.Id != _localPlayer.EntityId &&
                   (_duelPhase == "start" && actor.Id == _duelOpponentId ||
                    WorldGen.PvpAt(_x, _z) && WorldGen.PvpAt(actor.X, actor.Z));
        }

        /// <summary>
        /// Sets the target to whatever PickActor returns, including 0 to clear it. Attack is
        /// requested only with auto-attack-on-target on and a target that passes CanAttack.
        /// </summary>
        private void PickWorld()
        {
            if (_localPlayer == null) return;
            int id = PickActor();
            bool spot = _autoAttackOnTarget && id != 0 && _actors.TryGetValue(id, out ActorView? spotTarget) && CanAttack(spotTarget);
            _localPlayer.TargetId = id;
            _localPlayer.Attacking = spot;
            Send(PacketType.SelectTarget, new IdRequest { Id = id, Attack = spot }, true);
        }

        private bool HostileUnderCursor()
        {
            int id = PickActor();
            return id != 0 && _actors.TryGetValue(id, out ActorView? a) && CanAttack(a);
        }

        /// <summary>
        /// Unlike PickWorld, a click on nothing or on a non-attackable actor leaves the current
        /// target untouched.
        /// </summary>
        private void AttackClick()
        {
            if (_localPlayer == null || Typing()) return;
            int id = PickActor();
            if (id == 0 || !_actors.TryGetValue(id, out ActorView? actor) || !CanAttack(actor)) return;
            _localPlayer.TargetId = id;
            _localPlayer.Attacking = true;
            Send(PacketType.SelectTarget, new IdRequest { Id = id, Attack = true }, true);
        }

        // Master toggle for the swing loop. Turning it off stops attacking the current target.
        // Turning it on attacks the current enemy target, or picks the nearest on-screen one if
        // none is selected.
        private void ToggleAutoAttack()
        {
            if (_localPlayer == null || _localPlayer.Hp <= 0f || Typing() || _menuOpen || _travelLeft > 0f) return;
            if (_localPlayer.Attacking)
            {
                _localPlayer.Attacking = false;
                Send(PacketType.SelectTarget, new IdRequest { Id = _localPlayer.TargetId, Attack = false }, true);
                return;
            }

            // Keeps the current target if it is still attackable, else searches for one. With no
            // candidate, nothing is sent.
            int candidate = _localPlayer.TargetId;
            if (candidate == 0 || !_actors.TryGetValue(candidate, out ActorView? cur) || !CanAttack(cur))
                candidate = NearestHostile();
            if (candidate == 0) return;

            _localPlayer.TargetId = candidate;
            _localPlayer.Attacking = true;
            Send(PacketType.SelectTarget, new IdRequest { Id = candidate, Attack = true }, true);
        }

        private void ToggleAutoRun()
        {
            if (_localPlayer == null || _localPlayer.Hp <= 0f || Typing() || _menuOpen || _travelLeft > 0f) return;
            _autoRun = !_autoRun;
        }
        private int NearestHostile()
        {
            if (_localPlayer == null) return 0;
            // 625 is 25 squared. Only attackable, visible actors strictly within 25 on XZ, with a
            // point 1.5 above their ground that projects on screen, compete; the nearest wins.
            float best = 625f;
            int id = 0;
            foreach (ActorView a in _actors.Values)
            {
                if (!CanAttack(a) || Hidden(a)) continue;
                float dx = a.X - _x, dz = a.Z - _z, d2 = dx * dx + dz * dz;
                if (d2 >= best) continue;
                Vector3 anchor = new(a.X, WorldGen.Stand(a.X, a.Z) + 1.5f, a.Z);
                if (!_renderer.Project(anchor, out _)) continue;
                best = d2;
                id = a.Id;
            }

            return id;
        }

        /// <summary>
        /// Bit 128 of Status hides other kind-1 actors, except members of the player's party.
        /// </summary>
        private bool Hidden(ActorView actor) =>
            (actor.Status & 128) != 0 && actor.Kind == 1 && actor.Id != _localPlayer?.EntityId &&
            !IsPartyMember(actor.Id);

        private bool IsPartyMember(int entityId) => _party is { InParty: true } &&
                                                  _party.Members.Any(m => m.EntityId == entityId);

        // Screen-aware click picking. Among actors whose body segment lies within the enter
        // radius of the cursor, the nearest in the world wins. When none does, the actor whose
        // segment is closest on screen is picked if it lies within the wider fallback radius;
        // otherwise the selection clears.
        private int PickActor(float range = 25f)
        {
            if (_localPlayer == null) return 0;
            int id = 0;
            // Both radii are UI-scaled pixels: 26 to enter and 48 for the fallback. At UiScale 1.5
            // these become 39 and 72.
            float enterR = 26f * UiScale;
            float snapR = 48f * UiScale;
            float bestSeg = float.MaxValue, bestSnap = float.MaxValue;
            int snapId = 0;
            float maxSqrDist = range * range;
            foreach (ActorView a in _actors.Values)
            {
                // Self, kinds 4 and 5, and actors at or below 0.1% HP are never picked.
                if (a.Id == _localPlayer.EntityId || a.Kind == 4 || a.Kind == 5 || a.HpPct <= 0.001f ||
                    Hidden(a)) continue;
                float sx = a.X - _x, sz = a.Z - _z;
                float sqrDist = sx * sx + sz * sz;
                if (sqrDist > maxSqrDist) continue;
                // The screen segment runs from feet to head, 1.1 tall for beasts and 1.6
                // otherwise.
                float topH = Quaririx.Shared.CreatureBodies.IsBeast(a.Template) ? 1.1f : 1.6f;
                float anchorY = WorldGen.Stand(a.X, a.Z) + a.Air;
                Vector3 foot = new(a.X, anchorY, a.Z), top = new(a.X, anchorY + topH, a.Z);
                // If either end fails to project, the test uses the foot point alone. If the foot
                // fails too, the actor is skipped.
                if (!_renderer.Project(foot, out Vector2 f) || !_renderer.Project(top, out Vector2 t))
                {
                    if (!_renderer.Project(foot, out f)) continue;
                    t = f;
                }
                float d = DistanceToSegment(_mousePos, f, t);
                // Within the enter radius, world distance decides between overlapping actors, so a
                // farther actor loses even when it is nearer on screen.
                if (d <= enterR)
                {
                    float sd = sqrDist;
                    if (sd < bestSeg)
                    {
                        bestSeg = sd;
                        id = a.Id;
                    }
                }
                else if (d < bestSnap)
                {
                    bestSnap = d;
                    snapId = a.Id;
                }
            }
            if (id != 0) return id;
            // The fallback applies only when no actor was inside the enter radius.
            return bestSnap <= snapR ? snapId : 0;
        }

        /// <summary>
        /// Kind 2 is always interactable; kind 4 only when lootable.
        /// </summary>
        private bool InteractableActor(ActorView actor) =>
            actor.Kind == 2 || actor.Kind == 4 && actor.Lootable;

        /// <summary>
        /// Horizontal distance from the predicted _x/_z, without the correction offset.
        /// </summary>
        private float DistanceXZ(float x, float z)
        {
            float dx = x - _x, dz = z - _z;
            return MathF.Sqrt(dx * dx + dz * dz);
        }
    }
