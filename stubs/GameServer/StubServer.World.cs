// Stand-in for the game server: the actors of each zone, entering the world, movement, snapshots and the day.
using System.Diagnostics;
using Quaririx.Shared;

namespace Quaririx.ServerStub;

/// <summary>An NPC, a creature (or its body) or a pet: where it stands and what it is.</summary>
internal sealed class Actor
{
    public int Id;
    public byte Kind;
    public string Name = "", Template = "", ZoneId = "";
    public int Level = 1;
    public float Hp, MaxHp, X, Z, Yaw;
    public byte Anim, Mark;
    public byte[] Colors = Array.Empty<byte>();
    public NpcDef Npc;
    public CreatureDef Creature;
    public LootDto Loot;
    public int Owner;
    /// <summary>Seconds a body has lain, and how long until its creature returns.</summary>
    public float Dead, Respawn = 30f;
}

internal sealed partial class StubServer
{
    internal const string TestRealmId = ContentDb.TestRealmId;
    private const float SprintFactor = 1.1f, SnapEvery = 0.1f;

    internal readonly Dictionary<int, Actor> Actors = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastTick, _lastSnap;
    /// <summary>The day cycle, in minutes, and where the clock stood (seconds) when the run began.</summary>
    internal float DayMinutes = 20, NightMinutes = 12, FadeMinutes = 3, ClockOffset = 180;

    private void RegisterWorld()
    {
        SpawnActors();
        On<MoveRequest>(PacketType.Move, OnMove);
        RegisterCombat();
        RegisterNpc();
        RegisterItems();
        RegisterSocial();
    }

    /// <summary>(Re)places every NPC at its row and every spawner's creatures around its spot.</summary>
    internal void SpawnActors()
    {
        Actors.Clear();
        int id = 10001;
        foreach (var n in Content.Npcs.Values)
        {
            var parts = NpcLooks.FromPreset(n.Look, n.Look == "custom" ? n.Skin : -1, n.Look == "custom" ? n.Cloth : -1);
            Actors[id] = new Actor
            {
                Id = id, Kind = ActorKind.Npc, Name = n.Name, Template = n.Id, ZoneId = n.ZoneId.Length > 0 ? n.ZoneId : Content.Zone.Id,
                X = n.X, Z = n.Z, Yaw = n.Yaw, Hp = 100, MaxHp = 100, Npc = n, Colors = NpcLooks.Paint(parts),
            };
            id++;
        }
        id = 20001;
        var maps = new List<(string zone, ZoneDef map)> { (Content.Zone.Id, Content.Zone) };
        maps.AddRange(Content.Dungeons.Values.Select(d => (d.Id, d.Map)));
        foreach (var (zone, map) in maps)
            foreach (var sp in map.Spawners.Where(sp => sp.Enabled))
            {
                if (!Content.Creatures.TryGetValue(sp.Template, out var c)) continue;
                for (int i = 0; i < sp.Count; i++, id++)
                {
                    float angle = i * 6.2832f / Math.Max(1, sp.Count);
                    var a = new Actor
                    {
                        Id = id, Kind = ActorKind.Mob, Name = c.Name, Template = c.Id, ZoneId = zone, Creature = c,
                        Level = Math.Max(1, sp.Level), X = sp.X + MathF.Sin(angle) * sp.Radius * 0.5f,
                        Z = sp.Z + MathF.Cos(angle) * sp.Radius * 0.5f, Yaw = angle, Respawn = sp.Respawn,
                    };
                    a.Hp = a.MaxHp = 20f * a.Level * c.Hp;
                    a.Colors = CreatureBodies.IsBeast(c.Body) ? CreatureVisualMask.BeastPaint(c.Id, null)
                        : CreatureVisualMask.Paint(c.Id, null, c.Archetype.Length > 0 ? c.Archetype : CreatureVisualMask.Archetype(c.Id, c.Body));
                    CreatureVisualMask.SetHeight(a.Colors, c.Height);
                    Actors[id] = a;
                }
            }
    }

    /// <summary>The map a zone id walks on: the test realm, a dungeon's map or the overworld.</summary>
    internal ZoneDef MapOf(string zoneId) => Content.ZoneMap(zoneId) ?? Content.Zone;

