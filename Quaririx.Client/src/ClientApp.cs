/*
 * Holds the client's shared state and its startup path. Run reads command-line flags, loads config
 * and settings, loads content, sound and item models, then creates an OpenGL 3.3 core window. It
 * hooks each window event through Safe with a label and builds the LiteNetLib listener and
 * NetManager before blocking in the window loop. Received packets go to Apply, and any exception
 * becomes _status text. Many fields pair a scroll offset with a Rect hit area, or a drag flag with
 * a grab origin and start values. The UI scale properties turn framebuffer pixels into canvas
 * units for those Rects.
 */
using System.Numerics;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Quaririx.Client.Assets;
using Quaririx.Shared;
using Key = Silk.NET.Input.Key;
using MouseButton = Silk.NET.Input.MouseButton;
using WindowState = Silk.NET.Windowing.WindowState;
using WindowBorder = Silk.NET.Windowing.WindowBorder;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    private Sfx _sfx;
    private float _noticeTimer;
    private IWindow _window;
    private Silk.NET.OpenGL.GL _gl;
    private IInputContext _input;
    private IKeyboard _keyboard;
    private IMouse _mouse;
    private ContentDb _content;
    private AssetManager _assets;
    private ModelManager _models;
    private SocketResolver _sockets;
    /// <summary>
    /// Created in Run, which attaches its connect, disconnect and receive handlers before passing
    /// it to _net.
    /// </summary>
    private EventBasedNetListener _listener;
    private NetManager _net;
    private NetPeer _peer;
    private Screen _screen;
    private PlayerStateDto _localPlayer;
    private DialogDto _dialog;
    private PetRosterDto _petRoster;
    private float _petUnlockedLeft;
    private PortalDto _portal;
    private LootDto _loot;
    private PartyDto _party;
    private LootRollsDto _rolls;
    private MasterLootDto _masterLoot;
    private int _rollScroll;
    private Rect _rollRect;
    private int _masterScroll;
    private Rect _masterRect;
    private Rect _lootModeRect;
    private bool _canTestRealm;
    private int _realmIndex;
    private LoginForm _loginForm;
    private int _classIndex;
    private int _charIndex;
    private MoveLoc _splitLoc;
    private int _splitMax;
    private MoveLoc _tradeOfferLoc;
    private int _tradeOfferMax;
    private bool _leftWas;
    private bool _rightWas;
    private bool _looking;
    private bool _lookMoved;
    private bool _orbit;
    private bool _orbitMoved;
    private bool _localRetry;
    private bool _reachedServer;
    private Vector2 _orbitAt;
    private Vector2 _lookAt;
    private bool _mouseRun;
    private bool _autoRun;
    private bool _steerLook;
    private bool _charOpen;
    private bool _bagsOpen;
    private bool _spellOpen;
    private bool _questOpen;
    private bool _gmOpen;
    private bool _mapOpen;
    private bool _buildMode;
    private bool _placeArmed;
    private bool _removeArmed;
    private bool _npcTrainer;
    private bool _npcAuctioneer;
    private bool _npcBanker;
    private bool _npcRegistrar;
    private bool _npcGuildBanker;
    private bool _meWasInWater;
    private bool _partyOpen;
    private bool _professionOpen;
    private ProfessionWindowDto _professionWindow;
    private int _professionScroll;
    private Rect _professionRect;
    private bool _petOpen;
    private int _petScroll;
    private int _petMaxScroll;
    private Rect _petRect;
    private int _patternScroll;
    private Rect _patternRect;
    private Rect _auctionRect;
    private Rect _auctionMineRect;
    private int _auctionMaxScroll;
    private int _auctionMineMaxScroll;
    private bool _guildOpen;
    private GuildDto _guild;
    private int _guildTab;
    private int _guildScroll;
    private bool _guildDescEdit;
    private bool _guildMotdEdit;
    private bool _guildInvitePrompt;
    private GuildBankDto _guildBank;
    private bool _guildBankOpen;
    private int _contextMemberId;
    private float _contextX;
    private float _contextY;
    private int _unitMenuId;
    private int _duelOpponentId;
    private int _inspectLevel;
    private bool _confirmStuck;
    private int _confirmMemberId;
    private TicketView _ticketView;
    private bool _ticketStaffMail;
    private bool _ticketPlayerMail;
    private bool _ticketCanClose;
    private int _ownTicketId;
    private int _ticketThread;
    private MailView _mailView;
    private MailBoxDto _mailBox;
    private MailMessageDto _mailOpen;
    private int _mailTab;
    private int _mailUnread;
    private AuctionView _auctionView;
    private AuctionHouseDto _auction;
    private int _auctionScroll;
    private int _auctionMineScroll;
    private Rect _brushSlider;
    private bool _brushDrag;
    private Rect _opacitySlider;
    private bool _opacityDrag;
    private Rect _groundStrengthSlider;
    private bool _groundStrengthDrag;
    /// <summary>
    /// These limits, like the ground amount pair below, are plain constants that sit next to
    /// _brushSlider and _groundStrengthSlider.
    /// </summary>
    private const float BrushMin = 0.4f;
    private const float BrushMax = 32f;
    private const float GroundAmountMin = 0.4f;
    private const float GroundAmountMax = 4f;
    private float _placeYaw;
    private float _signNudge;
    private bool _snap;
    private bool _shapeDrag;
    private bool _wallDrag;
    private float _placeLift;
    private bool _texOpen;
    private bool _skinBuild;
    private float _skinX;
    private float _skinZ;
    private int[] _texSnap;
    private int _texScroll;
    private int _texMaxScroll;
    private Rect _texPanel;
    private Rect _texList;
    private bool _moveNpc;
    private bool _npcDrag;
    private bool _npcDragMoved;
    private Vector2 _npcDragAt;
    private float _npcDragX;
    private float _npcDragZ;
    private bool _selectMode;
    private bool _selMove;
    private WaterBody _selWater;
    private float _selX;
    private float _selZ;
    private float _selYaw;
    private float _selY;
    private float _selY2;
    private float _selHomeX;
    private float _selHomeZ;
    private bool _forgeOpen;
    private bool _signEditorOpen;
    private float _shapeX;
    private float _shapeZ;
    private float _shapeH;
    private int _buildScroll;
    private int _catScroll;
    private Rect _catalogCats;
    private bool _forgeOffhandWeapon;
    private bool _forgeBindOnPickup;
    private bool _menuOpen;
    private bool _chatOpen;
    private bool _leaving;
    private Vector2 _dragBarAt;
    private MoveLoc _dragLoc;
    private TradeDto _trade;
    private TradeInviteDto _tradeInvite;
    private bool _chatCustom;
    private bool _showLog;
    private int _logScroll;
    private float _chatAx;
    private float _chatRefW;
    private float _chatRefH;
    private bool _chatMenu;
    private bool _chatAlphaOpen;
    private float _chatY;
    private Vector2 _chatGrab;
    private float _chatGrabX;
    private float _chatGrabY;
    private float _chatGrabW;
    private float _chatGrabH;
    private Rect _chatSlider;
    private Rect _chatRect;
    private Rect _chatTrack;
    private float _chatThumb;
    private int _chatScroll;
    private int _chatMaxScroll;
    private int[] _paintSnap;
    private bool _paintDirty;
    private bool _confirmDeleteItem;
    private int[] _legacyPaint;
    private int[] _paintCopy;
    private int _paintCopyW;
    private int _paintCopyH;
    private Rect _catalog;
    private int _npcSkin;
    private int _npcCloth;
    private int _npcBeard;
    private int _npcGender;
    private int _npcTop;
    private int _npcHat;
    private int _npcHatColor;
    private int _npcModel;
    private int _npcPantsStyle;
    private int _npcCustomizeScroll;
    private int _npcCustomizeMaxScroll;
    private Rect _npcCustomizeRect;
    private WorldEditDto _pendingLayout;
    private float _editHoldUntil;
    private bool _npcVendor;
    private float _npcX;
    private float _npcZ;
    private float _pendingX;
    private float _pendingZ;
    private int _mobListScroll;
    private Rect _mobListRect;
    private int _npcListScroll;
    private Rect _npcListRect;
    private int _questListScroll;
    private Rect _questListRect;
    private int _mapQuestScroll;
    private int _mapQuestMaxScroll;
    private Rect _mapQuestBody;
    private int _mapSpawnScroll;
    private int _mapSpawnMaxScroll;
    private Rect _mapSpawnBody;
    private int _mapNpcScroll;
    private int _mapNpcMaxScroll;
    private Rect _mapNpcBody;
    private int _gmItemScroll;
    private Rect _gmItemRect;
    private int _gmLeftTab;
    private int _pickScroll;
    private int _spellScroll;
    private Rect _spellRect;
    private int _trainScroll;
    private Rect _trainRect;
    private Rect _pickRect;
    private Rect _npcStage;
    private int _dropPickScroll;
    private Rect _dropPickRect;
    private int _dropSeq;
    private int _enemyModel;
    private bool _enemyDebuffOn;
    private int _enemyListScroll;
    private Rect _enemyListRect;
    private Rect _enemyStage;
    /// <summary>
    /// Integer field ids for the enemy editor: 220 to 227 are consecutive and stay below
    /// NpcRgbFieldBase at 260.
    /// </summary>
    private const int EnemyNameField = 220;
    private const int EnemyRField = 221;
    private const int EnemyGField = 222;
    private const int EnemyBField = 223;
    private const int EnemyQueryField = 224;
    private const int EnemyDebuffChanceField = 225;
    private const int EnemyDebuffStrengthField = 226;
    private const int EnemyDebuffDurationField = 227;
    /// <summary>
    /// Kept far above the other field ids, so DropFieldBase plus an index stays clear of them for
    /// hundreds of entries.
    /// </summary>
    private const int DropFieldBase = 1000;
    private const int NpcRgbFieldBase = 260;
    private const int NpcModelField = 300;
    private const int EnemyModelField = 301;
    private const int ForgeModelField = 302;
    private const int PropModelField = 303;
    private const int BuildModelField = 304;
    /// <summary>
    /// Taken as base plus index, the nine socket fields span 310 to 318. Raising SocketFieldCount
    /// above 10 would reach 320 and overlap SocketModelField.
    /// </summary>
    private const int SocketFieldBase = 310;
    private const int SocketFieldCount = 9;
    private const int SocketModelField = 320;
    private const int SocketItemSearchField = 321;
    private int _socketListScroll;
    private Rect _socketListRect;
    private Rect _socketStage;
    private float _socketItemScroll;
    private Rect _socketItemRect;
    private float _socketItemMax;
    private SocketDef _socketClipboard;
    private bool _socketEquip;
    private bool _socketWireframe;
    private Vector3 _socketBaseEuler;
    private Vector2 _socketGrabCentre;
    private float _socketGrabDistance;
    private float _socketGrabAngle;
    private Vector3 _socketGrabLocal;
    private Vector3 _socketGrabPos;
    private Vector3 _socketAxisOrigin;
    private Vector3 _socketAxisDir;
    private bool _socketAxisFallback;
    private Vector3 _socketPlaneNormal;
    private bool _socketDragging;
    private bool _socketStageDragArmed;
    private float _socketLastX;
    private float _socketLastY;
    private int _mapTab;
    private bool _creating;
    private int _charGender;
    private int _charBeard;
    private int _charTop;
    private int _charHat;
    private int _charEye;
    private Rect _charHeightSlider;
    private Rect _charWidthSlider;
    private bool _charHeightDrag;
    private bool _charWidthDrag;
    private Rect _createStage;
    private Rect _regionMap;
    private bool _regionPan;
    private Vector2 _regionPanAt;
    private float _regionPanX;
    private float _regionPanZ;
    private bool _regionDrag;
    private bool _regionDragMoved;
    private Vector2 _regionDragAt;
    private float _regionDragVX;
    private float _regionDragVZ;
    private bool _regionPicked;
    private bool _regionDraw;
    private bool _regionClosed;
    private bool _regionPvp;
    private WeatherMode _regionWeatherMode;
    /// <summary>
    /// A fixed constant that is separate from the _mapImageSize field below, which holds its own
    /// value.
    /// </summary>
    private const int MapImageSize = 320;
    private byte[] _mapImage;
    private int _mapImageSize;
    private long _mapImageKey;
    private float _mapImageBuilt;
    private bool _mapImageStale;
    private bool _playerMapOpen;
    private Rect _playerMapRect;
    private bool _playerMapPan;
    private Vector2 _playerMapPanAt;
    private float _playerMapPanX;
    private float _playerMapPanZ;
    private bool _mapTpEnabled;
    private float _lastMapClick;
    private float _paintX;
    private float _paintZ;
    private float _cursorX;
    private float _cursorZ;
    private bool _paintHas;
    private bool _haveCursor;
    private bool _havePos;
    private bool _confirmDelete;
    private bool _settingsOpen;
    private bool _autoAttackOnTarget;
    private Rect _questTrackerRect;
    private bool _questDrag;
    private Vector2 _questGrab;
    private float _questGrabX;
    private float _questGrabY;
    private bool _draggablePanels;
    private Vector2 _panelGrab;
    private float _panelGrabX;
    private float _panelGrabY;
    private int _settingsScroll;
    private int _settingsMaxScroll;
    private Rect _settingsBody;
    private Rect _hotClip;
    private bool _audioDirty;
    private float _skillSoundGuard;
    private Rect _musicSlider;
    private Rect _sfxSlider;
    private Rect _camSensitivitySlider;
    private Rect _camDistanceSlider;
    private Rect _camSmoothingSlider;
    private Rect _camFovSlider;
    private bool _confirmCameraReset;
    private bool _minimized;
    private float _yaw;
    private float _flyY;
    private bool _camInvertY;
    private float _camSmoothing;
    private bool _camSmartCombat;
    private Vector3 _smoothPivot;
    private bool _haveSmoothEye;
    private Vector3 _camPivotOffset;
    private float _shakeLeft;
    private float _shakeAmp;
    private float _shakeSeed;
    private float _shakeSeconds;
    private float _face;
    private float _air;
    private float _airVel;
    private float _jumpSend;
    private float _levelBanner;
    private float _travelLeft;
    private float _questBanner;
    private float _airTime;
    private float _jumpApexY;
    private float _moveAccum;
    private uint _inputSeq;
    private float _corrX;
    private float _corrZ;
    private float _ackSpeed;
    private bool _ackSprinting;
    private bool _sprintHeld;
    private uint _lastAckSeq;
    private bool _dayIsDungeon;
    private bool _haveDay;
    private int _zoneInstance;
    private bool _zoneIsDungeon;
    private DungeonInfoDto _dungeon;
    private bool _loadingActive;
    private float _loadingElapsed;
    private float _loadingHold;
    private float _loadingProgress;
    private bool _worldDrawn;
    private bool _layoutSeen;
    private float _worldSettledFor;
    private bool _loadingPresented;
    /// <summary>
    /// All four loading and entry timings are in seconds, like the other float timers in this
    /// class.
    /// </summary>
    private const float LoadingFadeOut = 0.45f;
    private const float LoadingWorldHold = 1.1f;
    private const float EnterTimeout = 15f;
    private const float WorldSettleTime = 0.2f;
    private bool _dgInstance;
    private bool _dgNew;
    private int _dgListScroll;
    private Rect _dgListRect;
    private int _levelBannerLevel;
    private float _time;
    private Vector2 _mousePos;
    private Vector2 _lastMouse;
    private float _repeatTimer;
    private const float MountSaddleHeight = 0.87f;
    private const float HoverRangeMultiplier = 3f;
    private Vector3 _interactAnchor;
    /// <summary>
    /// Timing in seconds, and _editHoldUntil is a float time value.
    /// </summary>
    private const float EditHoldSeconds = 0.5f;
    private const float PanelHeaderH = 28f;
    private const float MapImageRebuildInterval = 0.35f;

    // Shared UI scale, used by the loading screen and the in-game
    // HUD alike — one source of truth for sizing.
    private float UiScale => Math.Clamp(_fbH / 900f, 0.75f, 2.5f);

    // The mouse position in UI-canvas space (everything the panels/hit-tests use).
    private float UiWidth => _fbW / UiScale;
    /// <summary>
    /// For any framebuffer height from 675 to 2250 pixels, the scale is unclamped, so UiHeight is
    /// exactly 900 canvas units. A 1920x1080 framebuffer gives scale 1.2 and a 1600x900 canvas. At
    /// 600 pixels tall, the 0.75 floor yields a height of 800, and at 2880 the 2.5 cap yields 1152.
    /// </summary>
    private float UiHeight => _fbH / UiScale;
    /// <summary>
    /// Divides the raw mouse position by the same scale the panels use, so hit tests compare like
    /// units. At scale 1.2, a mouse at 960,540 maps to 800,450.
    /// </summary>
    private Vector2 UiMouse => _mousePos / UiScale;

    /// <summary>
    /// Maps punctuation keys to the glyph printed on them and Key.Unknown to "None". Every other
    /// key falls back to its enum name, so Key.A gives "A" and Key.F1 gives "F1". The BackSlash
    /// entry is a single backslash character.
    /// </summary>
    public static string KeyLabel(Key key) => key switch
    {
        Key.Apostrophe => "'",
        Key.Comma => ",",
        Key.Minus => "-",
        Key.Period => ".",
        Key.Slash => "/",
        Key.Semicolon => ";",
        Key.Equal => "=",
        Key.LeftBracket => "[",
        Key.BackSlash => "\\",
        Key.RightBracket => "]",
        Key.GraveAccent => "`",
        Key.Unknown => "None",
        _ => key.ToString(),
    };

    /// <summary>
    /// Reads the zone flag, not _dayIsDungeon, so the two can differ.
    /// </summary>
    private bool InDungeon => _zoneIsDungeon;
    /// <summary>
    /// True for as long as the loading state is active.
    /// </summary>
    private bool CoverUp => _loadingActive;

    /// <summary>
    /// Runs to completion only after the window closes, because the final _window.Run call blocks.
    /// Everything before it only prepares state, and OnLoad fires from inside that loop.
    /// </summary>
    public void Run(string[] args)
    {
        // Either spelling works in any position and any letter case. A match later forces
        // _windowMode after the saved settings are read.
        bool fullscreen = args.Any(a => a.Equals("--fullscreen", StringComparison.OrdinalIgnoreCase)
            || a.Equals("-f", StringComparison.OrdinalIgnoreCase));
        // A missing flag becomes an empty string rather than null. Both overrides are set before
        // LoadConfig and ContentDir run, so those calls can see them.
        _contentOverride = ArgValue(args, "--content") ?? "";
        _assetsOverride = ArgValue(args, "--assets") ?? "";
        // Kept as a nullable string so that an absent flag leaves the configured host and port
        // untouched.
        string? serverArg = ArgValue(args, "--server");
        LoadConfig();
        // --server host[:port] overrides the config for this launch.
        if (serverArg != null && serverArg.Length > 0)
        {
            // LastIndexOf picks the final colon, and colon > 0 rejects a leading one. "host:7777"
            // sets _host to "host" and _port to "7777". "host:abc" and ":7777" fail the test and
            // become the host as written. The port is re-rendered from the parsed int, so "007" is
            // stored as "7".
            int colon = serverArg.LastIndexOf(':');
            if (colon > 0 && int.TryParse(serverArg[(colon + 1)..], out int p))
            { _host = serverArg[..colon]; _port = p.ToString(); }
            else _host = serverArg;
        }
        // Runs after the --server override, so settings loading cannot be affected by it. The
        // fullscreen flag is applied right after so that it wins over any loaded _windowMode.
        LoadSettings();
        if (fullscreen) _windowMode = "fullscreen";

        // The content root supplies the audio folder, the ContentDb, and the Sfx instance. The two
        // track paths are only built here; nothing checks that the files exist.
        string contentRoot = ContentDir();
        string audioDir = Path.Combine(contentRoot, "audio");
        _titleTrack = Path.Combine(audioDir, "Title_Screen.mp3");
        _worldTrack = Path.Combine(audioDir, "Main_World.mp3");
        _content = ContentDb.Load(contentRoot);
        // Called only after _content is assigned on the line above.
        RebuildItemModels();
        _sfx = new Sfx(contentRoot);
        // Uses _sfxOn and _sfxVolume, so it must come after LoadSettings.
        _sfx.Configure(_sfxOn, _sfxVolume);

        // Width and height come from the loaded settings. VSync is on, and a 24-bit depth buffer
        // is requested.
        WindowOptions wo = WindowOptions.Default;
        wo.Title = "Quaririx";
        wo.Size = new Silk.NET.Maths.Vector2D<int>(_windowWidth, _windowHeight);
        wo.VSync = true;
        wo.PreferredDepthBufferBits = 24;
        // Requests a forward-compatible OpenGL 3.3 core profile, which matches the Silk.NET GL
        // type held in _gl.
        wo.API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.ForwardCompatible, new APIVersion(3, 3));
        // "fullscreen" sets the window state. "borderless" only hides the border at the configured
        // size. Any other value gives a normal bordered window.
        if (_windowMode == "fullscreen") wo.WindowState = WindowState.Fullscreen;
        else if (_windowMode == "borderless") wo.WindowBorder = WindowBorder.Hidden;
        _window = Window.Create(wo);
        // Each event handler goes through Safe with a label naming the event.
        _window.Load += () => Safe("load", OnLoad);
        _window.Update += d => Safe("update", () => OnUpdate(d));
        _window.Render += d => Safe("render", () => OnRender(d));
        _window.FocusChanged += f => Safe("focus", () => OnFocusChanged(f));
        // The stored framebuffer size never drops below 1. The renderer is resized only when both
        // sides exceed 1 pixel, so a collapsed 0x0 framebuffer leaves its previous size in place.
        _window.FramebufferResize += size => Safe("resize", () => { _fbW = Math.Max(1, size.X); _fbH = Math.Max(1, size.Y); if (size.X > 1 && size.Y > 1) _renderer.Resize(_fbW, _fbH); });
        _window.Closing += () => Safe("closing", OnClose);

        _listener = new EventBasedNetListener();
        _listener.PeerConnectedEvent += OnConnected;
        _listener.PeerDisconnectedEvent += OnDisconnected;
        // Copies the payload with GetRemainingBytes before calling Apply. This matters because
        // AutoRecycle returns the reader once the handler ends. A throwing Apply only sets
        // _status, so the error does not leave the receive event.
        _listener.NetworkReceiveEvent += (peer, reader, ch, method) =>
        {
            try { Apply(reader.GetRemainingBytes()); }
            catch (Exception ex) { _status = ex.Message; }
        };
        // Times are in milliseconds: a peer is dropped after 20 seconds without traffic, and pings
        // go out every second. Two channels are configured. Run creates the manager but does not
        // start it or connect anywhere.
        _net = new NetManager(_listener)
        {
            // Auto-recycle readers after delivering
            AutoRecycle = true,
            ChannelsCount = 2, DisconnectTimeout = 20000, PingInterval = 1000,
        };

        // Blocks here while Silk.NET drives the Load, Update, Render, focus, resize and Closing
        // events hooked above.
        _window.Run();
    }
}
