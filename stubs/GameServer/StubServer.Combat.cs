// Stand-in for the game server: targets, auto-attack, skills, death and duels. Amounts are the
// weapon's and the skill's own numbers; creatures never strike back.
using Quaririx.Shared;

namespace Quaririx.ServerStub;

internal sealed partial class StubServer
{
    /// <summary>When each character's skill cooldowns end, in run seconds.</summary>
    private readonly Dictionary<int, Dictionary<string, double>> _cooldowns = new();
    /// <summary>Who challenged whom (target id to challenger id) and the duels under way (both ways).</summary>
    private readonly Dictionary<int, int> _duelInvites = new(), _duels = new();
    private readonly Dictionary<int, float> _deadFor = new();

    private double Now => _clock.Elapsed.TotalSeconds;

    private void RegisterCombat()
    {
        On<IdRequest>(PacketType.SelectTarget, (s, r) =>
        {
            if (s.Player == null) return;
            s.Player.TargetId = r.Id;
            s.Player.Attacking = r.Attack && r.Id != 0;
            s.Swing = 0f;
        });
        On<SkillRequest>(PacketType.CastSkill, OnCast);
        On<SkillRequest>(PacketType.SkillRequest, OnTrain);
        On<ActionBarRequest>(PacketType.ActionBar, (s, r) =>
        {
            if (s.Player == null || r.Slot < 0 || r.Slot >= s.Player.ActionBar.Count) return;
            s.Player.ActionBar[r.Slot] = r.SkillId;
        });
        On<ResurrectRequest>(PacketType.ResurrectRequest, (s, _) => { if (s.Player is { Ghost: true, CanResurrect: true }) Revive(s, s.Player.CorpseX, s.Player.CorpseZ); });
        On<ResurrectReply>(PacketType.Resurrect, (s, r) => { if (r.Accept && s.Player is { Hp: <= 0f }) Revive(s, s.Player.Ghost ? s.Player.CorpseX : s.X, s.Player.Ghost ? s.Player.CorpseZ : s.Z); });
        On<DuelRequest>(PacketType.Duel, OnDuel);
        On<UnstuckRequest>(PacketType.Unstuck, (s, _) =>
        {
            if (s.Player == null) return;
            s.Player.Unstuck = true;
            s.Player.UnstuckProgress = 0f;
            SendState(s);
        });
        On<IndexRequest>(PacketType.Dismount, (s, _) =>
        {
            if (s.Player == null) return;
            s.Player.Mounted = s.Player.Mounting = false;
            s.Player.MountItemId = "";
            SendState(s);
        });
    }

    internal Actor ActorAt(Session s, int id) => Actors.TryGetValue(id, out var a) && a.ZoneId == s.Player.ZoneId ? a : null;

    internal Session PlayerAt(Session s, int id) => InZone(s.Player.ZoneId).FirstOrDefault(o => o.Player.EntityId == id);

    private void OnCast(Session s, SkillRequest r)
    {
        var p = s.Player;
        if (p == null || p.Hp <= 0f) return;
        if (!Content.Skills.TryGetValue(r.SkillId, out var skill) || !p.Skills.Contains(skill.Id, StringComparer.OrdinalIgnoreCase))
        {
            Notice(s, "You have not learned that skill.");
            return;
        }
        var cds = Cooldowns(p);
        if (cds.TryGetValue(skill.Id, out var until) && until > Now) { Notice(s, $"{skill.Name} is not ready yet."); return; }
        if (p.Mana < skill.ManaCost) { Notice(s, "Not enough mana."); return; }
        bool friendly = skill.School == "heal" || skill.Target is "friendly" or "self";
        int target = skill.Target == "self" ? p.EntityId : p.TargetId;
        if (friendly)
        {
            var other = target == 0 ? s : PlayerAt(s, target) ?? s;
            if (other.Player.Hp <= 0f)
            {
                Send(other, PacketType.ResurrectInvite, new ResurrectInviteDto { Active = true, FromName = p.Name });
            }
            else
            {
                other.Player.Hp = Math.Min(other.Player.MaxHp, other.Player.Hp + skill.Power);
                var heal = new CombatDto { EntityId = other.Player.EntityId, Kind = (byte)CombatKind.Heal, Amount = skill.Power, Text = $"{skill.Name} heals {other.Player.Name} for {skill.Power}.", ShowInLog = true, X = other.X, Z = other.Z };
                Send(s, PacketType.Combat, heal);
                if (other != s) { Send(other, PacketType.Combat, heal); SendState(other); }
            }
        }
        else if (Hostile(s, target))
        {
            Hit(s, target, skill.Power, skill.Name);
        }
        else
        {
            Notice(s, target == 0 ? "You have no target." : "You cannot attack that.");
            return;
        }
        p.Mana -= skill.ManaCost;
        if (skill.Cooldown > 0f) cds[skill.CooldownGroup.Length > 0 ? skill.CooldownGroup : skill.Id] = Now + skill.Cooldown;
        Send(s, PacketType.CastConfirm, new CastConfirmDto { SkillId = skill.Id });
        SendState(s);
    }

