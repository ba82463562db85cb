using System;
using System.Collections.Generic;

namespace Quaririx.Shared;

/// <summary>Item qualities, lowest first, and the colour each paints an item's name.</summary>
public static partial class Rarities
{
    public static readonly string[] Order = { "gray", "common", "uncommon", "rare", "epic", "legendary" };

    private static readonly (float r, float g, float b)[] Colors =
    {
        (0.62f, 0.62f, 0.62f), (0.95f, 0.95f, 0.92f), (0.12f, 1f, 0f),
        (0f, 0.44f, 0.87f), (0.64f, 0.21f, 0.93f), (1f, 0.5f, 0f),
    };

    /// <summary>The quality's colour; an unknown quality is drawn as common.</summary>
    public static (float r, float g, float b) Rgb(string rarity)
    {
        int i = IndexOf(rarity);
        return Colors[i < 0 ? 1 : i];
    }

    /// <summary>Whether a vendor takes the item at all (a copper when it has no sell value): all but legendary.</summary>
    public static bool CanVendor(string rarity)
    {
        int i = IndexOf(rarity);
        return i >= 0 && i < Order.Length - 1;
    }

    private static int IndexOf(string rarity)
    {
        for (int i = 0; i < Order.Length; i++)
            if (string.Equals(Order[i], rarity, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}

/// <summary>Equipment slot names.</summary>
public static partial class Slots
{
    /// <summary>The bag slots, in order; MoveLoc.ContainerIndex of Equipment and BagContent indexes this.</summary>
    public static readonly string[] BagEquip = { "bag1", "bag2", "bag3", "bag4" };
}

/// <summary>MoveLoc.Container values.</summary>
public static partial class ItemContainer
{
    /// <summary>The main bag; SlotIndex is the bag slot.</summary>
    public const int Inventory = 0;
    /// <summary>A worn bag itself; ContainerIndex indexes Slots.BagEquip.</summary>
    public const int Equipment = 1;
    /// <summary>A slot inside a worn bag: ContainerIndex the bag, SlotIndex the slot.</summary>
    public const int BagContent = 2;
    /// <summary>The bank; SlotIndex -1 appends.</summary>
    public const int Bank = 3;
    /// <summary>The open trade's offer.</summary>
    public const int Offer = 4;
}

/// <summary>TradeRequest.Op values.</summary>
public static partial class TradeOps
{
    public const string Offer = "offer";
}

/// <summary>The six base stats.</summary>
[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
public partial class StatBlock
{
    public int Str { get; set; }
    public int Dex { get; set; }
    public int Agi { get; set; }
    public int Vit { get; set; }
    public int Int { get; set; }
    public int Wis { get; set; }
}

/// <summary>Changed item definitions and the ids removed since, as the server sends them.</summary>
public partial class ItemCatalog
{
    public List<ItemDef> Items { get; set; } = new();
    public List<string> Removed { get; set; } = new();
}

/// <summary>Coin: 100 copper make a silver, 100 silver a gold.</summary>
public static partial class Money
{
    public static (int g, int s, int c) Split(int copper) => (copper / 10000, copper / 100 % 100, copper % 100);

    /// <summary>"1g 2s 3c", leaving out zero parts; nothing at all is "0c".</summary>
    public static string Text(int copper)
    {
        long v = Math.Abs((long)copper);
        var parts = new List<string>();
        if (v >= 10000) parts.Add(v / 10000 + "g");
        if (v / 100 % 100 > 0) parts.Add(v / 100 % 100 + "s");
        if (v % 100 > 0 || parts.Count == 0) parts.Add(v % 100 + "c");
        return (copper < 0 ? "-" : "") + string.Join(" ", parts);
    }
}

/// <summary>Auction house rules.</summary>
public static partial class Auction
{
    /// <summary>The listing durations offered, in hours.</summary>
    public static readonly int[] Hours = { 12, 24, 48 };

    /// <summary>
    /// The listing fee taken when an item goes up: 5% of the stack's vendor value per 12 hours
    /// listed (an item with no sell value counts a copper each), never less than 1 copper.
    /// </summary>
    public static int Deposit(ItemDef def, int count, int hours)
    {
        long unit = def == null ? 0 : def.SellValue > 0 ? def.SellValue : 1;
        long fee = unit * Math.Max(1, count) * Math.Max(0, hours) / 240;
        return (int)Math.Min(int.MaxValue, Math.Max(1, fee));
    }

    /// <summary>The least a new bid must add to the current one: 5% of it, at least 1 copper.</summary>
    public static int MinBidIncrement(int bid) => Math.Max(1, bid / 20);
}

/// <summary>The browse categories; "All" shows every listing.</summary>
public static partial class AuctionCategories
{
    public static readonly string[] List = { "All", "Weapons", "Armor", "Consumables", "Materials", "Other" };
}