    /// <summary>
    /// Puts a character into a zone at x, z: its state first, then the actors there, the layout, the
    /// day and the item catalog; the others in the zone see it appear.
    /// </summary>
    internal void EnterWorld(Session s, PlayerStateDto p, string zoneId, float x, float z)
    {
        if (s.Player != null && s.Player != p) Leave(s);
        if (s.Player != null) Broadcast(s, PacketType.Despawn, new DespawnDto { Id = p.EntityId });
        var map = MapOf(zoneId);
        s.Player = p;
        p.ZoneId = zoneId;
        p.ZoneName = map.Name;
        s.X = x; s.Z = z; s.Air = s.AirVel = s.AirTime = s.ApexY = 0f;
        if (p.Pet != null && Actors.TryGetValue(PetId(p), out var pet)) (pet.ZoneId, pet.X, pet.Z) = (zoneId, x + 1.5f, z);
        SendState(s);
        var batch = new SpawnBatch();
        batch.Entities.Add(SpawnOf(s));
        foreach (var other in InZone(zoneId).Where(o => o != s)) batch.Entities.Add(SpawnOf(other));
        foreach (var a in Actors.Values.Where(a => a.ZoneId == zoneId)) batch.Entities.Add(SpawnOf(a));
        Send(s, PacketType.SpawnBatch, batch);
        Broadcast(s, PacketType.SpawnBatch, new SpawnBatch { Entities = { SpawnOf(s) } });
        Send(s, PacketType.WorldLayout, Layout(zoneId));
        Send(s, PacketType.Day, Day(zoneId));
        Send(s, PacketType.ItemCatalog, new ItemCatalog { Items = Content.Items.Values.ToList() });
        if (_socketSets.Count > 0) Send(s, PacketType.SocketCatalog, new SocketCatalog { Sets = _socketSets.Values.ToList() });
        Send(s, PacketType.Guild, GuildOfPlayer(s) is { } guild ? GuildView(guild, p.EntityId) : new GuildDto());
        if (_tickets.Any(t => t.Owner == p.EntityId)) Send(s, PacketType.TicketBoard, OwnBoard(p));
        if (AccountRanks.Tickets(p.Role) && _tickets.Count > 0) Send(s, PacketType.TicketBoard, Inbox(0));
        if (_mail.Any(m => m.To == p.Name && !m.Read && !m.GoneTo)) Send(s, PacketType.MailBox, MailBox(p));
    }

    /// <summary>The character leaves the world: the others see it go and what it had open with them ends.</summary>
    private void Leave(Session s)
    {
        if (s.Player == null) return;
        LeaveSocial(s);
        Broadcast(s, PacketType.Despawn, new DespawnDto { Id = s.Player.EntityId });
        s.Player = null;
    }

    internal IEnumerable<Session> InZone(string zoneId) => InWorld.Where(o => o.Player.ZoneId == zoneId);

    /// <summary>Sends to everyone else in the same zone.</summary>
    internal void Broadcast<T>(Session from, PacketType type, T value)
    {
        foreach (var other in InZone(from.Player.ZoneId).Where(o => o != from).ToList()) Send(other, type, value);
    }

    /// <summary>Sends the player's state, its cooldowns and taken nodes brought up to the moment.</summary>
    internal void SendState(Session s)
    {
        var p = s.Player;
        if (p == null) return;
        p.Cooldowns = _cooldowns.TryGetValue(p.EntityId, out var cds)
            ? cds.Where(c => c.Value > Now).Select(c => new CooldownDto { Id = c.Key, Left = (float)(c.Value - Now) }).ToList() : new();
        var taken = _taken.TryGetValue(p.EntityId, out var t) ? t.Where(x => x.Value > Now).Select(x => x.Key).ToList() : new();
        p.GatherHidden = taken.Where(k => k.StartsWith("gather:")).Select(k => k.Substring(7)).ToList();
        p.ProfessionHidden = taken.Where(k => k.StartsWith("prof:")).Select(k => k.Substring(5)).ToList();
        p.Buffs.RemoveAll(b => !_buffUntil.TryGetValue((p.EntityId, b.Id), out var end) || (b.Left = (float)(end - Now)) <= 0f);
        Send(s, PacketType.PlayerState, p);
        if (_parties.TryGetValue(p.EntityId, out var party)) SendParty(party);
    }

    internal SpawnDto SpawnOf(Session s)
    {
        var p = s.Player;
        var parts = NpcLooks.Unpack(s.Account != null && s.Account.Looks.TryGetValue(p.EntityId, out var look) ? look : "");
        var color = Content.Classes.TryGetValue(p.ClassId, out var cls) && cls.Color.Length >= 3 ? cls.Color : new[] { 0.7f, 0.7f, 0.7f };
        return new SpawnDto
        {
            Id = p.EntityId, Kind = ActorKind.Player, Name = p.Name, Template = p.ClassId, Guild = p.GuildName, Level = p.Level,
            Hp = p.Hp, MaxHp = p.MaxHp, X = s.X, Z = s.Z, Yaw = s.Yaw, Mark = (byte)(p.Ghost ? 0x04 : 0),
            Anim = (byte)(p.Hp <= 0f && !p.Ghost ? Anim.Dead : Anim.Idle), MountItemId = p.MountItemId, Transform = p.Transform,
            Colors = NpcLooks.PaintLook(parts, color[0], color[1], color[2]),
        };
    }

    internal static SpawnDto SpawnOf(Actor a) => new()
    {
        Id = a.Id, Kind = a.Kind, Name = a.Name, Template = a.Template, Level = a.Level, Hp = a.Hp, MaxHp = a.MaxHp,
        X = a.X, Z = a.Z, Yaw = a.Yaw, Anim = a.Anim, Mark = a.Mark, OwnerEntityId = a.Owner, Colors = a.Colors,
    };

