/*
 * Holds the client's state: the nested value types, fixed lookup tables and colours, where
 * settings are saved and how they are serialized, and the instance fields for account, inventory,
 * chat, editor, camera, day/night and travel. Because ClientApp is partial, every other part of
 * the class reads and writes these same fields. Many defaults are written twice, once in
 * ClientSettings and again on the live fields, and numeric editor inputs are kept as strings.
 * Changing a default therefore usually means changing it in both places.
 */
using System.Numerics;
using System;
using System.Text.Json;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Silk.NET.OpenGL;
using Quaririx.Shared;

namespace Quaririx.Client;

internal sealed partial class ClientApp
{
    /// <summary>
    /// What the player may interact with: either an actor id or a named world target. Valid is true
    /// when ActorId is non-zero or WorldTarget has text. ActorId 0 with WorldTarget "" or null is
    /// not valid. ActorId 5 with any WorldTarget is valid.
    /// </summary>
    private struct InteractTarget
    {
        public int ActorId;
        public string WorldTarget;
        public bool Valid => ActorId != 0 || !string.IsNullOrEmpty(WorldTarget);
    }

    /// <summary>
    /// Host and port for the connection, with the same defaults as the _host and _port text fields.
    /// Port is an int here but _port is a string.
    /// </summary>
    private sealed class ClientConfig
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 7777;
    }

    /// <summary>
    /// Settings read from and written to SettingsPath using JsonOpt. Most defaults match the live
    /// fields further down, such as music 0.7, sfx 0.8, chat 12/420/156/0.82, window 1440 by 900
    /// and camera distance 9.
    /// </summary>
    private sealed class ClientSettings
    {
        public bool Music { get; set; } = true;
        public bool Sfx { get; set; } = true;
        public float MusicVolume { get; set; } = 0.7f;
        public float SfxVolume { get; set; } = 0.8f;
        public float CameraSensitivity { get; set; } = 1.0f;
        public float CameraDistance { get; set; } = 9.0f;
        public float CameraFov { get; set; } = 80f;
        public bool CameraInvertY { get; set; }
        /// <summary>
        /// No initializer, so smoothing starts at 0, unlike CameraSensitivity, which starts at 1.
        /// </summary>
        public float CameraSmoothing { get; set; }
        public bool CameraCollision { get; set; } = true;
        public bool CameraShake { get; set; } = true;
        public bool CameraSmartCombat { get; set; }
        public bool ChatLocked { get; set; } = true;
        public bool ChatCustom { get; set; }
        public float ChatAlpha { get; set; } = 0.82f;
        public float ChatX { get; set; } = 12f;
        /// <summary>
        /// Starts at 0, while ChatX starts at 12.
        /// </summary>
        public float ChatY { get; set; }
        public float ChatW { get; set; } = 420f;
        public float ChatH { get; set; } = 156f;
        public string WindowMode { get; set; } = "windowed";
        public int WindowWidth { get; set; } = 1440;
        public int WindowHeight { get; set; } = 900;
        public bool ShowQuestTracker { get; set; } = true;
        /// <summary>
        /// The -1 defaults here and on QuestPanelY match _questPanelX and _questPanelY.
        /// </summary>
        public float QuestPanelX { get; set; } = -1f;
        public float QuestPanelY { get; set; } = -1f;
        /// <summary>
        /// No initializer, so this is null until assigned or filled from JSON; check it before
        /// reading. Its values are strings, while Binds stores Key values, so loading or saving
        /// must convert between the two.
        /// </summary>
        public Dictionary<string, string> Keybinds { get; set; }
        public bool AutoAttackOnTarget { get; set; }
        public bool DraggablePanels { get; set; }
        /// <summary>
        /// Null until assigned, like Keybinds and TrackedQuests. Vector2 exposes X and Y as public
        /// fields, and System.Text.Json serializes fields only because JsonOpt sets IncludeFields.
        /// </summary>
        public Dictionary<string, Vector2> PanelPositions { get; set; }
        public List<string> TrackedQuests { get; set; }
    }

    /// <summary>
    /// The four class names, kept in a fixed order.
    /// </summary>
    private static readonly string[] ClassOrder = { "warrior", "ranger", "mage", "cleric" };
    /// <summary>
    /// The 30 action names for controls. Each one has a default in Binds. Binds also has a "Trade
    /// Window" entry that this list does not contain, so code that walks only this list never
    /// reaches that bind.
    /// </summary>
    public static readonly string[] ControlActions =
    {
        "Forward", "Backward", "Strafe Left", "Strafe Right", "Auto Run", "Sprint", "Jump",
        "Interact", "Toggle Auto-Attack", "Target Cycle", "Character Panel", "Spellbook",
        "Quest Log", "Bags", "Professions", "Pet Collection", "Map", "Party", "Guild",
        "Social / Mail", "Action Slot 1", "Action Slot 2", "Action Slot 3", "Action Slot 4",
        "Action Slot 5", "Action Slot 6", "Action Slot 7", "Action Slot 8", "Action Slot 9",
        "Action Slot 10"
    };
    /// <summary>
    /// Twelve general hints. The key letters in them (L, P, C, B) are fixed text. They match the
    /// defaults in Binds and do not follow rebinding.
    /// </summary>
    private static readonly string[] TravelTips =
    {
        "Quests remember where you left off. Press L to read the log.",
        "Press the Interact key beside a person, a body, or a waygate.",
        "Steep hills stop you. A stair will carry you up them.",
        "Rain, snow, and fog belong to the area you are standing in.",
        "Right-click a living foe to start your attack.",
        "Trainers take gold. Open your spellbook with P.",
        "Herbs and ore sparkle until you pick them.",
        "Press C to spend the points you earn on each level.",
        "Bags are B. A full pack will not take another item.",
        "A waygate stays yours once you have paid to unlock it.",
        "The fare between waygates grows with the distance.",
        "Escape closes the window in front of you."
    };
    /// <summary>
    /// Ten hints kept apart from TravelTips, written for dungeons.
    /// </summary>
    private static readonly string[] DungeonTips =
    {
        "The map does not work here. Trust your feet.",
        "Mounts will not answer a call inside a dungeon.",
        "A return portal waits near where you arrive.",
        "Fallen allies can be raised by a cleric before the fight ends.",
        "Elite foes hit harder. Bring a friend or a shield.",
        "Standing in a puddle of blood is not a strategy.",
        "Pull one enemy at a time when the room is crowded.",
        "If you fall, your spirit returns to the dungeon entrance.",
        "Bosses do not wait for you to finish drinking.",
        "Leave through the return portal when the run is done."
    };
    /// <summary>
    /// Eight named equipment slots plus a final empty entry. The default _forgeSlot, "mainhand", is
    /// the first entry.
    /// </summary>
    private static readonly string[] ForgeSlots =
    {
        "mainhand", "offhand", "helmet", "chest", "legs", "boots", "necklace", "ring", ""
    };
    /// <summary>
    /// Thirty-two colours written as 0xRRGGBB integers. The default _texColor and _paintColor,
    /// 0xC4A574, is the eighth entry.
    /// </summary>
    private static readonly int[] PaintPalette =
    {
        0x1a1a1a, 0x4a4a4a, 0x8a8a8a, 0xf2f2f2, 0x3d2914,
        0x5c3a22, 0x8a5a32, 0xc4a574, 0xe8d5a3, 0xb42318,
        0xe85d4c, 0x8b1e3f, 0xf09a3a, 0xd4a017, 0xf2e06b,
        0xd4af37, 0x7cb342, 0x2f6b3a, 0x1f6b5a, 0x1b3a4b,
        0x3c6e9a, 0x5ba4d4, 0x8fd0e8, 0x6b4c9a, 0x6b2d5b,
        0xb07cc6, 0xe07aa8, 0xf2c1d1, 0xc0c4cc, 0xe8e4d8, 0xc0c0c0, 0xefefef
    };

    /// <summary>
    /// RGBA colours with components from 0 to 1. All are fully opaque except PanelBg, whose alpha
    /// is 0.92.
    /// </summary>
    private static readonly Vector4 Ink        = new(0.93f, 0.90f, 0.82f, 1f);
    private static readonly Vector4 Dim        = new(0.62f, 0.58f, 0.50f, 1f);
    private static readonly Vector4 Gold       = new(0.93f, 0.78f, 0.38f, 1f);
    private static readonly Vector4 PanelBg    = new(0.05f, 0.045f, 0.06f, 0.92f);
    private static readonly Vector4 ButtonBg   = new(0.16f, 0.13f, 0.09f, 1f);
    private static readonly Vector4 ButtonHot  = new(0.28f, 0.22f, 0.12f, 1f);
    private static readonly Vector4 ParchmentInk = new(0.24f, 0.13f, 0.05f, 1f);
    private static readonly Vector4 ParchmentDim = new(0.40f, 0.24f, 0.10f, 1f);
    private static readonly Vector4 ButtonInk = new(0.16f, 0.11f, 0.06f, 1f);
    private static readonly Vector4 SoulboundInk = new(0.72f, 0.55f, 0.95f, 1f);

    /// <summary>
    /// SpecialFolderOption.Create makes sure the ApplicationData folder exists. It does not create
    /// the "Quaririx" subfolder joined onto it.
    /// </summary>
    private static string SettingsDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Quaririx");
    /// <summary>
    /// Static property initializers run in the order they are written, so SettingsDir already has
    /// its value when this path is built.
    /// </summary>
    private static string SettingsPath { get; } = Path.Combine(SettingsDir, "settings.json");
    /// <summary>
    /// Reading ignores letter case, writing uses camelCase names and indentation, and IncludeFields
    /// lets Vector2 values in PanelPositions round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true, IncludeFields = true };

    private readonly Renderer _renderer = new();
    private readonly Music _music = new();
    /// <summary>
    /// Actors keyed by an int id, the same kind of id InteractTarget.ActorId holds.
    /// </summary>
    private readonly Dictionary<int, ActorView> _actors = new();
    private readonly List<LogLine> _log = new();
    private readonly List<Floater> _floats = new();
    private readonly List<BuffView> _buffs = new();
    private string _notice = "";
    /// <summary>
    /// (name, Rect) pairs. _prevHot holds pairs of the same shape.
    /// </summary>
    private readonly List<(string, Rect)> _hot = new();
    private readonly List<(string, Rect)> _prevHot = new();
    private readonly HashSet<Key> _keys = new();
    private readonly List<TipLine> _tip = new();
    private PendingAuth _pending = PendingAuth.Login;
    /// <summary>
    /// Cooldowns keyed without regard to case, so "Fireball" and "fireball" share one entry. Each
    /// entry keeps Remaining next to Total, so a value such as 1.5 of 6 gives a quarter left.
    /// </summary>
    private readonly Dictionary<string, (float Remaining, float Total)> _cd = new(StringComparer.OrdinalIgnoreCase);
    private string _petUnlockedBanner = "";

    // Account
    private string _host = "127.0.0.1", _port = "7777";
    private string _contentOverride = "", _assetsOverride = "";
    private string _user = "", _pass = "", _email = "", _resetCode = "", _charName = "";
    private string _status = "Enter an account. New names are registered.";
    private List<CharacterSummary> _characters = new();
    private string _selectedRealm = "";
    private string _clicked = "", _armed = "";
    private int _focus = 2;
    /// <summary>
    /// True when the member's CharacterId equals _confirmMemberId.
    /// </summary>
    private bool IsConfirmMember(GuildMemberDto m) { return m.CharacterId == _confirmMemberId; }
    /// <summary>
    /// -1 is never a list index, so these drag fields start out pointing at no slot.
    /// </summary>
    private int _dragBag = -1, _dragBank = -1, _dragGuildBank = -1;
    private string _splitAmount = "";
    private string _splitLabel = "";
    private string _tradeOfferAmount = "", _tradeOfferLabel = "";
    private string _questShareFrom = "", _questShareQuestId = "", _questShareQuestName = "";
    /// <summary>
    /// Starts at -1, which is never a list index.
    /// </summary>
    private int _pendingTrash = -1;
    /// <summary>
    /// Starts at 1280 by 720, which differs from the 1440 by 900 window defaults.
    /// </summary>
    private int _fbW = 1280, _fbH = 720;
    // Professions
    private string _petPick = "";
    /// <summary>
    /// Case-insensitive, so profession keys that differ only in case map to one flag.
    /// </summary>
    private readonly Dictionary<string, bool> _professionShow = new(StringComparer.OrdinalIgnoreCase);
    // Party
    private string _partyInvite = "", _partyInviteFrom = "";
    private string _resurrectInviteFrom = "";
    // Guild composer + invite prompt
    private string _guildCreateField = "", _guildMotdField = "", _guildDescField = "", _guildInviteNameInput = "";
    private string _guildInviteFrom = "", _guildInviteName = "";
    private string _guildBankGold = "";
    private bool _guildBankGoldDeposit = true;
    // Duel
    private string _duelInviteFrom = "", _duelOther = "";
    private string _duelPhase = "";
    // GM player inspect
    private string _inspectName = "", _inspectClass = "", _inspectGuild = "", _confirmGuild = "", _confirmName = "";
    private float _partyTop = 126f;

    // GM panel
    private string _gmItem = "rusty_sword", _gmFilter = "", _gmCat = "weapon", _gmCount = "1";
    private string _gmAccount = "", _gmGold = "", _gmLevel = "";
    // GM guide + tickets
    private string _guideReply = "";
    private string _ticketText = "";
    private readonly List<TicketSummaryDto> _ticketList = new();
    private readonly List<TicketLineDto> _ownLines = new();
    private readonly List<TicketLineDto> _ticketLines = new();
    private string _mailTo = "", _mailSubject = "", _mailBody = "", _mailGold = "";
    private int _mailItem = -1;
    private string _auctionCategory = "All", _auctionQuery = "";
    private int _auctionItem = -1;
    private string _auctionStart = "", _auctionBuyout = "";
    private int _auctionHours = 24;
    private string _auctionBidAmount = "";
    private int _auctionBidOn = -1;
    private string _gmStatus = "";
    /// <summary>
    /// Spawner inputs are held as strings, such as "25" and "6", and must be parsed before use.
    /// </summary>
    private string _spTemplate = "", _spLevel = "1", _spCount = "3", _spRespawn = "25", _spRadius = "6", _spXp = "0";
    private string _selectedSpawn = "";
    private string _pickedPlayer = "";
    private readonly List<string> _gmPlayers = new();
    private string _brush = "dirt", _paintKind = "dirt";
    /// <summary>
    /// Paint starts fully opaque with a brush radius of 5.
    /// </summary>
    private float _paintOpacity = 1f, _brushRadius = 5f;
    private string _groundShape = "disc";
    private float _groundLift = 1.6f;
    private float _propScale = 1.15f;
    // Skin editor
    private string _texName = "Stone", _texTool = "brush", _texDrag = "";
    private string _skinProp = "", _skinPiece = "";
    /// <summary>
    /// Same starting colour as _paintColor, which is an entry in PaintPalette.
    /// </summary>
    private int _texColor = 0xC4A574;
    private int _texSize = 1;
    private int _texCell = -1, _texAnchor = -1;
    /// <summary>
    /// 32 * 32 gives 1024 int cells, one per texel of the texture being edited.
    /// </summary>
    private readonly int[] _texPaint = new int[32 * 32];
    private readonly List<TextureDef> _textures = new();
    private readonly List<SpawnerDto> _spawners = new();
    private string _npcDragId = "";
    private string _selKind = "", _selId = "";
    private float _selDepth = 6f;
    private float _selScale = 1f;
    private string _selWaterKind = "lake";
    private float _selSx = 1f, _selSy = 1f, _selSz = 1f;
    private float _selW = 1f, _selD = 1f, _selH = 1f;
    private string _signLeft = "", _signRight = "", _signFront = "", _signBack = "";
    private readonly List<NpcEditDto> _npcEdits = new();

    // Chat
    private string _chat = "";
    private int _dragBar = -1;
    private string _dragFromId = "";
    private string _tradeCopper = "";
    private readonly HashSet<int> _openBags = new();
    private readonly List<(string, Vector4)> _chatLog = new();
    private float _chatAy = 1f;
    /// <summary>
    /// The chat fields here start with the same values as the chat entries in ClientSettings.
    /// </summary>
    private bool _chatLocked = true;
    private float _chatX = 12f, _chatW = 420f, _chatH = 156f;
    private float _chatAlpha = 0.82f;
    private string _chatDrag = "";
    /// <summary>
    /// Starts at x 560, y 120 with size 190 by 260.
    /// </summary>
    private Rect _paper = new Rect(560f, 120f, 190f, 260f);
    private int _paintColor = 0xC4A574;
    private int _paintSize = 1;
    private string _paintTool = "brush";
    private int _paintCell = -1, _paintAnchor = -1;
    /// <summary>
    /// 3072 ints, three times the 1024 cells of _texPaint.
    /// </summary>
    private readonly int[] _paint = new int[3072];
    private string _suggest = "";

    private readonly List<CreatureDto> _creatures = new();
    private string _mobHp = "100", _mobDmg = "100", _mobArm = "100", _mobGear = "20";
    private string _mobGoldMin = "100", _mobGoldMax = "600", _mobGoldChance = "100";
    private string _buildCategory = "All";
    private bool _nameSort = true;
    private string _buildQuery = "";
    private float _charHeight = 1, _charWidth = 1;
    // Player model appearance
    private int _charShade = 2, _charHair = 1, _charHairColor = 1, _charCloth = 2, _charPants = 2, _charBoots = 8, _charHatColor = 2;
    private string _mobArchetype = "";
    private float _mobHeight = 1f;
    // Region editor
    private float _regionZoom = 1f, _regionViewX = -1f, _regionViewZ = -1f;
    private string _regionId = "", _regionName = "", _regionRadius = "48";
    private float _regionX = 200f, _regionZ = 200f;
    private readonly List<float> _regionPoints = new();
    private string _regionWeather = "";
    /// <summary>
    /// The int 15 and the string "15" on the next line hold the same duration, one as a number and
    /// one as text.
    /// </summary>
    private int _regionWeatherDurationMinutes = 15;
    private string _regionWeatherDuration = "15";
    /// <summary>
    /// Uses System.DayOfWeek and starts empty.
    /// </summary>
    private List<DayOfWeek> _regionWeatherDays = new();
    // Player map window
    private float _playerMapZoom = 1f, _playerMapViewX = -1f, _playerMapViewZ = -1f;
    private string _lastMapClickKey = "";
    private readonly List<DropRow> _mobDropRows = new();
    private string _dropSearch = "";

    private string _enemyName = "", _enemyBody = "bandit", _enemyArch = "humanoid";
    private float _enemyHeight = 1f;
    private string _enemyR = "55", _enemyG = "42", _enemyB = "30";
    private string _enemyAttack = "melee", _enemyShot = "arrow";
    private string _enemyDebuffType = "poison";
    private string _enemyDebuffChance = "25", _enemyDebuffStrength = "2", _enemyDebuffDuration = "15";
    private string _enemyModelPath = "";
    private string _selectedEnemy = "", _pendingEnemy = "", _enemyFilter = "";
    private int _pickFocus = -1;
    private string _pickQuery = "";

    // Socket editor
    private string _socketItemQuery = "", _socketItemFilter = "all", _socketModel = "";
    private readonly List<string> _socketModels = new();
    private SocketSet _socketSet = new();
    private string _socketSel = "";
    private readonly HashSet<string> _itemModels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nine slots, each null until set, unlike _npcRgb, which is filled with "".
    /// </summary>
    private readonly string[] _socketText = new string[9];
    private string _socketItem = "";
    private bool _socketGizmos = true, _socketLabels = true, _socketOrbit = true;
    private string _socketGesture = "";
    private int _socketAxis = -1;
    private string _socketHotKind = "";
    private int _socketHotAxis = -1;
    private Vector3 _socketBaseScale = Vector3.One;

    private string _npcName = "", _npcModelPath = "", _propModelPath = "", _buildModelPath = "", _npcTalk = "";
    private string _npcPre = "", _npcActive = "", _npcDone = "", _npcAfter = "", _npcLook = "town";
    private int _npcHair = 1, _npcHairColor = 1, _npcBuild = 1, _npcPants = 3, _npcBoots = 8;
    private int _npcArchIndex = -1;
    private float _npcHeight = 1f;
    /// <summary>
    /// Eighteen entries, each set to "" by the Select, next to six flags in _npcRgbAuthored.
    /// </summary>
    private readonly string[] _npcRgb = new string[18].Select(_ => "").ToArray();
    private readonly bool[] _npcRgbAuthored = new bool[6];
    private string _npcWares = "", _npcProfession = "", _pendingNpc = "";
    private string _shopItem = "", _shopPrice = "10";
    private string _selectedNpc = "", _mobQuery = "";
    /// <summary>
    /// Forge inputs start as a gray "New Blade" mainhand sword with damage "12" and armor "0". All
    /// of them are strings.
    /// </summary>
    private string _forgeName = "New Blade", _forgeModelPath = "", _forgeSlot = "mainhand", _forgeMesh = "sword", _forgeRarity = "gray", _forgeDamage = "12", _forgeArmor = "0";
    private string _forgeStr = "0", _forgeStrBonus = "0", _forgeDex = "0", _forgeAgi = "0", _forgeVit = "0";
    private string _forgeInt = "0", _forgeWis = "0", _forgeMagic = "0", _forgeCrit = "0", _forgeHaste = "0", _forgeLevel = "0";
    private string _forgeCost = "0", _forgeSell = "0";
    private bool _forgeLootEnabled = true;
    private string _forgeEditId = "", _deleteReport = "", _deletePendingId = "";
    // Quests
    private string _selectedQuest = "", _questName = "", _questType = "kill", _questTarget = "", _questCount = "1";
    private string _questXp = "100", _questGold = "1000", _questDesc = "";
    private string _questPre = "", _questActive = "", _questDone = "", _questGive = "", _questTurn = "";
    private string _questReward = "";
    private readonly List<string> _questRewards = new();
    private string _questReq = "", _questLevel = "1";
    private readonly List<QuestObjective> _questExtraObjectives = new();
    private readonly List<QuestEditDto> _questEdits = new();

    /// <summary>
    /// These sets and _professionHidden compare without regard to case.
    /// </summary>
    private readonly HashSet<string> _gatherSpark = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _gatherHidden = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _professionHidden = new(StringComparer.OrdinalIgnoreCase);
    private string _lastActionKind = "";
    private bool _showQuestTracker = true;
    private float _questPanelX = -1f, _questPanelY = -1f;
    /// <summary>
    /// Case-insensitive, unlike a PanelPositions dictionary freshly read from JSON, which uses the
    /// default comparer.
    /// </summary>
    private readonly Dictionary<string, Vector2> _panelPos = new(StringComparer.OrdinalIgnoreCase);
    private string _dragPanel = "";

    // Settings
    private string _settingsTab = "Sound";
    private string _bindingAction = "";
    /// <summary>
    /// Public and case-insensitive, so "forward" finds the Forward bind. It has 31 entries: the 30
    /// ControlActions plus "Trade Window". Action Slot 10 defaults to Number0.
    /// </summary>
    public readonly Dictionary<string, Key> Binds = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Forward", Key.W }, { "Backward", Key.S }, { "Strafe Left", Key.A }, { "Strafe Right", Key.D },
        { "Auto Run", Key.Equal }, { "Sprint", Key.ShiftLeft }, { "Interact", Key.F },
        { "Toggle Auto-Attack", Key.R }, { "Target Cycle", Key.Tab }, { "Jump", Key.Space },
        { "Character Panel", Key.C }, { "Spellbook", Key.P }, { "Quest Log", Key.L }, { "Bags", Key.B },
        { "Professions", Key.N }, { "Pet Collection", Key.Y }, { "Map", Key.M }, { "Party", Key.O },
        { "Guild", Key.U }, { "Social / Mail", Key.J }, { "Trade Window", Key.T },
        { "Action Slot 1", Key.Number1 }, { "Action Slot 2", Key.Number2 }, { "Action Slot 3", Key.Number3 },
        { "Action Slot 4", Key.Number4 }, { "Action Slot 5", Key.Number5 }, { "Action Slot 6", Key.Number6 },
        { "Action Slot 7", Key.Number7 }, { "Action Slot 8", Key.Number8 }, { "Action Slot 9", Key.Number9 },
        { "Action Slot 10", Key.Number0 }
    };
    /// <summary>
    /// Sound defaults match ClientSettings: music and sfx on, with volumes 0.7 and 0.8.
    /// </summary>
    private bool _musicOn = true, _sfxOn = true;
    private float _musicVolume = 0.7f, _sfxVolume = 0.8f;
    private string _volDrag = "";
    private string _titleTrack = "";
    private string _windowMode = "windowed";
    private int _windowWidth = 1440, _windowHeight = 900;

    // Camera and movement
    private float _x = 200f, _z = 200f;
    /// <summary>
    /// _dist starts at 9, the same as ClientSettings.CameraDistance.
    /// </summary>
    private float _pitch = 0.42f, _dist = 9f;
    private float _camSensitivity = 1f;
    private float _camFov = 80f;
    private bool _camCollision = true, _camShake = true;
    /// <summary>
    /// Starts at one sixtieth, about 0.0167, so there is a non-zero step before any frame time has
    /// been measured.
    /// </summary>
    private float _lastFrameDt = 1f / 60f;
    private readonly List<PendingMove> _pendingMoves = new();

    // day and night
    private float _dayClock = 3 * 60, _dayMinutes = 20, _nightMinutes = 12, _fadeMinutes = 3;
    /// <summary>
    /// These values and _dayLightColor are the same as the dungeon defaults _dgLight "0.42", _dgFog
    /// "0.012" and _dgTint "8a7a63".
    /// </summary>
    private float _dayLightLevel = 0.42f, _dayFog = 0.012f;
    private string _dayLightColor = "8a7a63";
    private string _dayLen = "20", _nightLen = "12", _fadeLen = "3";
    private string _lightRange = "";
    private string _lightBright = "";

    // dungeon travel
    private string _travelTip = "";
    // zone travel
    private string _portalName = "", _zoneId = "", _zoneName = "";
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private float _loadingFadeOut = -1f;
    private string _loadingTitle = "", _loadingTip = "";
    private string _worldTrack = "";
    // dungeon builder
    private readonly List<DungeonEditDto> _dungeons = new();
    private string _dungeonPick = "";
    private string _dgName = "", _dgDesc = "";
    private string _dgReq = "1", _dgRec = "1";
    private string _dgEntX = "", _dgEntZ = "", _dgRetX = "", _dgRetZ = "";
    private string _dgSpawnX = "", _dgSpawnZ = "", _dgRespX = "", _dgRespZ = "";
    private string _dgLight = "0.42", _dgTint = "8a7a63", _dgFog = "0.012";
    private string _dungeonTrack = "";

    // Quest tracker
    private List<string> _trackedQuests = new();
    private string _questBannerName = "", _questBannerGiver = "", _npcFilter = "";

    /// <summary>
    /// Key.Unknown means no key is held for repeat.
    /// </summary>
    private Key _repeatKey = Key.Unknown;
    /// <summary>
    /// WorldTarget starts as "" instead of the struct's default null, and ActorId is 0, so Valid
    /// starts out false.
    /// </summary>
    private InteractTarget _interact = new InteractTarget { WorldTarget = "" };
}
