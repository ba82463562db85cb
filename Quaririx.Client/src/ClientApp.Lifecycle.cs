/*
 * Handles the window's lifecycle events for the game client. OnLoad sets up GL, the renderer, the
 * asset and model managers, the socket resolver and input, in that order. Wheel, focus and close
 * events then change shared UI, camera and input state. OnUpdate runs once per frame: it advances
 * timers, runs fixed movement steps, polls the network, smooths remote actors toward their targets
 * and expires floating texts and buffs. Safe is a wrapper that runs an action and logs any
 * exception to client.log instead of letting it escape.
 */
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Quaririx.Client.Assets;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp {
  private void OnLoad() {
    _gl = GL.GetApi(_window);
    // Init needs the GL API from the line above, and each manager below is built from the one
    // before it (assets, then models, then sockets), so these lines can't be reordered.
    _renderer.Init(_gl);
    _assets = new AssetManager(AssetsDir());
    _models = new ModelManager(_assets);
    _renderer.SetAssetPipeline(_models);
    _sockets = new SocketResolver(_models);
    _renderer.Sockets = _sockets.Local;
    BindTreeModels();
    BindPropModels();
    ProfessionNodeArt.Bind(_assets);
    _renderer.LoadIcons(Path.Combine(ContentDir(), "icons"));
    if (OperatingSystem.IsWindows()) {
      LoadBranding();
    }
    // Each size is clamped to at least 1, so Resize never receives a zero dimension.
    _fbW = Math.Max(1, _window.FramebufferSize.X);
    _fbH = Math.Max(1, _window.FramebufferSize.Y);
    _renderer.Resize(_fbW, _fbH);
    ApplyWindowMode();

    _input = _window.CreateInput();
    // Only the first keyboard and the first mouse are used; if a device is absent, its handlers
    // are never hooked.
    if (_input.Keyboards.Count > 0) {
      _keyboard = _input.Keyboards[0];
      _keyboard.KeyDown += (_, key, _) => {
        // Add returns false for a key that is already in the set, so repeated KeyDown events for a
        // held key call OnKey only once, until KeyUp removes it.
        if (_keys.Add(key)) OnKey(key);
      };
      _keyboard.KeyUp += (_, key, _) => _keys.Remove(key);
    }
    if (_input.Mice.Count > 0) {
      _mouse = _input.Mice[0];
      // Starts _lastMouse at the pointer's real position rather than at a default.
      _lastMouse = _mouse.Position;
      _mouse.Scroll += (_, wheel) => OnWheel(wheel);
    }
  }

  // The wheel goes to the first open panel under the pointer; with none,
  // it zooms the camera.
  private void OnWheel(ScrollWheel wheel) {
    // The checks below run in priority order and the first match returns. A rect with zero width
    // counts as not laid out. Example: with wheel.Y = 1.5, scroll 100 becomes 100 - round(60) =
    // 40, clamped to 0.._settingsMaxScroll.
    var m = UiMouse;
    if (_settingsOpen && _settingsBody.W > 0f && _settingsBody.Contains(m.X, m.Y)) {
      _settingsScroll = Math.Clamp(_settingsScroll - (int)MathF.Round(wheel.Y * 40f), 0, _settingsMaxScroll);
      return;
    }
    if (_buildMode && IsShopSign() && !_catalog.Contains(m.X, m.Y)) {
      // This applies only when the pointer is outside the catalog. Each notch moves the sign 0.25
      // and the result stays within -2..8.
      _signNudge = Math.Clamp(_signNudge + wheel.Y * 0.25f, -2f, 8f);
      return;
    }
    if (_texOpen && _texList.W > 0f && _texList.Contains(m.X, m.Y)) {
      _texScroll = Math.Clamp(_texScroll - (int)MathF.Round(wheel.Y * 32f), 0, _texMaxScroll);
      return;
    }
    if (_buildMode && _catalogCats.Contains(m.X, m.Y)) {
      // Only the lower bound is clamped here.
      _catScroll = Math.Max(0, _catScroll - (int)MathF.Round(wheel.Y * 28f));
      return;
    }
    if (_buildMode && _catalog.Contains(m.X, m.Y)) {
      _buildScroll = Math.Max(0, _buildScroll - (int)MathF.Round(wheel.Y * 36f));
      return;
    }
    if (_mobListRect.W > 0f && _mobListRect.Contains(m.X, m.Y)) {
      // MathF.Sign moves this list one row per event, whatever the wheel's magnitude; a zero Y
      // leaves it unchanged.
      _mobListScroll = Math.Max(0, _mobListScroll - MathF.Sign(wheel.Y));
      return;
    }
    if (_gmOpen && _gmItemRect.W > 0f && _gmItemRect.Contains(m.X, m.Y)) {
      _gmItemScroll = Math.Max(0, _gmItemScroll - MathF.Sign(wheel.Y));
      return;
    }
    if (_gmOpen && _gmLeftTab == 2 && _dgListRect.W > 0f && _dgListRect.Contains(m.X, m.Y)) {
      _dgListScroll = Math.Max(0, _dgListScroll - MathF.Sign(wheel.Y));
      return;
    }
    if (_gmOpen && _gmLeftTab == 3 && _socketStage.W > 0f && _socketStage.Contains(m.X, m.Y)) {
      // Scrolling zooms the socket preview instead of moving a list: 0.28 per notch, within
      // 0.8..10.
      _renderer.PreviewDistance = Math.Clamp(_renderer.PreviewDistance - wheel.Y * 0.28f, 0.8f, 10f);
      return;
    }
    if (_gmOpen && _gmLeftTab == 3 && _socketListRect.W > 0f && _socketListRect.Contains(m.X, m.Y)) {
      _socketListScroll = Math.Max(0, _socketListScroll - (int)MathF.Round(wheel.Y * 20f));
      return;
    }
    if (_gmOpen && _gmLeftTab == 3 && _socketItemRect.W > 0f && _socketItemRect.Contains(m.X, m.Y)) {
      float amount = wheel.Y != 0f ? wheel.Y : wheel.X; // horizontal wheels scroll the item strip too
      // A negative _socketItemMax is treated as 0, so the upper clamp bound never falls below the
      // lower one.
      _socketItemScroll = Math.Clamp(_socketItemScroll - amount * 36f, 0f, MathF.Max(0f, _socketItemMax));
      return;
    }
    if (_npcListRect.W > 0f && _npcListRect.Contains(m.X, m.Y)) {
      _npcListScroll = Math.Max(0, _npcListScroll - MathF.Sign(wheel.Y));
      return;
    }
    if (_npcCustomizeRect.W > 0f && _npcCustomizeRect.Contains(m.X, m.Y)) {
      _npcCustomizeScroll = Math.Clamp(_npcCustomizeScroll - (int)MathF.Round(wheel.Y * 40f), 0, _npcCustomizeMaxScroll);
      return;
    }
    if (_questListRect.W > 0f && _questListRect.Contains(m.X, m.Y)) {
      _questListScroll = Math.Max(0, _questListScroll - MathF.Sign(wheel.Y));
      return;
    }
    if (_pickRect.W > 0f && _pickRect.Contains(m.X, m.Y)) {
      _pickScroll = Math.Max(0, _pickScroll - MathF.Sign(wheel.Y));
      return;
    }
    if (_dropPickRect.W > 0f && _dropPickRect.Contains(m.X, m.Y)) {
      _dropPickScroll = Math.Max(0, _dropPickScroll - MathF.Sign(wheel.Y));
      return;
    }
    if (_mapOpen && _mapQuestBody.W > 0f && _mapQuestBody.Contains(m.X, m.Y)) {
      _mapQuestScroll = Math.Clamp(_mapQuestScroll - (int)MathF.Round(wheel.Y * 40f), 0, _mapQuestMaxScroll);
      return;
    }
    if (_mapOpen && _mapSpawnBody.W > 0f && _mapSpawnBody.Contains(m.X, m.Y)) {
      _mapSpawnScroll = Math.Clamp(_mapSpawnScroll - (int)MathF.Round(wheel.Y * 40f), 0, _mapSpawnMaxScroll);
      return;
    }
    if (_mapOpen && _mapNpcBody.W > 0f && _mapNpcBody.Contains(m.X, m.Y)) {
      _mapNpcScroll = Math.Clamp(_mapNpcScroll - (int)MathF.Round(wheel.Y * 40f), 0, _mapNpcMaxScroll);
      return;
    }
    if (_spellOpen && _spellRect.W > 0f && _spellRect.Contains(m.X, m.Y)) {
      _spellScroll = Math.Max(0, _spellScroll - (int)MathF.Round(wheel.Y * 40f));
      return;
    }
    if (_trainRect.W > 0f && _trainRect.Contains(m.X, m.Y)) {
      _trainScroll = Math.Max(0, _trainScroll - (int)MathF.Round(wheel.Y * 30f));
      return;
    }
    if (_patternRect.W > 0f && _patternRect.Contains(m.X, m.Y)) {
      _patternScroll = Math.Max(0, _patternScroll - (int)MathF.Round(wheel.Y * 30f));
      return;
    }
    if (_auctionView != AuctionView.None && _auctionRect.W > 0f && _auctionRect.Contains(m.X, m.Y)) {
      _auctionScroll = Math.Clamp(_auctionScroll - (int)MathF.Round(wheel.Y * 40f), 0, _auctionMaxScroll);
      return;
    }
    if (_auctionView != AuctionView.None && _auctionMineRect.W > 0f && _auctionMineRect.Contains(m.X, m.Y)) {
      _auctionMineScroll = Math.Clamp(_auctionMineScroll - (int)MathF.Round(wheel.Y * 40f), 0, _auctionMineMaxScroll);
      return;
    }
    if (_professionOpen && _professionRect.W > 0f && _professionRect.Contains(m.X, m.Y)) {
      _professionScroll = Math.Max(0, _professionScroll - (int)MathF.Round(wheel.Y * 44f));
      return;
    }
    if (_petOpen && _petRect.W > 0f && _petRect.Contains(m.X, m.Y)) {
      _petScroll = Math.Clamp(_petScroll - (int)MathF.Round(wheel.Y * 40f), 0, _petMaxScroll);
      return;
    }
    if (_rolls?.Rolls is { Count: > 0 } && _rollRect.W > 0f && _rollRect.Contains(m.X, m.Y)) {
      _rollScroll = Math.Max(0, _rollScroll - (int)MathF.Round(wheel.Y * 40f));
      return;
    }
    if (_masterLoot != null && _masterRect.W > 0f && _masterRect.Contains(m.X, m.Y)) {
      _masterScroll = Math.Max(0, _masterScroll - (int)MathF.Round(wheel.Y * 40f));
      return;
    }
    if (_playerMapOpen && _playerMapRect.W > 8f && _playerMapRect.Contains(m.X, m.Y)) {
      // Each event multiplies or divides the zoom by 1.35 around the pointer. A wheel.Y of zero
      // also takes the divide branch.
      SetPlayerMapZoom(wheel.Y > 0f ? _playerMapZoom * 1.35f : _playerMapZoom / 1.35f, m.X, m.Y);
      return;
    }
    if (_mapOpen && _mapTab == 3 && _regionMap.W > 8f && _regionMap.Contains(m.X, m.Y)) {
      SetRegionZoom(wheel.Y > 0f ? _regionZoom * 1.35f : _regionZoom / 1.35f, m.X, m.Y);
      return;
    }
    // The "or" pattern binds to _selKind, so the selection must be a prop or a build.
    bool nudgeable = _buildMode && _selectMode && _selKind is "prop" or "build";
    if (nudgeable && !_catalog.Contains(m.X, m.Y)) {
      NudgeSelected(wheel.Y > 0f ? SizeNudge() : -SizeNudge());
      return;
    }
    if (_screen == Screen.World && _chatRect.W > 0f && _chatRect.Contains(m.X, m.Y)) {
      // The chat steps 3 per event, and a positive wheel raises the scroll, the opposite sign to
      // the panels above. Chat and log share _chatMaxScroll.
      int step = wheel.Y > 0f ? 3 : -3;
      int max = Math.Max(0, _chatMaxScroll);
      if (_showLog) {
        _logScroll = Math.Clamp(_logScroll + step, 0, max);
        return;
      }
      _chatScroll = Math.Clamp(_chatScroll + step, 0, max);
      return;
    }
    // This is the fallback camera zoom: 0.8 per notch, within 4..18. Example: _dist 10 with
    // wheel.Y 1 gives 9.2.
    _dist = Math.Clamp(_dist - wheel.Y * 0.8f, 4f, 18f);
  }

  private void OnFocusChanged(bool focused) {
    if (_window == null) return;
    if (!focused) {
      // Keys and buttons released while unfocused never reach us.
      _keys.Clear();
      // Drag, orbit, look and run flags are reset along with the keys, so nothing stays latched
      // when focus returns.
      _leftWas = _rightWas = _looking = _orbit = false;
      _mouseRun = _autoRun = _steerLook = false;
      _repeatKey = Key.Unknown;
    } else if (_windowMode == "fullscreen" && _window.WindowState != WindowState.Fullscreen) {
      ApplyWindowMode();
    }
    RefreshMinimized();
  }

  private void RefreshMinimized() {
    // A framebuffer of 1 pixel or less counts as minimized, the same as the Minimized state.
    _minimized = _window != null
      && (_window.WindowState == WindowState.Minimized
          || _window.FramebufferSize.X <= 1
          || _window.FramebufferSize.Y <= 1);
  }

  /// <summary>
  /// Runs action and swallows any exception it throws; the caller gets no signal. The failure is
  /// appended with a timestamp to client.log in the app's base directory.
  /// </summary>
  private void Safe(string what, Action action) {
    try {
      action();
    } catch (Exception ex) {
      try {
        File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "client.log"),
          $"[{DateTime.Now:HH:mm:ss}] {what}: {ex}{Environment.NewLine}");
      } catch {
        // logging must never take the client down
      }
    }
  }

  // Tree models are keyed by file name; "x_pine" / "x_broad" also answer to "x:pine" / "x:broad".
  private void BindTreeModels() {
    // Clearing first means a rebind drops stale entries. TryAdd keeps the first path for a name
    // and ignores duplicates. Empty names are skipped.
    Renderer.TreeModels.Clear();
    foreach (string path in _assets.ListModels("environment/trees")) {
      string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
      if (name.Length == 0) continue;
      Renderer.TreeModels.TryAdd(name, path);
      if (name.EndsWith("_pine", StringComparison.Ordinal)) {
        // The range ^5 strips the five characters of "_pine", so "oak_pine" also registers as
        // "oak:pine"; for "_broad", ^6 strips six.
        Renderer.TreeModels.TryAdd(name[..^5] + ":pine", path);
      } else if (name.EndsWith("_broad", StringComparison.Ordinal)) {
        Renderer.TreeModels.TryAdd(name[..^6] + ":broad", path);
      }
    }
  }

  private void BindPropModels() {
    Renderer.BindPropModels(_assets);
  }

  private void OnClose() {
    // Settings are saved first. The peer disconnects before the network stops, and the renderer
    // and input are disposed last. _music is used without a null check, while the others may be
    // null.
    SaveSettings();
    _music.Dispose();
    _sfx?.Dispose();
    _peer?.Disconnect();
    if (_net.IsRunning) {
      _net.Stop();
    }
    _renderer.Dispose();
    _input?.Dispose();
  }

  private void OnUpdate(double delta) {
    RefreshMinimized();
    // While minimized, only network events are processed and every timer stays frozen.
    if (_minimized) {
      _net.PollEvents();
      return;
    }
    // The clamp keeps a long stall from advancing anything by more than 0.1 s, and a negative
    // delta becomes 0.
    float dt = Math.Clamp((float)delta, 0f, 0.1f);
    _lastFrameDt = dt;
    if (_shakeLeft > 0f) _shakeLeft = MathF.Max(0f, _shakeLeft - dt);
    _time += dt;
    // A deferred layout waits until WaitingOnEdit reports false.
    if (_pendingLayout != null && !WaitingOnEdit()) {
      ApplyDeferredLayout();
    }
    if (_levelBanner > 0f) _levelBanner = MathF.Max(0f, _levelBanner - dt);
    if (_questBanner > 0f) _questBanner = MathF.Max(0f, _questBanner - dt);
    if (_petUnlockedLeft > 0f) _petUnlockedLeft = MathF.Max(0f, _petUnlockedLeft - dt);
    if (_travelLeft > 0f) {
      _travelLeft = MathF.Max(0f, _travelLeft - dt);
    } else if (_portal != null) {
      ClosePortalIfFar();
    }
    TickLoadingScreen(dt);
    // The day clock advances only while a day is known and the player is not in a dungeon.
    if (_haveDay && !_dayIsDungeon) {
      _dayClock += dt;
    }
    SyncMusic();
    SyncAmbience();
    _sfx.Tick(dt);
    TickCooldowns(dt);
    ReadMouse(dt);
    TickKeyRepeat(dt);
    if (_jumpSend > 0f) _jumpSend = MathF.Max(0f, _jumpSend - dt);
    if (_skillSoundGuard > 0f) _skillSoundGuard = MathF.Max(0f, _skillSoundGuard - dt);

    // Fixed 50 ms movement steps, at most five per frame.
    if (_travelLeft > 0f || CoverUp) {
      // Time is discarded during travel or cover, so no burst of steps follows. The 0.25 cap
      // equals five steps.
      _moveAccum = 0f;
    } else if (_screen == Screen.World && _localPlayer != null
               && (_buildMode || _localPlayer.Hp > 0f || _localPlayer.Ghost)) {
      // A dead, non-ghost player doesn't move unless in build mode. Example: accum 0.02 plus dt
      // 0.1 gives 0.12, which runs two steps and leaves 0.02.
      _moveAccum = MathF.Min(_moveAccum + dt, 0.25f);
      int steps = 0;
      while (_moveAccum >= 0.05f && steps++ < 5) {
        _moveAccum -= 0.05f;
        MoveTick(0.05f);
      }
    }

    // Reconciliation offset decays visually to zero.
    if (_corrX != 0f || _corrZ != 0f) {
      // The decay is frame-rate independent. At dt = 1/60, k ≈ 0.18, so about 18% of the offset is
      // removed per frame. Tiny remainders snap to 0 so this block stops running.
      float k = 1f - MathF.Exp(-12f * dt);
      _corrX -= _corrX * k;
      _corrZ -= _corrZ * k;
      if (MathF.Abs(_corrX) < 0.002f) _corrX = 0f;
      if (MathF.Abs(_corrZ) < 0.002f) _corrZ = 0f;
    }

    // Polling here, before the actor loop, lets targets received now be used for interpolation in
    // the same frame.
    _net.PollEvents();
    TickTargetLeash();

    // 28900 is 170 squared, which allows a squared-distance comparison measured from the local _x,
    // _z.
    const float snapDistSq = 28900f; // actors farther than 170 m snap instead of gliding
    foreach (ActorView actor in _actors.Values) {
      bool mine = _localPlayer != null && actor.Id == _localPlayer.EntityId;
      // Anim codes as used here: 5 airborne, 4 acting, 6 and above posed, 1 walking. The local
      // player uses _air and Walking() instead.
      bool airborne = mine ? _air > 0.05f : actor.Anim == 5;
      bool acting = actor.Anim == 4;
      bool posed = actor.Anim >= 6;
      bool walking = !acting && !airborne && !posed
        && (mine ? _localPlayer!.Hp > 0f && Walking() : actor.Anim == 1);
      if (walking) {
        // Gait eases toward 1 while walking and drops straight to 0 otherwise. Phase advances 8
        // per second.
        actor.Gait += (1f - actor.Gait) * (1f - MathF.Exp(-12f * dt));
        actor.Phase += dt * 8f;
      } else {
        actor.Gait = 0f;
      }
      actor.Attack = MathF.Max(0f, actor.Attack - dt);

      if (mine) {
        // The local player's position is not interpolated here; only its facing updates.
        UpdateFacing(dt);
        continue;
      }
      float dx = actor.Tx - _x;
      float dz = actor.Tz - _z;
      if (dx * dx + dz * dz > snapDistSq) {
        actor.X = actor.Tx;
        actor.Z = actor.Tz;
        actor.Air = actor.TAir;
        actor.Yaw = actor.TYaw;
      } else {
        // Kind 5 follows faster. At dt = 1/60, k ≈ 0.45 versus 0.21 for other kinds. Yaw is passed
        // to TurnToward with a step of rate*dt.
        float rate = actor.Kind == 5 ? 36f : 14f;
        float k = 1f - MathF.Exp(-rate * dt);
        actor.X += (actor.Tx - actor.X) * k;
        actor.Z += (actor.Tz - actor.Z) * k;
        actor.Air += (actor.TAir - actor.Air) * k;
        actor.Yaw = Rules.TurnToward(actor.Yaw, actor.TYaw, rate * dt);
      }
    }

    // The list is walked backwards so RemoveAt doesn't skip the next entry. Floating texts rise
    // 1.4 units per second until their life runs out.
    for (int i = _floats.Count - 1; i >= 0; i--) {
      _floats[i].Life -= dt;
      _floats[i].Rise += dt * 1.4f;
      if (_floats[i].Life <= 0f) _floats.RemoveAt(i);
    }
    if (_noticeTimer > 0f) _noticeTimer = MathF.Max(0f, _noticeTimer - dt);
    // Buffs expire the same way, removed backwards once Left reaches 0.
    for (int i = _buffs.Count - 1; i >= 0; i--) {
      _buffs[i].Left -= dt;
      if (_buffs[i].Left <= 0f) _buffs.RemoveAt(i);
    }
  }
}