    /// <summary>The clock where the run stands, and the zone's light.</summary>
    internal DayDto Day(string zoneId)
    {
        float cycle = (DayMinutes + NightMinutes) * 60f;
        var dungeon = Content.Dungeons.TryGetValue(zoneId ?? "", out var d) ? d : null;
        return new DayDto
        {
            Clock = (float)((ClockOffset + _clock.Elapsed.TotalSeconds) % cycle), DayMinutes = DayMinutes, NightMinutes = NightMinutes,
            FadeMinutes = FadeMinutes, IsDungeon = dungeon != null, LightLevel = dungeon?.LightLevel ?? 1f,
            LightColor = dungeon?.LightColor ?? "", Fog = dungeon?.Fog ?? 0f,
        };
    }

    /// <summary>One 0.05 s step of the shared motor per input, acknowledged with where it ended.</summary>
    private void OnMove(Session s, MoveRequest m)
    {
        var p = s.Player;
        if (p == null) return;
        WorldGen.SetZone(MapOf(p.ZoneId));
        var st = new MoveState { X = s.X, Z = s.Z, Yaw = s.Yaw, Air = s.Air, AirVel = s.AirVel, AirTime = s.AirTime, ApexY = s.ApexY };
        var input = new MoveInput { Forward = m.Forward, Strafe = m.Strafe, Yaw = m.Yaw, Jump = m.Jump, Fly = m.Fly, Dive = m.Dive, Sprint = m.Sprint };
        float speed = m.Fly ? 14f : p.MoveSpeed * (m.Sprint ? SprintFactor : 1f);
        MovementMotor.Step(ref st, ref input, 0.05f, speed, p.Mounted);
        s.Moved |= st.X != s.X || st.Z != s.Z || st.Air != s.Air;
        (s.X, s.Z, s.Yaw, s.Air, s.AirVel, s.AirTime, s.ApexY) = (st.X, st.Z, st.Yaw, st.Air, st.AirVel, st.AirTime, st.ApexY);
        // Walking away from the NPC last talked to closes its dialog.
        if (_lastDialog.TryGetValue(p.EntityId, out var npc) && Actors.TryGetValue(npc, out var a) && !Near(s, a.X, a.Z, 6f))
        {
            _lastDialog.Remove(p.EntityId);
            Send(s, PacketType.Close, new CloseDto { Window = 1 });
        }
        if (m.Seq != 0)
            Send(s, PacketType.MoveAck, new MoveAckDto { Seq = m.Seq, X = st.X, Z = st.Z, Air = st.Air, AirVel = st.AirVel, Speed = speed }, false);
    }

    private void Tick()
    {
        double now = _clock.Elapsed.TotalSeconds;
        float dt = (float)(now - _lastTick);
        _lastTick = now;
        TickCombat(dt);
        TickItems();
        if (now - _lastSnap < SnapEvery) return;
        _lastSnap = now;
        foreach (var s in InWorld.Where(s => s.Player.Pet != null).ToList())
            if (Actors.TryGetValue(PetId(s.Player), out var pet) && !(_petHold.TryGetValue(pet.Id, out var hold) && hold > Now) && (MathF.Abs(pet.X - s.X) > 4f || MathF.Abs(pet.Z - s.Z) > 4f))
                (pet.X, pet.Z, pet.Yaw) = (s.X - MathF.Sin(s.Yaw) * 1.5f, s.Z - MathF.Cos(s.Yaw) * 1.5f, s.Yaw);
        foreach (var zone in InWorld.GroupBy(s => s.Player.ZoneId).ToList())
        {
            var entries = zone.Select(o => new SnapPack.Entry
            {
                Id = o.Player.EntityId, X = o.X, Z = o.Z, Yaw = o.Yaw, Air = o.Air, Level = o.Player.Level,
                HpPct = o.Player.MaxHp > 0 ? o.Player.Hp / o.Player.MaxHp : 1f, Mark = (byte)(o.Player.Ghost ? 0x04 : 0),
                Anim = (byte)(o.Player.Hp <= 0f && !o.Player.Ghost ? Anim.Dead : o.Air > 0.05f ? Anim.Air : o.Moved ? Anim.Walk : o.Player.Attacking ? Anim.Attack : Anim.Idle),
            }).Concat(Actors.Values.Where(a => a.ZoneId == zone.Key && a.Kind != ActorKind.Npc).Select(a => new SnapPack.Entry
            {
                Id = a.Id, X = a.X, Z = a.Z, Yaw = a.Yaw, HpPct = a.MaxHp > 0 ? a.Hp / a.MaxHp : 1f, Anim = a.Anim, Mark = a.Mark, Level = a.Level,
            })).ToList();
            float size = MapOf(zone.Key).Size;
            for (int at = 0; at < entries.Count; at += 60)
            {
                var data = SnapPack.Write(entries.GetRange(at, Math.Min(60, entries.Count - at)), size);
                foreach (var s in zone) SendRaw(s, data);
            }
            foreach (var s in zone) s.Moved = false;
        }
    }
}
