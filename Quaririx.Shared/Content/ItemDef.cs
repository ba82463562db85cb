using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quaririx.Shared;

/// <summary>An item: gear (Slot set), a bag (BagCapacity), food (FoodType), a potion or a mount.</summary>
public partial class ItemDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>mainhand, offhand, helmet, chest, legs, boots, necklace, ring; empty for goods and bags.</summary>
    public string Slot { get; set; } = "";
    public string Rarity { get; set; } = "common";
    public string Icon { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public float[] Color { get; set; } = Array.Empty<float>();
    /// <summary>Painted design: 3072 0xRRGGBB cells (or a legacy 1024 grid); empty for none.</summary>
    public int[] Paint { get; set; } = Array.Empty<int>();
    public bool HandEdited { get; set; }

    public string ArmorClass { get; set; } = "";
    public string WeaponType { get; set; } = "";
    public List<string> EquipClasses { get; set; } = new();
    public bool TwoHand { get; set; }
    public bool OffhandWeapon { get; set; }
    public int WeaponDamage { get; set; }
    public float WeaponSpeed { get; set; }
    public int Accuracy { get; set; }
    public int Penetration { get; set; }
    public int Armor { get; set; }
    public int MagicArmor { get; set; }
    public int Crit { get; set; }
    public int Haste { get; set; }
    public StatBlock Stats { get; set; } = new();
    public int StrReq { get; set; }
    public int LevelReq { get; set; }
    public int ItemLevel { get; set; } = 1;

    public float Weight { get; set; } = 1f;
    public bool Stackable { get; set; }
    public int MaxStack { get; set; } = 1;
    public int BagCapacity { get; set; }
    public bool QuestItem { get; set; }
    public int Cost { get; set; }
    public int SellValue { get; set; }
    public bool Sellable { get; set; } = true;
    /// <summary>Off: the item drops only where a creature's Drops name it.</summary>
    public bool LootEnabled { get; set; } = true;
    public bool BindOnPickup { get; set; }

    public int Heal { get; set; }
    public int ManaRestore { get; set; }
    public bool CurePoison { get; set; }
    public float SpeedBuff { get; set; }
    public float SpeedBuffDuration { get; set; }
    public float PirateDuration { get; set; }
    public float ArmorMultiplier { get; set; }
    public float ArmorMultiplierDuration { get; set; }
    public float CritMultiplier { get; set; }
    public float DamageTakenMultiplier { get; set; }
    public float GlassCannonDuration { get; set; }
    public float HealthBuffDuration { get; set; }
    public float InvisibilityDuration { get; set; }
    public float ManaCostReduction { get; set; }
    public float ManaCostReductionDuration { get; set; }
    public float XpBonus { get; set; }
    public float XpBonusDuration { get; set; }
    public float HealingReceivedBonus { get; set; }
    public float HealingReceivedDuration { get; set; }
    public float StatBuffDuration { get; set; }
    public float MountSpeed { get; set; }
    public int PetFoodHeal { get; set; }
    public string PetUnlockId { get; set; } = "";

    public string FoodType { get; set; } = "";
    public string FoodCategory { get; set; } = "";
    public int FoodHeal { get; set; }
    public int FoodMana { get; set; }
    public float EatRegenHealth { get; set; }
    public float EatRegenMana { get; set; }
    public int BuffStr { get; set; }
    public int BuffWis { get; set; }
    public int BuffDex { get; set; }
    public int BuffAgi { get; set; }
    public int BuffArmor { get; set; }
    public int BuffCrit { get; set; }
    public int BuffDodge { get; set; }
    public int BuffHeal { get; set; }
    public int BuffMagic { get; set; }
    public int BuffHealth { get; set; }
    public int BuffMana { get; set; }
    public string TransformType { get; set; } = "";
    public float TransformDuration { get; set; }

    [JsonIgnore] public bool IsBag => BagCapacity > 0;
    [JsonIgnore] public bool IsFood => FoodType.Length > 0;
    [JsonIgnore] public bool IsPetFood => PetFoodHeal > 0;
    /// <summary>Unlocks the pet PetUnlockId when used.</summary>
    [JsonIgnore] public bool IsPetWhistle => PetUnlockId.Length > 0;
    [JsonIgnore] public bool IsPotion => Heal > 0 || ManaRestore > 0;
    /// <summary>Used from the bag (drunk, read, ridden or fed), as opposed to eaten or worn.</summary>
    [JsonIgnore] public bool IsUsable => !IsFood && (IsPotion || IsPetFood || CurePoison || MountSpeed > 0f
        || SpeedBuff > 0f || PirateDuration > 0f || ArmorMultiplier > 0f || CritMultiplier > 0f
        || DamageTakenMultiplier > 0f || InvisibilityDuration > 0f || ManaCostReduction > 0f || XpBonus > 0f
        || HealingReceivedBonus > 0f || BuffStr > 0 || BuffWis > 0 || BuffHealth > 0
        || TransformType.Length > 0 || IsPetWhistle);
}
