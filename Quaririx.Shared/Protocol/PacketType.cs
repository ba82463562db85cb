namespace Quaririx.Shared;

/// <summary>First byte of every packet. Aliases (at the end) are other spellings of one packet.</summary>
public enum PacketType : byte
{
    // Account and characters
    Login, Register, Recover, ResetPassword, AuthResult,
    CreateCharacter, DeleteCharacter, SelectCharacter, LogoutRequest, ReadyNotice,
    // Movement and the world
    Move, MoveAck, Snap, SpawnBatch, Despawn, PlayerState, Day, ZoneTransfer,
    WorldLayout, TerrainStamp, PropStamp, ItemCatalog, SocketCatalog,
    // Targeting, combat and skills
    SelectTarget, Interact, CastSkill, CastConfirm, Combat, SkillRequest, ActionBar,
    Resurrect, ResurrectRequest, ResurrectInvite, Duel, DuelInvite, DuelState, Unstuck, Dismount,
    // NPCs, quests and professions
    Dialog, Close, BuyRequest, Sell, ProfessionRequest, ProfessionWindow,
    QuestRequest, QuestAccept, QuestTurnIn, QuestShare,
    Portal, PortalRequest, DungeonInfo, DungeonRequest, DungeonCatalog,
    // Loot and items
    Loot, LootRequest, LootRoll, LootRolls, MasterLoot, MasterLootList,
    UseItem, Eat, Equip, Unequip, MoveItem, MoveItemLoc, SplitItem, Trash,
    BankDeposit, BankWithdraw, BankMove, BankUnlockRequest,
    GuildBankDeposit, GuildBankWithdraw, GuildBankMove, GuildBankUnlockRequest, GuildBankGoldRequest, GuildBankState,
    // Social
    ChatMessage, Party, PartyInvite, Guild, GuildRequest, GuildInvite,
    TradeRequest, TradeInvite, TradeState, Mail, MailBox, AuctionHouse, Ticket, TicketBoard,
    PetCommand, PetSummonRequest, PetRoster, PetUnlocked,
    // Staff
    GmRequest, GmInfo,

    // Other spellings of the packets above
    Gm = GmRequest, GmCommand = GmRequest, GmAction = GmRequest,
    Trade = TradeRequest, TradeAction = TradeRequest,
    PartyRequest = Party,
    Target = SelectTarget, F_SetAttack = SelectTarget,
    Quest = QuestRequest,
    RequestSkill = SkillRequest,
    LearnRecipe = ProfessionRequest, LearnProfession = ProfessionRequest,
    ProfessionLearn = ProfessionRequest, UnlearnProfession = ProfessionRequest,
    PetSummon = PetSummonRequest,
    SetActionBar = ActionBar,
    Chat = ChatMessage,
}
