// Stand-in for the game server: bags, equipment, the bank, shops and loot. Items move as told,
// priced at their rows' Cost and SellValue; no other rules.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    private int _nextRoll = 1;
    /// <summary>Open need/greed rolls: the item, who may vote and the votes so far.</summary>
    private readonly Dictionary<int, (string item, List<int> voters, Dictionary<int, string> votes, double ends)> _rolls = new();
    /// <summary>When each character's timed item effects (buffs) end, in run seconds.</summary>
    private readonly Dictionary<(int, string), double> _buffUntil = new();

    private void RegisterItems()
    {
        On<BuyRequest>(PacketType.BuyRequest, OnBuy);
        On<IndexRequest>(PacketType.Sell, OnSell);
        On<IndexRequest>(PacketType.Equip, OnEquip);
        On<UnequipRequest>(PacketType.Unequip, (s, r) => { if (s.Player != null) Unequip(s, r.Slot); });
        On<IndexRequest>(PacketType.UseItem, (s, r) => OnUse(s, r.Index, r.Loc, false));
        On<EatRequest>(PacketType.Eat, (s, r) => OnUse(s, r.Index, r.Loc, true));
        On<IndexRequest>(PacketType.Trash, (s, r) =>
        {
            if (SlotAt(s.Player, r.Index, r.Loc) is not { Has: true } slot) return;
            Tell(s, $"You destroyed {ItemName(slot.ItemId)}.");
            Clear(slot);
            SendState(s);
        });
        On<MoveItemRequest>(PacketType.MoveItem, (s, r) => Move(s, Inv(r.From), Inv(r.To)));
        On<ItemMoveRequest>(PacketType.MoveItemLoc, (s, r) => Move(s, r.From, r.To));
        On<SplitItemRequest>(PacketType.SplitItem, OnSplit);
        On<BankDepositRequest>(PacketType.BankDeposit, (s, r) => Move(s, Inv(r.BagIndex), new MoveLoc { Container = ItemContainer.Bank, SlotIndex = r.BankIndex }));
        On<BankWithdrawRequest>(PacketType.BankWithdraw, (s, r) => Move(s, new MoveLoc { Container = ItemContainer.Bank, SlotIndex = r.BankIndex }, Inv(r.BagIndex)));
        On<BankMoveRequest>(PacketType.BankMove, (s, r) => Move(s, new MoveLoc { Container = ItemContainer.Bank, SlotIndex = r.FromBankIndex }, new MoveLoc { Container = ItemContainer.Bank, SlotIndex = r.ToBankIndex }));
        On<BankUnlockRequest>(PacketType.BankUnlockRequest, (s, _) =>
        {
            var p = s.Player;
            if (p == null || p.BankBagsUnlocked >= Rules.BankBagCosts.Length) return;
            int cost = Rules.BankBagCosts[p.BankBagsUnlocked];
            if (p.Copper < cost) { Notice(s, "You cannot afford that."); return; }
            p.Copper -= cost;
            p.BankBagsUnlocked++;
            for (int i = 0; i < 10; i++) p.Bank.Add(new BagSlotDto());
            SendState(s);
        });
        On<LootRequest>(PacketType.LootRequest, OnLoot);
        On<LootRollRequest>(PacketType.LootRoll, OnRoll);
        On<MasterLootRequest>(PacketType.MasterLoot, OnMasterLoot);
    }

    private static MoveLoc Inv(int index) => new() { Container = ItemContainer.Inventory, SlotIndex = index };

    /// <summary>The slot a location names (bag, worn bag, inside a worn bag, bank), or null.</summary>
    internal static BagSlotDto At(PlayerStateDto p, MoveLoc loc)
    {
        if (p == null || loc == null) return null;
        static BagSlotDto Of(List<BagSlotDto> list, int i) => i >= 0 && i < list.Count ? list[i] : null;
        string bag = loc.ContainerIndex >= 0 && loc.ContainerIndex < Slots.BagEquip.Length ? Slots.BagEquip[loc.ContainerIndex] : "";
        var worn = p.Equipment.FirstOrDefault(e => e.Slot.Equals(bag, StringComparison.OrdinalIgnoreCase))?.Item;
        return loc.Container switch
        {
            ItemContainer.Inventory => loc.SlotIndex < 0 ? p.Bag.FirstOrDefault(b => !b.Has) : Of(p.Bag, loc.SlotIndex),
            ItemContainer.Equipment => worn,
            ItemContainer.BagContent => worn == null ? null : Of(worn.Contents, loc.SlotIndex),
            ItemContainer.Bank => loc.SlotIndex < 0 ? p.Bank.FirstOrDefault(b => !b.Has) : Of(p.Bank, loc.SlotIndex),
            _ => null,
        };
    }

    /// <summary>A bag index, or with index -1 the location.</summary>
    private static BagSlotDto SlotAt(PlayerStateDto p, int index, MoveLoc loc) => index >= 0 ? At(p, Inv(index)) : At(p, loc);

    private static void Swap(BagSlotDto a, BagSlotDto b)
    {
        (a.Has, b.Has) = (b.Has, a.Has);
        (a.ItemId, b.ItemId) = (b.ItemId, a.ItemId);
        (a.Count, b.Count) = (b.Count, a.Count);
        (a.Bound, b.Bound) = (b.Bound, a.Bound);
        (a.Contents, b.Contents) = (b.Contents, a.Contents);
    }

    private static void Clear(BagSlotDto a)
    {
        a.Has = a.Bound = false;
        a.ItemId = "";
        a.Count = 0;
        a.Contents = new();
    }

    /// <summary>Moves (or swaps) what sits at one location into another; a stack onto the same item merges.</summary>
    private void Move(Session s, MoveLoc from, MoveLoc to)
    {
        var p = s.Player;
        var a = At(p, from);
        var b = At(p, to);
        if (a is not { Has: true } || b == null || a == b) { Notice(s, "You cannot put that there."); return; }
        if (to.Container == ItemContainer.Equipment && !(Content.Items.TryGetValue(a.ItemId, out var bagDef) && bagDef.IsBag))
        {
            Notice(s, "Only a bag goes there.");
            return;
        }
        if (b.Has && b.ItemId == a.ItemId && Content.Items.TryGetValue(a.ItemId, out var def) && def.Stackable)
        {
            b.Count += a.Count;
            Clear(a);
        }
        else
        {
            Swap(a, b);
            if (to.Container == ItemContainer.Equipment) Fit(b);
        }
        SendState(s);
    }

    /// <summary>A bag worn for the first time gets its empty slots.</summary>
    private void Fit(BagSlotDto bag)
    {
        if (!bag.Has || !Content.Items.TryGetValue(bag.ItemId, out var def)) return;
        while (bag.Contents.Count < def.BagCapacity) bag.Contents.Add(new BagSlotDto());
    }

    private void OnSplit(Session s, SplitItemRequest r)
    {
        var p = s.Player;
        var a = At(p, r.From);
        var b = At(p, r.To) ?? FirstFree(p);
        if (a is not { Has: true } || b == null || b.Has || r.Count <= 0 || r.Count >= a.Count) { Notice(s, "You cannot split that."); return; }
        a.Count -= r.Count;
        (b.Has, b.ItemId, b.Count) = (true, a.ItemId, r.Count);
        SendState(s);
    }

    private static BagSlotDto FirstFree(PlayerStateDto p) => p.Bag.FirstOrDefault(b => !b.Has)
        ?? p.Equipment.Where(e => e.Item.Has).SelectMany(e => e.Item.Contents).FirstOrDefault(b => !b.Has);

    /// <summary>Every stack the player carries: the bag and inside worn bags.</summary>
    private static IEnumerable<BagSlotDto> Carried(PlayerStateDto p) =>
        p.Bag.Concat(p.Equipment.Where(e => e.Item.Has).SelectMany(e => e.Item.Contents)).Where(b => b.Has);

    internal static int Count(PlayerStateDto p, string itemId) =>
        Carried(p).Where(b => b.ItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase)).Sum(b => b.Count);

    /// <summary>Takes count of an item from the bags, stack by stack.</summary>
    internal static void Take(PlayerStateDto p, string itemId, int count)
    {
        foreach (var b in Carried(p).Where(b => b.ItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            int n = Math.Min(count, b.Count);
            b.Count -= n;
            count -= n;
            if (b.Count <= 0) Clear(b);
            if (count <= 0) return;
        }
    }

    /// <summary>Puts count of an item into the bags (onto a stack of it first when it stacks); false when there is no room.</summary>
    internal bool Give(PlayerStateDto p, string itemId, int count)
    {
        if (!Content.Items.TryGetValue(itemId, out var def) || count <= 0) return false;
        var slot = def.Stackable ? Carried(p).FirstOrDefault(b => b.ItemId.Equals(def.Id, StringComparison.OrdinalIgnoreCase)) : null;
        slot ??= FirstFree(p);
        if (slot == null) return false;
        slot.Count = slot.Has ? slot.Count + count : count;
        slot.Has = true;
        slot.ItemId = def.Id;
        return true;
    }

    /// <summary>The item worn in an equipment slot, or null.</summary>
    internal ItemDef Worn(PlayerStateDto p, string slot)
    {
        var e = p.Equipment.FirstOrDefault(x => x.Slot.Equals(slot, StringComparison.OrdinalIgnoreCase));
        return e is { Item.Has: true } && Content.Items.TryGetValue(e.Item.ItemId, out var def) ? def : null;
    }

    private void OnBuy(Session s, BuyRequest r)
    {
        var p = s.Player;
        if (p == null || ActorAt(s, r.NpcId) is not { Npc: { } npc }) return;
        var wares = npc.Shop.Where(Content.Items.ContainsKey).ToList();
        if (r.Index < 0 || r.Index >= wares.Count) return;
        var item = Content.Items[wares[r.Index]];
        int price = WarePrice(npc, item);
        if (p.Copper < price) { Notice(s, "You cannot afford that."); return; }
        if (!Give(p, item.Id, 1)) { Notice(s, "Your bags are full."); return; }
        p.Copper -= price;
        Send(s, PacketType.Combat, new CombatDto { Kind = (byte)CombatKind.Loss, Amount = price, Text = $"You bought {item.Name} for {Money.Text(price)}.", ShowInLog = true, X = s.X, Z = s.Z });
        SendState(s);
    }

    private void OnSell(Session s, IndexRequest r)
    {
        var p = s.Player;
        if (SlotAt(p, r.Index, r.Loc) is not { Has: true } slot || !Content.Items.TryGetValue(slot.ItemId, out var item)) return;
        if (!item.Sellable) { Notice(s, $"{item.Name} cannot be sold."); return; }
        int price = item.SellValue * Math.Max(1, slot.Count);
        p.Copper += price;
        Send(s, PacketType.Combat, new CombatDto { Kind = (byte)CombatKind.CoinGain, Amount = price, Text = $"You sold {item.Name} for {Money.Text(price)}.", ShowInLog = true, X = s.X, Z = s.Z });
        Clear(slot);
        SendState(s);
    }

    /// <summary>Wears the item of a bag slot in its slot (or the one named), the worn one going back to the bag.</summary>
    private void OnEquip(Session s, IndexRequest r)
    {
        var p = s.Player;
        if (SlotAt(p, r.Index, r.Loc) is not { Has: true } slot || !Content.Items.TryGetValue(slot.ItemId, out var item)) return;
        string name = item.IsBag ? Slots.BagEquip.FirstOrDefault(b => p.Equipment.Any(e => e.Slot == b && !e.Item.Has)) ?? ""
            : r.Slot.Length > 0 ? r.Slot : item.Slot;
        var worn = p.Equipment.FirstOrDefault(e => e.Slot.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (worn == null || (!item.IsBag && !item.Slot.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            Notice(s, item.IsBag ? "You have no free bag slot." : $"{item.Name} does not go there.");
            return;
        }
        Swap(slot, worn.Item);
        Fit(worn.Item);
        SendState(s);
        Broadcast(s, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(s) } });
    }

    private void Unequip(Session s, string slotName)
    {
        var p = s.Player;
        var worn = p.Equipment.FirstOrDefault(e => e.Slot.Equals(slotName, StringComparison.OrdinalIgnoreCase));
        if (worn is not { Item.Has: true }) return;
        var free = p.Bag.FirstOrDefault(b => !b.Has);
        if (free == null) { Notice(s, "Your bags are full."); return; }
        Swap(worn.Item, free);
        SendState(s);
    }

    /// <summary>Eats, drinks or uses a bag item: its own heal and mana, its pet or mount; one of the stack is spent.</summary>
    private void OnUse(Session s, int index, MoveLoc loc, bool eat)
    {
        var p = s.Player;
        if (SlotAt(p, index, loc) is not { Has: true } slot || !Content.Items.TryGetValue(slot.ItemId, out var item)) return;
        if (eat != item.IsFood || (!eat && !item.IsUsable)) { Notice(s, $"You cannot {(eat ? "eat" : "use")} {item.Name}."); return; }
        var cds = Cooldowns(p);
        string group = item.IsPotion ? "potion" : item.IsFood ? "food" : item.IsPetFood ? "pet_food" : "";
        if (group.Length > 0 && cds.TryGetValue(group, out var until) && until > Now) { Notice(s, $"{item.Name} is not ready yet."); return; }
        if (group.Length > 0) cds[group] = Now + (group == "pet_food" ? 60 : 30);
        int heal = eat ? item.FoodHeal : item.Heal, mana = eat ? item.FoodMana : item.ManaRestore;
        p.Hp = Math.Min(p.MaxHp, p.Hp + heal);
        p.Mana = Math.Min(p.MaxMana, p.Mana + mana);
        if (heal > 0) Send(s, PacketType.Combat, new CombatDto { EntityId = p.EntityId, Kind = (byte)CombatKind.Heal, Amount = heal, Text = $"{item.Name} restores {heal} health.", ShowInLog = true, X = s.X, Z = s.Z });
        float lasts = new[] { item.StatBuffDuration, item.SpeedBuffDuration, item.HealthBuffDuration, item.ArmorMultiplierDuration, item.GlassCannonDuration, item.InvisibilityDuration,
            item.ManaCostReductionDuration, item.XpBonusDuration, item.HealingReceivedDuration, item.PirateDuration, item.TransformDuration }.Max();
        if (lasts > 0f)
        {
            _buffUntil[(p.EntityId, item.Id)] = Now + lasts;
            p.Buffs.RemoveAll(b => b.Id == item.Id);
            p.Buffs.Add(new BuffDto { Id = item.Id, Name = item.Name, Icon = item.Icon, Duration = lasts, Left = lasts });
        }
        if (item.IsPetWhistle && Content.Pets.TryGetValue(item.PetUnlockId, out var pet))
        {
            Pets(p).Add(pet.Id);
            Send(s, PacketType.PetUnlocked, new PetUnlockedDto { Name = pet.Name });
            SendRoster(s);
        }
        if (item.MountSpeed > 0f) (p.Mounted, p.MountItemId) = (true, item.Id);
        if (item.IsPetWhistle || item.Stackable || item.IsFood || item.IsPotion)
        {
            slot.Count--;
            if (slot.Count <= 0) Clear(slot);
        }
        SendState(s);
    }

    private void OpenLoot(Session s, Actor a)
    {
        if (a.Loot == null) return;
        var party = PartyOf(s).ToList();
        var group = _parties.TryGetValue(s.Player.EntityId, out var pt) ? pt : null;
        if (group != null && group.LootMode == "group" && a.Loot.Items.Count > 0)
        {
            foreach (var item in a.Loot.Items)
                _rolls[_nextRoll++] = (item.ItemId, party.Select(o => o.Player.EntityId).ToList(), new Dictionary<int, string>(), Now + LootRules.Active.RollSeconds);
            a.Loot.Items.Clear();
            SendRolls();
        }
        else if (group != null && group.LootMode == "master" && a.Loot.Items.Count > 0 && Leader(group) is { } leader)
        {
            Send(leader, PacketType.MasterLootList, MasterList(leader, a));
        }
        Send(s, PacketType.Loot, a.Loot);
    }

    /// <summary>Index: an item, -1 the coin, -2 everything.</summary>
    private void OnLoot(Session s, LootRequest r)
    {
        var p = s.Player;
        if (p == null || ActorAt(s, r.CorpseId) is not { Loot: { } loot } a) return;
        if (r.Index is -1 or -2 && loot.Copper > 0)
        {
            p.Copper += loot.Copper;
            Send(s, PacketType.Combat, new CombatDto { Kind = (byte)CombatKind.CoinGain, Amount = loot.Copper, Text = $"You loot {Money.Text(loot.Copper)}.", ShowInLog = true, X = s.X, Z = s.Z });
            loot.Copper = 0;
        }
        var take = r.Index == -2 ? loot.Items.ToList() : r.Index >= 0 && r.Index < loot.Items.Count ? new List<BagSlotDto> { loot.Items[r.Index] } : new();
        foreach (var item in take)
        {
            if (!Give(p, item.ItemId, item.Count)) { Notice(s, "Your bags are full."); break; }
            loot.Items.Remove(item);
            Gained(s, item.ItemId, item.Count);
        }
        if (loot.Copper == 0 && loot.Items.Count == 0)
        {
            a.Loot = null;
            a.Mark = 0;
            Send(s, PacketType.Close, new CloseDto { Window = 2 });
            foreach (var o in InZone(a.ZoneId).ToList()) Send(o, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(a) } });
        }
        else Send(s, PacketType.Loot, loot);
        SendState(s);
    }

    private readonly HashSet<int> _rollViewers = new();

    /// <summary>Each voter's open rolls; someone whose last roll closed gets the empty list.</summary>
    private void SendRolls()
    {
        foreach (var s in InWorld.ToList())
        {
            int me = s.Player.EntityId;
            var mine = _rolls.Where(r => r.Value.voters.Contains(me)).Select(r => new LootRollDto
            {
                RollId = r.Key, ItemId = r.Value.item, ItemName = ItemName(r.Value.item), Rarity = Content.Items[r.Value.item].Rarity, CanNeed = true,
                MyVote = r.Value.votes.TryGetValue(me, out var v) ? v : "", SecondsLeft = (float)Math.Max(0, r.Value.ends - Now),
                VotedCount = r.Value.votes.Count, EligibleCount = r.Value.voters.Count,
            }).ToList();
            bool had = _rollViewers.Remove(me);
            if (mine.Count > 0) _rollViewers.Add(me);
            if (mine.Count > 0 || had) Send(s, PacketType.LootRolls, new LootRollsDto { Rolls = mine });
        }
    }

    private void TickItems()
    {
        var ended = _rolls.Where(r => r.Value.ends <= Now).Select(r => r.Key).ToList();
        foreach (var id in ended) AwardRoll(id);
        if (ended.Count > 0) SendRolls();
    }

    /// <summary>A vote; once all have voted the item goes to the first who chose need, else the first who chose greed.</summary>
    private void OnRoll(Session s, LootRollRequest r)
    {
        if (s.Player == null || !_rolls.TryGetValue(r.RollId, out var roll) || !roll.voters.Contains(s.Player.EntityId)) return;
        roll.votes[s.Player.EntityId] = r.Choice;
        if (roll.votes.Count >= roll.voters.Count) AwardRoll(r.RollId);
        SendRolls();
    }

    private void AwardRoll(int id)
    {
        var roll = _rolls[id];
        _rolls.Remove(id);
        int winner = roll.votes.FirstOrDefault(v => v.Value == "need").Key;
        if (winner == 0) winner = roll.votes.FirstOrDefault(v => v.Value == "greed").Key;
        var to = InWorld.FirstOrDefault(o => o.Player.EntityId == winner);
        var all = InWorld.Where(o => roll.voters.Contains(o.Player.EntityId)).ToList();
        if (to == null || !Give(to.Player, roll.item, 1)) { foreach (var o in all) Tell(o, $"Everyone passed on {ItemName(roll.item)}."); return; }
        foreach (var o in all) Tell(o, $"{to.Player.Name} wins {ItemName(roll.item)} ({roll.votes[winner]}).");
        Gained(to, roll.item, 1);
    }

    private MasterLootDto MasterList(Session s, Actor a) => new()
    {
        Items = a.Loot?.Items.Select(it => new MasterLootItemDto { ItemRef = $"{a.Id}:{it.ItemId}", ItemId = it.ItemId, ItemName = ItemName(it.ItemId), Rarity = Content.Items[it.ItemId].Rarity, Count = it.Count }).ToList() ?? new(),
        Targets = PartyOf(s).Select(o => new MasterLootTargetDto { Name = o.Player.Name, CanUse = true }).ToList(),
    };

    /// <summary>The leader hands one item of a body to a member.</summary>
    private void OnMasterLoot(Session s, MasterLootRequest r)
    {
        int cut = r.ItemRef.IndexOf(':');
        if (s.Player == null || cut <= 0 || !int.TryParse(r.ItemRef.Substring(0, cut), out var corpse) || ActorAt(s, corpse) is not { Loot: { } loot } a) return;
        var item = loot.Items.FirstOrDefault(it => it.ItemId == r.ItemRef.Substring(cut + 1));
        var to = PartyOf(s).FirstOrDefault(o => o.Player.Name.Equals(r.TargetName, StringComparison.OrdinalIgnoreCase));
        if (item == null || to == null || !Give(to.Player, item.ItemId, item.Count)) { Notice(s, "They cannot take that."); return; }
        loot.Items.Remove(item);
        foreach (var o in PartyOf(s)) Tell(o, $"{s.Player.Name} gives {ItemName(item.ItemId)} to {to.Player.Name}.");
        Gained(to, item.ItemId, item.Count);
        SendState(to);
        Send(s, PacketType.MasterLootList, MasterList(s, a));
        Send(s, PacketType.Loot, loot);
    }
}