    /// <summary>A stat point spent (SkillId str, dex ...) or a skill trained at a trainer for its cost.</summary>
    private void OnTrain(Session s, SkillRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        string stat = r.SkillId.ToLowerInvariant();
        if (stat is "str" or "dex" or "agi" or "vit" or "int" or "wis")
        {
            if (p.Points <= 0) { Notice(s, "You have no points to spend."); return; }
            p.Points--;
            _ = stat switch { "str" => p.Str++, "dex" => p.Dex++, "agi" => p.Agi++, "vit" => p.Vit++, "int" => p.IntStat++, _ => p.Wis++ };
            SendState(s);
            return;
        }
        if (!Content.Skills.TryGetValue(r.SkillId, out var skill)) { Notice(s, "No such skill."); return; }
        if (p.Skills.Contains(skill.Id, StringComparer.OrdinalIgnoreCase)) { Notice(s, "You already know that."); return; }
        if (p.Copper < skill.Cost) { Notice(s, "You cannot afford that."); return; }
        p.Copper -= skill.Cost;
        p.Skills.Add(skill.Id);
        Tell(s, $"You have learned {skill.Name}.");
        SendState(s);
        RefreshDialog(s);
    }

    private Dictionary<string, double> Cooldowns(PlayerStateDto p)
    {
        if (!_cooldowns.TryGetValue(p.EntityId, out var cds)) _cooldowns[p.EntityId] = cds = new(StringComparer.OrdinalIgnoreCase);
        return cds;
    }

    /// <summary>A banner to one player.</summary>
    internal void Notice(Session s, string text) =>
        Send(s, PacketType.Combat, new CombatDto { Kind = (byte)CombatKind.Notice, Text = text });

    /// <summary>A live creature, the duel partner, or a player when both stand in a PvP area.</summary>
    private bool Hostile(Session s, int id)
    {
        if (ActorAt(s, id) is { } a) return a.Kind == ActorKind.Mob && a.Hp > 0f;
        var o = PlayerAt(s, id);
        if (o == null || o == s || o.Player.Hp <= 0f) return false;
        WorldGen.SetZone(MapOf(s.Player.ZoneId));
        return _duels.TryGetValue(s.Player.EntityId, out var duel) && duel == o.Player.EntityId || WorldGen.PvpAt(s.X, s.Z) && WorldGen.PvpAt(o.X, o.Z);
    }

    /// <summary>amount off a creature or a player, told to the attacker, the one hit and those around.</summary>
    private void Hit(Session s, int targetId, int amount, string what)
    {
        var p = s.Player;
        if (ActorAt(s, targetId) is { } a)
        {
            if (a.Kind != ActorKind.Mob || a.Hp <= 0f) { p.Attacking = false; return; }
            a.Hp = Math.Max(0f, a.Hp - amount);
            bool fatal = a.Hp <= 0f;
            var dto = new CombatDto { EntityId = a.Id, Kind = (byte)(fatal ? CombatKind.Fatal : CombatKind.PlayerDamage), Amount = amount, Text = $"{p.Name}'s {what} hits {a.Name} for {amount}.", ShowInLog = true, X = a.X, Z = a.Z };
            Send(s, PacketType.Combat, dto);
            if (fatal) Kill(s, a);
            return;
        }
        var o = PlayerAt(s, targetId);
        if (!Hostile(s, targetId)) { p.Attacking = false; return; }
        o.Player.Hp = Math.Max(0f, o.Player.Hp - amount);
        bool dead = o.Player.Hp <= 0f;
        var hit = new CombatDto { EntityId = o.Player.EntityId, Kind = (byte)(dead ? CombatKind.Fatal : CombatKind.PlayerDamage), Amount = amount, Text = $"{p.Name}'s {what} hits {o.Player.Name} for {amount}.", ShowInLog = true, X = o.X, Z = o.Z };
        Send(s, PacketType.Combat, hit);
        Send(o, PacketType.Combat, hit);
        if (dead && _duels.TryGetValue(o.Player.EntityId, out var foe) && foe == p.EntityId)
        {
            o.Player.Hp = 1f;
            EndDuel(o, $"{p.Name} has defeated {o.Player.Name} in a duel.");
        }
        else if (dead)
        {
            o.Player.Attacking = false;
            o.Player.CorpseX = o.X;
            o.Player.CorpseZ = o.Z;
            _deadFor[o.Player.EntityId] = 0f;
            p.Attacking = false;
        }
        SendState(o);
    }

