/*
 * Message shapes for NPC dialogs, quests, professions and pets, carried as JSON by Packets.Write
 * and Packets.Read with property names as the field names. DialogDto bundles every kind of offer
 * in one message: shop lines, trainer skills, two quest lists, service flags, profession recipes
 * and cooking ranks. The narrower request types below carry a choice back. RecipeLineDto is shared
 * between DialogDto and ProfessionWindowDto, so changing it changes both messages. Lists and
 * strings that come in as null read as empty.
 */
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>An NPC's dialog: what it says and everything it offers.</summary>
public partial class DialogDto
{
    public int NpcId { get; set; }
    public string Name { get; set; } = "";
    public string Greeting { get; set; } = "";
    public List<ShopLineDto> Shop { get; set; } = new();
    public List<TrainerSkillDto> Skills { get; set; } = new();
    public List<QuestOfferDto> Available { get; set; } = new();
    /// <summary>
    /// Same QuestOfferDto shape as Available; which of the two lists an offer sits in is the only
    /// thing that separates them.
    /// </summary>
    public List<QuestOfferDto> Ready { get; set; } = new();
    public bool Banker { get; set; }
    public bool GuildBanker { get; set; }
    public bool GuildRegistrar { get; set; }
    public bool Auctioneer { get; set; }
    public bool PetMaster { get; set; }
    /// <summary>
    /// A string, not a bool like Banker; a null in the JSON reads as an empty string, the same
    /// value as one left unset.
    /// </summary>
    public string ProfessionTrainer { get; set; } = "";
    public bool ProfessionKnown { get; set; }
    public int ProfessionCost { get; set; }
    public List<RecipeLineDto> Recipes { get; set; } = new();
    public bool CookingTrainer { get; set; }
    /// <summary>
    /// Reads as 0 when the JSON leaves it out, which cannot be told apart from a real index of 0.
    /// </summary>
    public int CookingRankIndex { get; set; }
    public bool CookingAtMaxRank { get; set; }
    public string CookingNextRank { get; set; } = "";
    public int CookingNextCost { get; set; }
}

public partial class ShopLineDto
{
    public string ItemId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Rarity { get; set; } = "";
    public int Price { get; set; }
    public int LevelReq { get; set; }
}

public partial class TrainerSkillDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int LevelReq { get; set; }
    public int Cost { get; set; }
    public bool Known { get; set; }
    public bool CanTrain { get; set; }
}

public partial class QuestOfferDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Rewards { get; set; } = new();
}

/// <summary>Op empty abandons; accept/decline answer a share; share offers it to the party.</summary>
public partial class QuestRequest
{
    public string QuestId { get; set; } = "";
    /// <summary>
    /// Op and Choice travel in one request; a request that leaves Choice out deserializes it as 0,
    /// which selects the first entry of the offer's Rewards list.
    /// </summary>
    public string Op { get; set; } = "";
    /// <summary>Index of the chosen reward.</summary>
    public int Choice { get; set; }
}

public partial class QuestShareDto
{
    public bool Active { get; set; }
    public string FromName { get; set; } = "";
    public string QuestId { get; set; } = "";
    public string QuestName { get; set; } = "";
}

/// <summary>Op: learn, unlearn, learnrank, learnrecipe, craft or window.</summary>
public partial class ProfessionRequest
{
    public string Op { get; set; } = "";
    public string ProfessionId { get; set; } = "";
    public string RecipeId { get; set; } = "";
}

public partial class ProfessionWindowDto
{
    /// <summary>False updates the data without opening the window.</summary>
    public bool Open { get; set; }
    public int MaxProfessions { get; set; }
    public List<ProfessionLineDto> Professions { get; set; } = new();
    public List<RecipeLineDto> Recipes { get; set; } = new();
}

public partial class ProfessionLineDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Skill { get; set; }
    public int Max { get; set; }
    public string Tool { get; set; } = "";
    public string Workstation { get; set; } = "";
}

public partial class RecipeLineDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Profession { get; set; } = "";
    public int SkillReq { get; set; }
    public string Color { get; set; } = "";
    public int Cost { get; set; }
    public bool Learned { get; set; }
    public bool CanLearn { get; set; }
    public bool CanCraft { get; set; }
    public string ResultItemId { get; set; } = "";
    public int ResultCount { get; set; }
    public string Tool { get; set; } = "";
    public string Workstation { get; set; } = "";
    /// <summary>
    /// Each RecipeMaterialDto carries its own Have and Count ints, so one recipe line lists every
    /// material with both numbers, for example Have 3 next to Count 5.
    /// </summary>
    public List<RecipeMaterialDto> Materials { get; set; } = new();
}

public partial class RecipeMaterialDto
{
    public string Name { get; set; } = "";
    public int Have { get; set; }
    public int Count { get; set; }
}

public partial class PetCommandRequest
{
    public string Command { get; set; } = "";
}

/// <summary>Action: summon, unsummon or roster.</summary>
public partial class PetSummonRequest
{
    public string Action { get; set; } = "";
    /// <summary>
    /// The same plain string type as PetRosterEntryDto.TemplateId and PetStateDto.TemplateId.
    /// </summary>
    public string TemplateId { get; set; } = "";
}

public partial class PetRosterDto
{
    public string ActivePetId { get; set; } = "";
    public List<PetRosterEntryDto> Owned { get; set; } = new();
}

public partial class PetRosterEntryDto
{
    public string TemplateId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public int Level { get; set; }
    public int Xp { get; set; }
    public int XpToNext { get; set; }
}

public partial class PetUnlockedDto
{
    public string Name { get; set; } = "";
}
