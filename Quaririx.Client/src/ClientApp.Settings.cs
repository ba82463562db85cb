/*
 * Works out where the client's content, assets and server config live, and saves and loads the
 * player's preferences. It also holds helpers the settings and socket-editing screens draw with.
 * The content and assets folders come from command-line overrides or an upward folder search.
 * config.json holds the host and port, and the settings file holds audio, camera, chat, window,
 * keybind and panel values. Both files go through ReadJson and WriteJson, which fall back to
 * defaults when a file is missing or malformed. Camera and volume values are clamped on load to
 * the same ranges the slider setters map onto, so a saved file and a dragged slider agree.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    // Text-field ids: each number is the one its Field("field:N", ..., N) call draws.
    private const int F_GM_JUMP = 20, F_GM_COUNT = 21, F_GM_ACCOUNT = 22, F_GM_GOLD = 83, F_GM_LEVEL = 89;
    private const int F_GM_TICKET_TEXT = 84, F_GMNPC_FILTER = 97;
    private const int F_SP_TEMPLATE = 23, F_SP_LEVEL = 24, F_SP_COUNT = 25, F_SP_RESPAWN = 26, F_SP_RADIUS = 27, F_SP_XP = 88;
    private const int F_SP_HP = 59, F_SP_DMG = 60, F_SP_ARM = 61, F_SP_GEAR = 64;
    private const int F_SP_GOLD_MIN = 85, F_SP_GOLD_MAX = 86, F_SP_GOLD_CHANCE = 87;
    private const int F_NPC_NAME = 28, F_NPC_TALK = 29, F_NPC_PRE = 70, F_NPC_ACTIVE = 71, F_NPC_DONE = 72, F_NPC_AFTER = 73;
    private const int F_Q_NAME = 30, F_Q_TARGET = 31, F_Q_COUNT = 32, F_Q_XP = 33, F_Q_GOLD = 34, F_Q_DESC = 35;
    private const int F_Q_GIVE = 36, F_Q_TURN = 37, F_Q_REWARD = 38, F_Q_REQ = 67, F_Q_PRE = 74, F_Q_ACTIVE = 75;
    private const int F_Q_DONE = 76, F_Q_LEVEL = 228;
    private const int F_BUILD_QUERY = 39, F_PORTAL_NAME = 49, F_TEX_NAME = 58;
    private const int F_FORGE_NAME = 40, F_FORGE_DAMAGE = 41, F_FORGE_ARMOR = 42, F_FORGE_STR = 43, F_FORGE_DEX = 44;
    private const int F_FORGE_AGI = 45, F_FORGE_VIT = 46, F_FORGE_INT = 47, F_FORGE_WIS = 48, F_FORGE_MAGIC = 51;
    private const int F_FORGE_CRIT = 52, F_FORGE_HASTE = 53, F_FORGE_STRBONUS = 54, F_FORGE_LEVEL = 55;
    private const int F_FORGE_COST = 56, F_FORGE_SELL = 57;
    private const int F_PARTY_INVITE = 62, F_SHOP_ITEM = 65, F_SHOP_PRICE = 66;
    private const int F_REGION_NAME = 68, F_REGION_RADIUS = 69, F_REGION_DURATION = 210;
    private const int F_GUIDE_DAY = 77, F_GUIDE_NIGHT = 78, F_GUIDE_FADE = 79, F_GUIDE_LIGHT_RANGE = 80;
    private const int F_GUIDE_LIGHT_BRIGHT = 81, F_GUIDE_REPLY = 82;
    private const int F_SIGN_LEFT = 92, F_SIGN_RIGHT = 93, F_SIGN_FRONT = 94, F_SIGN_BACK = 95, F_DROPS_SEARCH = 96;
    private const int F_GUILD_INVITE_NAME = 100, F_GUILD_MOTD = 101, F_GUILD_DESC = 102, F_GUILD_CREATE = 103, F_GUILD_BANK_GOLD = 104;
    private const int F_MAIL_TO = 120, F_MAIL_SUBJECT = 121, F_MAIL_BODY = 122, F_MAIL_GOLD = 123;
    private const int F_AUCTION_QUERY = 200, F_AUCTION_START = 201, F_AUCTION_BUYOUT = 202, F_AUCTION_BID = 203;
    private const int F_DG_NAME = 130, F_DG_DESC = 131, F_DG_REQ = 132, F_DG_REC = 133, F_DG_ENT_X = 134, F_DG_ENT_Z = 135;
    private const int F_DG_RET_X = 136, F_DG_RET_Z = 137, F_DG_SPAWN_X = 138, F_DG_SPAWN_Z = 139, F_DG_RESP_X = 140;
    private const int F_DG_RESP_Z = 141, F_DG_LIGHT = 144, F_DG_TINT = 145, F_DG_FOG = 146;
    private const int F_TRADE_COPPER = 216, F_SPLIT_AMOUNT = 217, F_TRADE_OFFER_AMOUNT = 218;
    /// <summary>
    /// These ids reuse constants declared elsewhere in the class, so their numbers come from those
    /// declarations rather than from this list.
    /// </summary>
    private const int F_ENE_NAME = EnemyNameField, F_ENE_R = EnemyRField, F_ENE_G = EnemyGField, F_ENE_B = EnemyBField;
    private const int F_ENE_FILTER = EnemyQueryField, F_ENE_DEBUFF_CHANCE = EnemyDebuffChanceField;
    private const int F_ENE_DEBUFF_STRENGTH = EnemyDebuffStrengthField, F_ENE_DEBUFF_DURATION = EnemyDebuffDurationField;
    private const int F_CLIENTPATH_NPC = NpcModelField, F_CLIENTPATH_ENEMY = EnemyModelField, F_CLIENTPATH_FORGE = ForgeModelField;
    private const int F_CLIENTPATH_PROP = PropModelField, F_CLIENTPATH_BUILD = BuildModelField, F_SOCKET_ITEM = SocketItemSearchField;
    /// <summary>
    /// The day, night and fade ids are 77, 78 and 79 in a row, so adding an offset of 0 to 2 to
    /// this base reaches each of them.
    /// </summary>
    private const int DayNightFieldBase = F_GUIDE_DAY;
    // The same fields under the names the backspace handler reads.
    private const int FocusGmFilter = F_GM_JUMP, FocusGmCount = F_GM_COUNT, FocusGmAccount = F_GM_ACCOUNT, FocusGmGold = F_GM_GOLD;
    private const int FocusGmLvl = F_GM_LEVEL, FocusTicketText = F_GM_TICKET_TEXT, FocusNpcFilter = F_GMNPC_FILTER;
    private const int FocusSpTemplate = F_SP_TEMPLATE, FocusSpLevel = F_SP_LEVEL, FocusSpCount = F_SP_COUNT;
    private const int FocusSpRespawn = F_SP_RESPAWN, FocusSpRadius = F_SP_RADIUS, FocusSpXp = F_SP_XP;
    private const int FocusMobHp = F_SP_HP, FocusMobDmg = F_SP_DMG, FocusMobArm = F_SP_ARM, FocusMobGear = F_SP_GEAR;
    private const int FocusMobGoldMin = F_SP_GOLD_MIN, FocusMobGoldMax = F_SP_GOLD_MAX, FocusMobGoldChance = F_SP_GOLD_CHANCE;
    private const int FocusNpcName = F_NPC_NAME, FocusNpcTalk = F_NPC_TALK, FocusNpcPre = F_NPC_PRE;
    private const int FocusNpcActive = F_NPC_ACTIVE, FocusNpcDone = F_NPC_DONE, FocusNpcAfter = F_NPC_AFTER;
    private const int FocusQuestName = F_Q_NAME, FocusQuestTarget = F_Q_TARGET, FocusQuestCount = F_Q_COUNT, FocusQuestXp = F_Q_XP;
    private const int FocusQuestGold = F_Q_GOLD, FocusQuestDesc = F_Q_DESC, FocusQuestGive = F_Q_GIVE, FocusQuestTurn = F_Q_TURN;
    private const int FocusQuestReward = F_Q_REWARD, FocusQuestReq = F_Q_REQ, FocusQuestPre = F_Q_PRE;
    private const int FocusQuestActive = F_Q_ACTIVE, FocusQuestDone = F_Q_DONE, FocusQuestLevel = F_Q_LEVEL;
    private const int FocusBuildQuery = F_BUILD_QUERY, FocusPortalName = F_PORTAL_NAME, FocusTexName = F_TEX_NAME;
    private const int FocusForgeName = F_FORGE_NAME, FocusForgeDamage = F_FORGE_DAMAGE, FocusForgeArmor = F_FORGE_ARMOR;
    private const int FocusForgeStr = F_FORGE_STR, FocusForgeDex = F_FORGE_DEX, FocusForgeAgi = F_FORGE_AGI, FocusForgeVit = F_FORGE_VIT;
    private const int FocusForgeInt = F_FORGE_INT, FocusForgeWis = F_FORGE_WIS, FocusForgeMagic = F_FORGE_MAGIC;
    private const int FocusForgeCrit = F_FORGE_CRIT, FocusForgeHaste = F_FORGE_HASTE, FocusForgeStrBonus = F_FORGE_STRBONUS;
    private const int FocusForgeLevel = F_FORGE_LEVEL, FocusForgeCost = F_FORGE_COST, FocusForgeSell = F_FORGE_SELL;
    private const int FocusPartyInvite = F_PARTY_INVITE, FocusShopItem = F_SHOP_ITEM, FocusShopPrice = F_SHOP_PRICE;
    private const int FocusRegionName = F_REGION_NAME, FocusRegionRadius = F_REGION_RADIUS, FocusRegionWeatherDuration = F_REGION_DURATION;
    private const int FocusFadeLen = F_GUIDE_FADE, FocusLightRange = F_GUIDE_LIGHT_RANGE, FocusLightBright = F_GUIDE_LIGHT_BRIGHT;
    private const int FocusGuideReply = F_GUIDE_REPLY, FocusDropSearch = F_DROPS_SEARCH;
    private const int FocusSignLeft = F_SIGN_LEFT, FocusSignRight = F_SIGN_RIGHT, FocusSignFront = F_SIGN_FRONT, FocusSignBack = F_SIGN_BACK;
    private const int FocusGuildInvite = F_GUILD_INVITE_NAME, FocusGuildMotd = F_GUILD_MOTD, FocusGuildDesc = F_GUILD_DESC;
    private const int FocusGuildCreate = F_GUILD_CREATE, FocusGuildBankGold = F_GUILD_BANK_GOLD;
    private const int FocusMailTo = F_MAIL_TO, FocusMailSubject = F_MAIL_SUBJECT, FocusMailBody = F_MAIL_BODY, FocusMailGold = F_MAIL_GOLD;
    private const int FocusAuctionQuery = F_AUCTION_QUERY, FocusAuctionStart = F_AUCTION_START;
    private const int FocusAuctionBuyout = F_AUCTION_BUYOUT, FocusAuctionBid = F_AUCTION_BID;
    private const int FocusDgName = F_DG_NAME, FocusDgDesc = F_DG_DESC, FocusDgReq = F_DG_REQ, FocusDgRec = F_DG_REC;
    private const int FocusDgEntX = F_DG_ENT_X, FocusDgEntZ = F_DG_ENT_Z, FocusDgRetX = F_DG_RET_X, FocusDgRetZ = F_DG_RET_Z;
    private const int FocusDgSpawnX = F_DG_SPAWN_X, FocusDgSpawnZ = F_DG_SPAWN_Z, FocusDgRespX = F_DG_RESP_X, FocusDgRespZ = F_DG_RESP_Z;
    private const int FocusDgLight = F_DG_LIGHT, FocusDgTint = F_DG_TINT, FocusDgFog = F_DG_FOG;
    private const int FocusTradeCopper = F_TRADE_COPPER, FocusSplitAmount = F_SPLIT_AMOUNT, FocusTradeOffer = F_TRADE_OFFER_AMOUNT;
    private const int FocusEnemyName = F_ENE_NAME, FocusEnemyR = F_ENE_R, FocusEnemyG = F_ENE_G, FocusEnemyB = F_ENE_B;
    private const int FocusEnemyFilter = F_ENE_FILTER, FocusEnemyDebuffChance = F_ENE_DEBUFF_CHANCE;
    private const int FocusEnemyDebuffStrength = F_ENE_DEBUFF_STRENGTH, FocusEnemyDebuffDuration = F_ENE_DEBUFF_DURATION;
    private const int FocusNpcModelPath = F_CLIENTPATH_NPC, FocusEnemyModelPath = F_CLIENTPATH_ENEMY;
    private const int FocusForgeModelPath = F_CLIENTPATH_FORGE, FocusPropModelPath = F_CLIENTPATH_PROP;
    /// <summary>
    /// The socket model field has no F_ alias; it points straight at SocketModelField.
    /// </summary>
    private const int FocusBuildModelPath = F_CLIENTPATH_BUILD, FocusSocketModel = SocketModelField, FocusSocketItemQuery = F_SOCKET_ITEM;

    private static string ConfigPath => Path.Combine(SettingsDir, "config.json");
    /// <summary>
    /// These are the last music track and weather sound asked for, so SyncMusic and SyncAmbience
    /// act only when the wanted value changes; "" means nothing is playing.
    /// </summary>
    private string _musicAsked = "", _ambience = "";

    /// <summary>The value after an option (<c>--name value</c> or <c>--name=value</c>), or null when the
    /// option is absent or has no value.</summary>
    internal static string ArgValue(string[] args, string name)
    {
        // Both forms are checked in one pass and the first match wins. For example, {"--content",
        // "x"} and {"--content=x"} both give "x", while "--contentx" matches neither form.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return i + 1 < args.Length ? args[i + 1] : null;
            // The value is everything after the "=", and it can be empty when the argument ends
            // there.
            if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return args[i][(name.Length + 1)..];
        }
        return null;
    }

    /// <summary>--content, else the first content/ holding zone.json from the binary upward.</summary>
    private string ContentDir() =>
        _contentOverride.Length > 0 ? Path.GetFullPath(_contentOverride) : FindUp("content", "zone.json");

    /// <summary>--assets, else the first assets/ from the binary upward. A missing folder just means
    /// no authored models or art.</summary>
    private string AssetsDir() =>
        _assetsOverride.Length > 0 ? Path.GetFullPath(_assetsOverride) : FindUp("assets", null);

    private static string FindUp(string folder, string marker)
    {
        // The search starts beside the executable and climbs at most 8 levels. For example, a
        // binary three folders below a checkout root finds the root's folder at i = 3.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, folder);
            // With a marker, the folder only counts if it holds that file, so a same-named folder
            // without zone.json is passed over. With no marker, any existing folder counts.
            if (marker == null ? Directory.Exists(candidate) : File.Exists(Path.Combine(candidate, marker))) return candidate;
        }
        // When nothing is found, the path beside the executable is returned even though it does
        // not exist, so callers always get a path.
        return Path.Combine(AppContext.BaseDirectory, folder);
    }

    /// <summary>Server host and port from config.json beside the settings; defaults when absent or unreadable.</summary>
    private void LoadConfig()
    {
        // A missing or unreadable file gives a new ClientConfig, so the port then comes from that
        // type's own default.
        var config = ReadJson<ClientConfig>(ConfigPath);
        _host = config.Host ?? "127.0.0.1";
        // The port is kept as text because it is edited in a text field; invariant culture keeps
        // the digits plain.
        _port = config.Port.ToString(CultureInfo.InvariantCulture);
    }

    private void SaveConfig()
    {
        // If the port text does not parse, port is 0, and any value not above 0 is saved as 7777.
        // For example, "abc" or "-5" is saved as 7777.
        int.TryParse(_port, out int port);
        WriteJson(ConfigPath, new ClientConfig { Host = _host.Trim(), Port = port > 0 ? port : 7777 });
    }

    private void LoadSettings()
    {
        // Every value is copied out and range-checked here, so a hand-edited file cannot push the
        // camera or the volumes past what the sliders allow. For example, CameraFov 150 loads as
        // 110.
        var s = ReadJson<ClientSettings>(SettingsPath);
        _musicOn = s.Music;
        _sfxOn = s.Sfx;
        _musicVolume = Math.Clamp(s.MusicVolume, 0f, 1f);
        _sfxVolume = Math.Clamp(s.SfxVolume, 0f, 1f);
        _camSensitivity = Math.Clamp(s.CameraSensitivity, 0.1f, 5f);
        _dist = Math.Clamp(s.CameraDistance, 4f, 18f);
        _camFov = Math.Clamp(s.CameraFov, 60f, 110f);
        _camInvertY = s.CameraInvertY;
        _camSmoothing = Math.Clamp(s.CameraSmoothing, 0f, 1f);
        _camCollision = s.CameraCollision;
        _camShake = s.CameraShake;
        _camSmartCombat = s.CameraSmartCombat;
        _chatLocked = s.ChatLocked;
        // Without a saved height there is no saved spot: the chat takes its default place.
        _chatCustom = s.ChatCustom && s.ChatY > 0f;
        _chatAlpha = Math.Clamp(s.ChatAlpha, 0.08f, 1f);
        _chatX = s.ChatX;
        _chatY = s.ChatY;
        _chatW = s.ChatW;
        _chatH = s.ChatH;
        // Any mode string other than the two named ones falls back to windowed.
        _windowMode = s.WindowMode is "fullscreen" or "borderless" ? s.WindowMode : "windowed";
        // A saved size is raised to at least 320 by 240, so a zero or corrupt size still opens a
        // usable window.
        _windowWidth = Math.Max(320, s.WindowWidth);
        _windowHeight = Math.Max(240, s.WindowHeight);
        _showQuestTracker = s.ShowQuestTracker;
        _questPanelX = s.QuestPanelX;
        _questPanelY = s.QuestPanelY;
        foreach (var (action, keyName) in s.Keybinds ?? new Dictionary<string, string>())
            if (Binds.ContainsKey(action) && Enum.TryParse(keyName, true, out Key key)) Binds[action] = key;
        _autoAttackOnTarget = s.AutoAttackOnTarget;
        _draggablePanels = s.DraggablePanels;
        // The dictionary is cleared first so that reloading does not keep positions of panels the
        // file no longer lists.
        _panelPos.Clear();
        foreach (var (panel, at) in s.PanelPositions ?? new Dictionary<string, Vector2>()) _panelPos[panel] = at;
        // A file without this list gives an empty list rather than null.
        _trackedQuests = s.TrackedQuests ?? new List<string>();
    }

    private void SaveSettings()
    {
        // Keys are stored by their enum names, which the Enum.TryParse in LoadSettings reads back.
        // The panel positions and tracked quests are saved as new collections rather than as the
        // live ones.
        WriteJson(SettingsPath, new ClientSettings
        {
            Music = _musicOn, Sfx = _sfxOn, MusicVolume = _musicVolume, SfxVolume = _sfxVolume,
            CameraSensitivity = _camSensitivity, CameraDistance = _dist, CameraFov = _camFov, CameraInvertY = _camInvertY,
            CameraSmoothing = _camSmoothing, CameraCollision = _camCollision, CameraShake = _camShake,
            CameraSmartCombat = _camSmartCombat, ChatLocked = _chatLocked, ChatCustom = _chatCustom, ChatAlpha = _chatAlpha,
            ChatX = _chatX, ChatY = _chatY, ChatW = _chatW, ChatH = _chatH,
            WindowMode = _windowMode, WindowWidth = _windowWidth, WindowHeight = _windowHeight,
            ShowQuestTracker = _showQuestTracker, QuestPanelX = _questPanelX, QuestPanelY = _questPanelY,
            Keybinds = Binds.ToDictionary(b => b.Key, b => b.Value.ToString()),
            AutoAttackOnTarget = _autoAttackOnTarget, DraggablePanels = _draggablePanels,
            PanelPositions = new Dictionary<string, Vector2>(_panelPos), TrackedQuests = new List<string>(_trackedQuests),
        });
    }

    private static T ReadJson<T>(string path) where T : new()
    {
        // A missing file, malformed JSON, or a file holding just null all give a fresh default
        // instance. Only JsonException is caught, so file read errors still propagate.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOpt) ?? new T() : new T(); }
        catch (JsonException) { return new T(); }
    }

    private static void WriteJson<T>(string path, T value)
    {
        // The folder is created first because writing into a folder that does not exist would fail
        // on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOpt));
    }

    /// <summary>The title backdrop, the loading cover and the UI frame art (ui/frames/*.png, named by
    /// file) from the assets folder; whatever is missing keeps the plain panels.</summary>
    private void LoadBranding()
    {
        // Each image is optional: a null load leaves the renderer's plain default for that part.
        if (_assets.LoadImage("ui/title.png") is { } title) _renderer.LoadBackdrop(title.Pixels, title.Width, title.Height);
        if (_assets.LoadImage("ui/loading.png") is { } cover) _renderer.LoadCover(cover.Pixels, cover.Width, cover.Height);
        var frames = Path.Combine(_assets.Root, "ui", "frames");
        if (!Directory.Exists(frames)) return;
        // Each frame is registered under its file name without extension. For example,
        // ui/frames/panel.png becomes "panel".
        foreach (var file in Directory.GetFiles(frames, "*.png"))
            if (_assets.LoadImage("ui/frames/" + Path.GetFileName(file)) is { } art)
                _renderer.LoadFrame(Path.GetFileNameWithoutExtension(file), art.Pixels, art.Width, art.Height);
    }

    private void ApplyWindowMode()
    {
        // Before the window exists there is nothing to change; _windowMode still holds the wanted
        // mode.
        if (_window == null) return;
        if (_windowMode == "fullscreen")
        {
            _window.WindowState = WindowState.Fullscreen;
            return;
        }
        // Fullscreen is left first, then the border is set, so switching from fullscreen to
        // borderless or windowed actually drops out of fullscreen.
        if (_window.WindowState == WindowState.Fullscreen) _window.WindowState = WindowState.Normal;
        _window.WindowBorder = _windowMode == "borderless" ? WindowBorder.Hidden : WindowBorder.Resizable;
    }

    private void SetWindowMode(string mode)
    {
        // The mode is applied and saved at once, so the choice survives a restart without a
        // separate save step.
        _windowMode = mode;
        ApplyWindowMode();
        SaveSettings();
    }

    /// <summary>The cursor's place along a slider's track, 0 at the left end to 1 at the right.</summary>
    private float SliderAt(Rect track) => track.W <= 0f ? 0f : Math.Clamp((UiMouse.X - track.X) / track.W, 0f, 1f);

    /// <summary>A camera value's place on its slider between min and max.</summary>
    private static float CamToTrack(float value, float min, float max) => Math.Clamp((value - min) / Math.Max(0.0001f, max - min), 0f, 1f);

    /// <summary>
    /// This is the inverse of CamToTrack, with t clamped so the value stays within min..max. For
    /// example, t = 0.5 on 60..110 gives 85.
    /// </summary>
    private static float TrackToValue(float t, float min, float max) => min + Math.Clamp(t, 0f, 1f) * (max - min);

    // The ranges are the ones the camera settings draw their sliders over.
    private void SetCameraSensitivity(float t) => _camSensitivity = TrackToValue(t, 0.1f, 5f);
    private void SetCameraDistance(float t) => _dist = TrackToValue(t, 4f, 18f);
    private void SetCameraSmoothing(float t) => _camSmoothing = TrackToValue(t, 0f, 1f);
    private void SetCameraFov(float t) => _camFov = TrackToValue(t, 60f, 110f);
    // The ranges are the ones the create screen's look sliders draw.
    private void SetCharHeightSlider(float t) => _charHeight = TrackToValue(t, 0.6f, 1.9f);
    private void SetCharWidthSlider(float t) => _charWidth = TrackToValue(t, 0.75f, 1.45f);

    private void SetMusicVolume(float t)
    {
        // The new volume is passed to the player straight away so the change is heard while
        // dragging; it is written to disk only when settings are saved.
        _musicVolume = Math.Clamp(t, 0f, 1f);
        _music.Configure(_musicOn, _musicVolume);
    }

    private void SetSfxVolume(float t)
    {
        _sfxVolume = Math.Clamp(t, 0f, 1f);
        _sfx.Configure(_sfxOn, _sfxVolume);
    }

    /// <summary>The title track off the world, the world (or dungeon) track in it. Music is only asked
    /// again when the wanted track or the music switch changes.</summary>
    private void SyncMusic()
    {
        // Off the world screen the title track plays. In the world, a dungeon zone uses its own
        // track when one is set and otherwise the world track.
        string track = _screen != Screen.World ? _titleTrack
            : _zoneIsDungeon && _dungeonTrack.Length > 0 ? _dungeonTrack : _worldTrack;
        // When music is off the request is "", so turning music off changes the request once and
        // reconfigures the player, and turning it on asks for the track again.
        string ask = _musicOn ? track : "";
        if (ask == _musicAsked) return;
        _musicAsked = ask;
        _music.Configure(_musicOn, _musicVolume);
        _music.Play(track);
    }

    /// <summary>Sounds the weather of the area the player stands in as it changes.</summary>
    private void SyncAmbience()
    {
        // Weather sounds only in the world, once the player's position is known, and outside
        // dungeons. A null result from WeatherAt is treated as "".
        string weather = _screen == Screen.World && _havePos && !_dayIsDungeon ? WorldGen.WeatherAt(_x, _z) ?? "" : "";
        if (weather == _ambience) return;
        _ambience = weather;
        // The sound plays once per change at 0.6 volume; changing to no weather plays nothing.
        if (weather.Length > 0) _sfx.Play(weather, 0.6f);
    }

    /// <summary>The character a key types on a US layout, or null for keys that type nothing.</summary>
    private static char? ToChar(Key key, bool shift)
    {
        // Letters are an offset from 'a' or 'A', which relies on Key.A to Key.Z being contiguous.
        // For example, Key.C with shift gives 'C'.
        if (key >= Key.A && key <= Key.Z) return (char)((shift ? 'A' : 'a') + (key - Key.A));
        // Shifted digits are looked up in the string by their offset from Key.Number0; unshifted
        // digits are an offset from '0'.
        if (key >= Key.Number0 && key <= Key.Number9) return shift ? ")!@#$%^&*("[key - Key.Number0] : (char)('0' + (key - Key.Number0));
        // Keypad digits ignore shift.
        if (key >= Key.Keypad0 && key <= Key.Keypad9) return (char)('0' + (key - Key.Keypad0));
        return key switch
        {
            Key.Space => ' ',
            Key.Apostrophe => shift ? '"' : '\'',
            Key.Comma => shift ? '<' : ',',
            Key.Minus => shift ? '_' : '-',
            Key.Period => shift ? '>' : '.',
            Key.Slash => shift ? '?' : '/',
            Key.Semicolon => shift ? ':' : ';',
            Key.Equal => shift ? '+' : '=',
            Key.LeftBracket => shift ? '{' : '[',
            Key.BackSlash => shift ? '|' : '\\',
            Key.RightBracket => shift ? '}' : ']',
            Key.GraveAccent => shift ? '~' : '`',
            Key.KeypadDecimal => '.',
            Key.KeypadDivide => '/',
            Key.KeypadMultiply => '*',
            Key.KeypadSubtract => '-',
            Key.KeypadAdd => '+',
            _ => null,
        };
    }

    /// <summary>The equipment slot whose item a socket holds ("" for sockets that hold none); the main
    /// hand hangs from LeftHand, as WearPaints places it.</summary>
    private static string SlotOf(string socket) => socket switch
    {
        "LeftHand" => "mainhand",
        "RightHand" => "offhand",
        "Head" => "helmet",
        "Chest" => "chest",
        "Legs" => "legs",
        "Boots" => "boots",
        _ => "",
    };

    /// <summary>The slot chip's label for the selected socket, e.g. "Mainhand".</summary>
    private string selectedSlotLabel()
    {
        // For example, "mainhand" becomes "Mainhand". A socket with no slot shows the word "Slot".
        string slot = SlotOf(_socketSel);
        return slot.Length == 0 ? "Slot" : char.ToUpperInvariant(slot[0]) + slot[1..];
    }

    /// <summary>Items for the socket preview strip under the current filter chip and search text, by name.</summary>
    private List<ItemDef> FilterSocketItems(SocketDef selected)
    {
        // The slot comes from the socket's name, so under the "slot" chip a socket that carries no
        // gear matches no items.
        string slot = SlotOf(selected.Name), query = _socketItemQuery.Trim();
        return _content.Items.Values
            .Where(item => _socketItemFilter switch
            {
                "weapon" => item.WeaponDamage > 0,
                "armor" => item.WeaponDamage <= 0 && item.Slot is "offhand" or "helmet" or "chest" or "legs" or "boots",
                "slot" => slot.Length > 0 && item.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase),
                _ => true,
            })
            .Where(item => query.Length == 0 || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Id.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Three stacked fields for one triple of the socket's values: at 0 position, 3 rotation, 6 scale.</summary>
    private void DrawSocketTriple(float x, float y, int at)
    {
        // Each row is 26 units below the last. The field id and the text index both add i to `at`,
        // so at = 3, i = 1 is field SocketFieldBase + 4, which is _socketText[4], the rotation Y
        // value.
        for (int i = 0; i < 3; i++)
        {
            int field = SocketFieldBase + at + i;
            _renderer.Text(x, y + i * 26 + 7, "XYZ"[i].ToString(), Dim);
            Field("field:" + field, new Rect(x + 12, y + i * 26, 78, 22), _socketText[at + i], field, 1f);
        }
    }

    /// <summary>The socket stage: the picked model with the preview item in the selected socket, every
    /// socket's marker, the selected one's gizmo, and the socket names.</summary>
    private void DrawSocketPreview(Rect stage)
    {
        // The stage rectangle is kept so later input handling can test the mouse against it.
        _socketStage = stage;
        Hot("socket-stage", stage);
        var selected = SelectedSocket();
        if (_socketEquip) WearPaints();
        else
        {
            // With equipment preview off, every worn slot is cleared so only the preview item
            // appears on the model.
            _renderer.WearHelm = _renderer.WearChest = _renderer.WearLegs = _renderer.WearBoots = _renderer.WearMain = _renderer.WearOff = 0;
            _renderer.HelmFamily = _renderer.ChestFamily = _renderer.LegsFamily = _renderer.BootsFamily = _renderer.MainFamily = _renderer.OffFamily = "";
        }
        // The preview item hangs from the selected socket.
        _renderer.WearMainModel = _content.Items.TryGetValue(_socketItem, out var item) ? item.ModelPath : "";
        _renderer.WearMainSocket = selected.Name;
        _renderer.BeginPreview((int)stage.X, (int)stage.Y, (int)stage.W, (int)stage.H, 1.8f, _socketOrbit);
        _renderer.SetWireframe(_socketWireframe);
        // The selected socket's live matrix is passed as an override, so edits in the fields show
        // on the model before they are saved.
        _renderer.DrawActor(Vector3.Zero, 0f, SelfColors(), "", 1, 0f, 0f, 0f, false, false, false, _time,
            model: _socketModel.Trim(), socketOverrideName: selected.Name, socketOverride: selected.Matrix());
        // Wireframe is switched off right after the actor, so the markers and gizmo below draw
        // solid.
        _renderer.SetWireframe(false);
        foreach (var def in _socketSet.Sockets.Values)
        {
            // Each socket's matrix is combined with the actor's world transform, which is read
            // after DrawActor. The selected socket gets the gizmo or a hint, and the others get
            // small markers.
            var world = def.Matrix() * _renderer.ActorWorld;
            if (def != selected) _renderer.DrawSocketMarker(world, 0.1f, new Vector3(0.7f, 0.66f, 0.55f));
            else if (_socketGizmos) _renderer.DrawSocketGizmo(world, true, _socketHotKind, _socketHotAxis);
            else _renderer.DrawSocketHint(world);
        }
        _renderer.EndPreview();
        // The labels are drawn after the blit so the text sits over the preview image.
        _renderer.BlitPreview();
        if (!_socketLabels) return;
        foreach (var def in _socketSet.Sockets.Values)
            if (SocketScreen((def.Matrix() * _renderer.ActorWorld).Translation, out var at) && stage.Contains(at.X, at.Y))
                _renderer.Text(at.X + 6f, at.Y - 4f, def.Name, def == selected ? Gold : Dim);
    }
}