    /// <summary>A creature's end: its body stays, lootable with its row's drops; the killer gains its experience and quest credit.</summary>
    private void Kill(Session s, Actor a)
    {
        var p = s.Player;
        p.Attacking = false;
        a.Kind = ActorKind.NpcBody;
        a.Anim = (byte)Anim.Dead;
        a.Mark = 0x20;
        a.Dead = 0f;
        var c = a.Creature;
        a.Loot = new LootDto { CorpseId = a.Id, Copper = (c.CopperMin + c.CopperMax) / 2 };
        foreach (var d in c.Drops.Where(d => Content.Items.ContainsKey(d.ItemId))) a.Loot.Items.Add(new BagSlotDto { Has = true, ItemId = d.ItemId, Count = 1 });
        foreach (var o in InZone(a.ZoneId).ToList()) Send(o, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(a) } });
        int xp = c.Xp > 0 ? c.Xp : 10;
        Send(s, PacketType.Combat, new CombatDto { Kind = (byte)CombatKind.Notice, Text = $"{a.Name} dies. You gain {xp} experience.", ShowInLog = true });
        GainXp(p, xp);
        foreach (var m in PartyOf(s)) Credit(m, "kill", c.Id, 1);
        SendState(s);
    }

    /// <summary>Experience from a row's own number; each full bar is a level and five stat points.</summary>
    internal static void GainXp(PlayerStateDto p, int xp)
    {
        p.Xp += xp;
        while (p.Xp >= p.XpToNext && p.XpToNext > 0)
        {
            p.Xp -= p.XpToNext;
            p.Level++;
            p.Points += 5;
            p.XpToNext = 100 * p.Level;
        }
    }

    /// <summary>One step of progress on every open objective of that type and target.</summary>
    internal void Credit(Session s, string type, string targetId, int count)
    {
        foreach (var q in s.Player.Quests.Where(q => !q.TurnedIn))
        {
            if (!Content.Quests.TryGetValue(q.QuestId, out var def)) continue;
            var goals = def.AllObjectives();
            while (q.Progress.Count < goals.Count) q.Progress.Add(0);
            for (int i = 0; i < goals.Count; i++)
                if (goals[i].Type == type && goals[i].TargetId.Equals(targetId, StringComparison.OrdinalIgnoreCase))
                    q.Progress[i] = Math.Min(goals[i].Count, q.Progress[i] + count);
            q.Ready = goals.Select((g, i) => q.Progress[i] >= g.Count).All(x => x);
        }
        if (s != null) SendState(s);
    }

    private void Revive(Session s, float x, float z)
    {
        var p = s.Player;
        p.Hp = p.MaxHp;
        p.Ghost = p.CanResurrect = false;
        p.CorpseDistance = 0f;
        _deadFor.Remove(p.EntityId);
        Teleport(s, x, z);
        SendState(s);
        Broadcast(s, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(s) } });
    }

    /// <summary>Moves a player within its zone: the client is told to jump there.</summary>
    internal void Teleport(Session s, float x, float z)
    {
        s.X = x; s.Z = z; s.Air = s.AirVel = s.AirTime = s.ApexY = 0f;
        Send(s, PacketType.GmInfo, new GmReply { Ok = true, MoveMe = true, X = x, Z = z });
    }

    private void OnDuel(Session s, DuelRequest r)
    {
        var p = s.Player;
        if (p == null) return;
        switch (r.Op)
        {
            case "invite":
                var o = PlayerAt(s, r.TargetId);
                if (o == null || o == s) { Notice(s, "No one to duel there."); return; }
                _duelInvites[o.Player.EntityId] = p.EntityId;
                Send(o, PacketType.DuelInvite, new DuelInviteDto { Active = true, FromName = p.Name });
                Tell(s, $"You challenged {o.Player.Name} to a duel.");
                break;
            case "accept":
            case "decline":
                if (!_duelInvites.Remove(p.EntityId, out var fromId) || InWorld.FirstOrDefault(x => x.Player.EntityId == fromId) is not { } from) return;
                if (r.Op == "decline") { Tell(from, $"{p.Name} declined your duel."); return; }
                _duels[p.EntityId] = fromId;
                _duels[fromId] = p.EntityId;
                Send(s, PacketType.DuelState, new DuelDto { Active = true, OtherName = from.Player.Name, OtherId = fromId, Phase = "start" });
                Send(from, PacketType.DuelState, new DuelDto { Active = true, OtherName = p.Name, OtherId = p.EntityId, Phase = "start" });
                break;
        }
    }

    private void EndDuel(Session s, string text)
    {
        if (!_duels.Remove(s.Player.EntityId, out var otherId)) return;
        _duels.Remove(otherId);
        var other = InWorld.FirstOrDefault(x => x.Player.EntityId == otherId);
        foreach (var x in new[] { s, other }.Where(x => x != null))
        {
            x.Player.Attacking = false;
            Send(x, PacketType.DuelState, new DuelDto());
            SendState(x);
            if (text.Length > 0) Tell(x, text);
        }
    }

    private void TickCombat(float dt)
    {
        foreach (var s in InWorld.ToList())
        {
            var p = s.Player;
            if (p.Attacking && p.Hp > 0f && (s.Swing -= dt) <= 0f)
            {
                var weapon = Worn(p, "mainhand");
                s.Swing = weapon != null && weapon.WeaponSpeed > 0f ? weapon.WeaponSpeed : 2f;
                Hit(s, p.TargetId, weapon != null && weapon.WeaponDamage > 0 ? weapon.WeaponDamage : 1, "attack");
            }
            if (_deadFor.TryGetValue(p.EntityId, out var dead) && !p.Ghost && (_deadFor[p.EntityId] = dead + dt) >= 3f)
            {
                p.Ghost = true;
                var healer = Actors.Values.FirstOrDefault(a => a.ZoneId == p.ZoneId && a.Npc is { SpiritHealer: true });
                if (healer != null) Teleport(s, healer.X + 2f, healer.Z);
                SendState(s);
                Broadcast(s, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(s) } });
            }
            if (p.Ghost)
            {
                float dx = s.X - p.CorpseX, dz = s.Z - p.CorpseZ, d = MathF.Sqrt(dx * dx + dz * dz);
                bool near = d < 8f;
                if (near != p.CanResurrect || MathF.Abs(d - p.CorpseDistance) > 5f)
                {
                    (p.CanResurrect, p.CorpseDistance) = (near, d);
                    SendState(s);
                }
            }
            if (p.Unstuck && (int)(p.UnstuckProgress * 5f) != (int)((p.UnstuckProgress += dt / 10f) * 5f)) SendState(s);
            if (p.Unstuck && p.UnstuckProgress >= 1f)
            {
                p.Unstuck = false;
                var map = MapOf(p.ZoneId);
                Teleport(s, map.SpawnX, map.SpawnZ);
                SendState(s);
            }
        }
        foreach (var a in Actors.Values.Where(a => a.Kind == ActorKind.NpcBody && a.Creature != null).ToList())
        {
            if ((a.Dead += dt) < a.Respawn) continue;
            a.Kind = ActorKind.Mob;
            a.Hp = a.MaxHp;
            a.Anim = a.Mark = 0;
            a.Loot = null;
            foreach (var o in InZone(a.ZoneId).ToList())
            {
                Send(o, PacketType.Despawn, new DespawnDto { Id = a.Id });
                Send(o, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(a) } });
            }
        }
    }
}
