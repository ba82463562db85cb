using System.Globalization;
using System.Net.Http;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LiteNetLib;
using LiteNetLib.Utils;
using Quaririx.Shared;
using StbImageSharp;
using Vec2 = System.Numerics.Vector2;
using Vec3 = System.Numerics.Vector3;
using Vec4 = System.Numerics.Vector4;

namespace Quaririx.Client;

sealed partial class ClientApp
{
    DropRow DropRowAt(int key) => _mobDropRows.FirstOrDefault(row => row.Key == key);

    // Spawn settings packed as level|count|respawn|radius|xp.
    string SpawnPack() => $"{_spLevel}|{_spCount}|{_spRespawn}|{_spRadius}|{_spXp}";

    void UseSpawnClick(float x, float z)
    {
        // With a map tool armed, the click uses that tool first.
        if (_removeArmed)
        {
            Send(PacketType.GmRequest,
                new GmRequest { Op = "unspawn", X = x, Z = z }, true);
            _selectedSpawn = "";
            return;
        }
        if (_placeArmed && _brush == "spawn")
        {
            Send(PacketType.GmRequest,
                new GmRequest { Op = "place", A = _spTemplate, B = SpawnPack(), X = x, Z = z }, true);
            return;
        }
        SpawnerDto nearest = null;
        // Only spawners closer than 8 world units can be picked; if none is that close, the click
        // does nothing and the fields stay as they were.
        float best = 8f;
        foreach (var spawner in _spawners)
        {
            var dx = spawner.X - x;
            var dz = spawner.Z - z;
            var d = MathF.Sqrt(dx * dx + dz * dz);
            if (d < best) { best = d; nearest = spawner; }
        }
        if (nearest == null) return;
        _selectedSpawn = nearest.Id;
        _spTemplate = nearest.Template;
        _spLevel = nearest.Level.ToString();
        _spCount = nearest.Count.ToString();
        _spRespawn = ((int)nearest.Respawn).ToString();
        _spRadius = nearest.Radius.ToString("0");
        _spXp = nearest.Xp.ToString();
        LoadCreature(nearest.Template);
    }

    // Load a creature's stats into the Enemies fields for editing.
    void LoadCreature(string id)
    {
        var c = _creatures.FirstOrDefault(x =>
            x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (c == null) return;
        // Stats are stored as fractions and edited as whole percents: 1.25 becomes "125" and 0.333
        // becomes "33", so a round trip through the form drops finer precision.
        _mobHp = Math.Round(c.Hp * 100).ToString("0");
        _mobDmg = Math.Round(c.Damage * 100).ToString("0");
        _mobArm = Math.Round(c.Armor * 100).ToString("0");
        _mobGear = Math.Round(c.GearChance * 100).ToString("0");
        _mobGoldMin = c.CopperMin.ToString();
        _mobGoldMax = c.CopperMax.ToString();
        _mobGoldChance = Math.Round(c.CopperChance * 100).ToString("0");
        _mobArchetype = c.Archetype ?? "";
        _mobHeight = c.Height > 0 ? c.Height : 1f;
        // The old rows are cleared before copying, so loading a creature replaces the drop list
        // instead of adding to it.
        _mobDropRows.Clear();
        foreach (var drop in c.Drops)
            _mobDropRows.Add(new DropRow
            {
                Key = _dropSeq++,
                ItemId = drop.ItemId,
                Chance = (drop.Chance * 100f)
                    .ToString("0.##", CultureInfo.InvariantCulture),
            });
        _dropSearch = "";
        _dropPickScroll = 0;
    }

    // Click a model on the Enemies page to select it for editing.
    void SelectEnemy(CreatureDto creature)
    {
        _selectedEnemy = creature.Id;
        LoadEnemy(creature.Id);
    }

    // Load a creature's full look into the Enemies Model fields for editing.
    void LoadEnemy(string id)
    {
        var c = _creatures.FirstOrDefault(x =>
            x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (c == null) return;
        _selectedEnemy = c.Id;
        _enemyName = c.Name;
        _enemyBody = string.IsNullOrWhiteSpace(c.Body) ? "bandit" : c.Body;
        _enemyArch = c.Archetype ?? "";
        _enemyHeight = c.Height > 0 ? c.Height : 1f;
        (_enemyR, _enemyG, _enemyB) = RgbFields(c.Color);
        _enemyModel = CreatureVisualMask.ModelIndex(_enemyBody, _enemyArch);
        _enemyModelPath = c.ModelPath ?? "";
        // A stored "melee" or "ranged" wins; any other value (blank or unknown) is inferred from
        // Shot, so a creature with a projectile set loads as ranged.
        _enemyAttack = c.AttackType is "melee" or "ranged" ? c.AttackType
            : string.IsNullOrWhiteSpace(c.Shot) ? "melee" : "ranged";
        _enemyShot = string.IsNullOrWhiteSpace(c.Shot) ? "arrow" : c.Shot;
        _enemyDebuffOn = c.DebuffEnabled;
        _enemyDebuffType = string.IsNullOrWhiteSpace(c.DebuffType)
            ? "poison" : c.DebuffType;
        _enemyDebuffChance = FormatNumber(c.DebuffChance > 0 ? c.DebuffChance : 25f);
        _enemyDebuffStrength = FormatNumber(c.DebuffStrength > 0 ? c.DebuffStrength : 2f);
        _enemyDebuffDuration = FormatNumber(c.DebuffDuration > 0 ? c.DebuffDuration : 15f);
    }

    // "Make new NPC" starts empty instead of copying the last enemy.
    void ClearEnemyForm()
    {
        _selectedEnemy = "";
        _pendingEnemy = "";
        _enemyName = "";
        _enemyModel = 0;
        _enemyModelPath = "";
        // Runs before the explicit defaults below, so the height and colour it sets are then
        // replaced by 1 and 55/42/30.
        ApplyModel(0);   // build like the first model
        _enemyHeight = 1f;
        _enemyR = "55"; _enemyG = "42"; _enemyB = "30";
        _enemyAttack = "melee";
        _enemyShot = "arrow";
        _enemyDebuffOn = false;
        _enemyDebuffType = "poison";
        _enemyDebuffChance = "25";
        _enemyDebuffStrength = "2";
        _enemyDebuffDuration = "15";
        _enemyFilter = "";
        _enemyListScroll = 0;
    }

    // Shows a number without a trailing ".00" (12.00 -> "12").
    static string FormatNumber(float value) =>
        value == MathF.Round(value)
            ? ((int)MathF.Round(value)).ToString(CultureInfo.InvariantCulture)
            : value.ToString("0.##", CultureInfo.InvariantCulture);

    // Picks a model from the look list and fills build + colour.
    void ApplyModel(int index)
    {
        int count = CreatureVisualMask.ModelTemplates.Length;
        // Double modulo keeps the slot in range for any index, including negatives: with 4
        // templates, index -1 gives ((-1 % 4) + 4) % 4 = 3, and index 9 gives 1. _enemyModel still
        // keeps the raw index.
        var model = CreatureVisualMask.ModelTemplates[((index % count) + count) % count];
        _enemyModel = index;
        _enemyBody = model.Body;
        _enemyArch = model.Archetype;
        _enemyHeight = model.Height;
        (_enemyR, _enemyG, _enemyB) = RgbFields(model.Color);
    }

    // A 3-value colour as integer percent fields.
    static (string, string, string) RgbFields(float[] color)
    {
        // Missing or short colour arrays fall back to a brown default. Each channel is rounded to
        // a whole percent and clamped to 0..100, so 0.354 shows as "35" and 1.2 as "100".
        var c = color is { Length: >= 3 } ? color : new[] { 0.5f, 0.35f, 0.2f };
        return (Math.Clamp((int)MathF.Round(c[0] * 100), 0, 100).ToString(),
            Math.Clamp((int)MathF.Round(c[1] * 100), 0, 100).ToString(),
            Math.Clamp((int)MathF.Round(c[2] * 100), 0, 100).ToString());
    }

    float[] EnemyColor() => new[]
    {
        Math.Clamp(ParsePercent(_enemyR), 0f, 1f),
        Math.Clamp(ParsePercent(_enemyG), 0f, 1f),
        Math.Clamp(ParsePercent(_enemyB), 0f, 1f)
    };

    /// <summary>
    /// Only whole numbers parse: "50" gives 0.5, while "50.5" or blank gives 0, which comes out
    /// black in EnemyColor.
    /// </summary>
    static float ParsePercent(string text) =>
        int.TryParse(text, out var p) ? p / 100f : 0f;

    // Beasts use their body type; others use their archetype.
    string EnemyMesh()
    {
        if (CreatureBodies.IsBeast(_enemyBody))
            return _enemyBody;
        return _enemyArch.Length > 0
            ? _enemyArch
            : CreatureVisualMask.Archetype(EnemyKey(), _enemyBody);
    }

    // Name or body-derived key, so the preview matches the real creature.
    string EnemyKey()
        => _selectedEnemy.Length > 0 ? _selectedEnemy
            : _enemyName.Length > 0 ? _enemyName : _enemyBody;

    // Preview colours: paint layers plus height scaled by the body scale.
    byte[] EnemyPreviewColors()
    {
        var color = EnemyColor();
        bool beast = CreatureVisualMask.IsBeastArchetype(_enemyArch);
        var layers = beast
            ? CreatureVisualMask.BeastPaint(EnemyKey(), color)
            : CreatureVisualMask.Paint(EnemyKey(), color, _enemyArch);
        float scale = beast ? CreatureBodies.Scale(_enemyBody) : 1f;
        // For a beast the height is divided by the body scale so the preview lands at the entered
        // height. With height 1.5 and scale 0.5, SetHeight gets 3. A scale at or below 0.01 counts
        // as 1 to avoid dividing by zero.
        CreatureVisualMask.SetHeight(layers,
            _enemyHeight / (scale <= 0.01f ? 1f : scale));
        return layers;
    }

    // create = a brand-new enemy (Model page "New model"),
    // else it edits the selected one.
    void SendEnemy(bool create)
    {
        // A name that is blank or only spaces stops the send and shows a status message instead.
        if (_enemyName.Trim().Length == 0)
        {
            _gmStatus = "Give the enemy a name first.";
            return;
        }
        var color = EnemyColor();
        if (create)
        {
            // Auto-select the new NPC when the roster refresh shows it.
            _pendingEnemy = _enemyName.Trim();
            _selectedEnemy = "";
        }
        Send(PacketType.GmRequest, new GmRequest
        {
            Op = "mobnew",
            A = create ? "" : _selectedEnemy,
            B = _enemyName.Trim(),
            C = _enemyBody,
            D = _enemyArch,
            E = string.Join(',', color.Select(v =>
                v.ToString("0.###", CultureInfo.InvariantCulture))),
            N = (int)MathF.Round(_enemyHeight * 100f),
            AttackType = _enemyAttack,
            Shot = _enemyAttack == "ranged" ? _enemyShot : "",
            DebuffEnabled = _enemyDebuffOn,
            DebuffType = _enemyDebuffType,
            DebuffChance = ParseCount(_enemyDebuffChance),
            DebuffStrength = ParseCount(_enemyDebuffStrength),
            DebuffDuration = ParseCount(_enemyDebuffDuration),
            ModelPath = _enemyModelPath.Trim()
        }, true);
    }

    // Number from a text box, 0 if blank or not a number.
    static float ParseCount(string text)
        => float.TryParse(text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : 0f;

    // Adds one drop row per item (no duplicates), with a default 25% chance.
    void AddDrop(string itemId)
    {
        if (itemId.Length == 0)
            return;
        // The item match ignores case, so "Sword" and "sword" count as one drop.
        if (_mobDropRows.Any(row => row.ItemId.Equals(
            itemId, StringComparison.OrdinalIgnoreCase)))
            return;
        _mobDropRows.Add(new DropRow
        {
            Key = _dropSeq++,
            ItemId = itemId,
            Chance = "25",
        });
        _dropSearch = "";
        _dropPickScroll = 0;
    }

    // Packs the chosen items for the server as "item:%" pairs, keeping each
    // item's own chance.
    string DropsPack() =>
        string.Join(' ', _mobDropRows
            .Where(row => row.ItemId.Length > 0)
            .Select(row => row.ItemId + ":" +
                (row.Chance.Length == 0 ? "0" : row.Chance)));

    // The visual look a creature has: its saved archetype, else one derived
    // from its body/id.
    string ResolvedArchetype(string id)
    {
        var c = _creatures.FirstOrDefault(x =>
            x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        // A saved archetype is lowercased. Otherwise one is derived from the id, with the body
        // passed along only when it is a beast.
        if (!string.IsNullOrWhiteSpace(c?.Archetype))
            return c.Archetype.ToLowerInvariant();
        var body = c?.Body ?? id;
        return CreatureVisualMask.Archetype(id,
            CreatureBodies.IsBeast(body) ? body : "");
    }

    // Which mesh to draw for an actor. A saved look lives in Transform and
    // wins over the creature's own mesh.
    string VisualMesh(ActorView actor)
    {
        // A non-empty Transform overrides everything, whatever the actor's kind.
        if (actor.Transform.Length > 0)
            return actor.Transform;
        if (actor.Kind != ActorKind.Mob)
            return actor.Template;
        var creature = _creatures.FirstOrDefault(x =>
            x.Id.Equals(actor.Template, StringComparison.OrdinalIgnoreCase));
        var body = creature?.Body ?? actor.Template;
        if (CreatureBodies.IsBeast(body))
            return body;
        var arch = !string.IsNullOrWhiteSpace(creature?.Archetype)
            ? creature.Archetype
            : CreatureVisualMask.Archetype(actor.Template, body);
        // An archetype of "beast" means the body holds the mesh.
        return arch.Equals("beast", StringComparison.OrdinalIgnoreCase) ? body : arch;
    }

    // Optional model file override (Mob/NPC); Transform still wins.
    string VisualModel(ActorView actor)
    {
        // A Transform look also turns off any model file, so it is never drawn with another
        // creature's model.
        if (actor.Transform.Length > 0)
            return "";
        if (actor.Model.Length > 0)
            return actor.Model;
        if (actor.Kind == ActorKind.NpcActor)
            return _npcEdits.FirstOrDefault(n =>
                n.Id.Equals(actor.Template, StringComparison.OrdinalIgnoreCase))
                    ?.ModelPath ?? "";
        if (actor.Kind is ActorKind.Mob or ActorKind.NpcBody)
            return _creatures.FirstOrDefault(c =>
                c.Id.Equals(actor.Template, StringComparison.OrdinalIgnoreCase))
                    ?.ModelPath ?? "";
        return "";
    }

    // Colour by how a mob's level compares to the player's.
    static Vec3 ThreatColor(int playerLevel, int mobLevel)
    {
        var (r, g, b) = Threat.Rgb(Threat.Of(playerLevel, mobLevel));
        return new Vec3(r, g, b);
    }

    // Click/drop on the map with a map tool armed does that tool's job.
    void UseBrush(float x, float z)
    {
        if (_removeArmed)
        {
            // On map tab 1 the remove tool deletes an NPC instead.
            var op = _mapTab == 1 ? "delnpc" : "unspawn";
            Send(PacketType.GmRequest,
                new GmRequest { Op = op, X = x, Z = z }, true);
            if (_mapTab == 0) _selectedSpawn = ""; // the spawn is gone
            return;
        }
        if (_placeArmed)
        {
            // Paint brushes send nothing on a click.
            if (IsPaintBrush())
                return;
            if (_brush == "building" || _brush == "wall"
                || BuildingStyle.TryGet(_brush, out _))
            {
                // The generic "building" brush is sent as type "house"; a wall or a named building
                // style is sent by its own name.
                var type = _brush == "building" ? "house" : _brush;
                // Buildings are sent facing _face plus π, turned half around, while props use
                // _face as it is.
                var f = (_face + MathF.PI).ToString(CultureInfo.InvariantCulture);
                Send(PacketType.GmRequest, new GmRequest
                {
                    Op = "building", A = type, B = f, X = x, Z = z
                }, true);
                return;
            }
            if (_brush == "npc")
            {
                if (_selectedNpc.Length > 0)
                    Send(PacketType.GmRequest, new GmRequest
                    {
                        Op = "movenpc", A = _selectedNpc, X = x, Z = z
                    }, true);
                else
                    SendNpc(x, z, true);
                return;
            }
            if (_brush == "npc-dup")
            {
                if (_selectedNpc.Length > 0)
                    Send(PacketType.GmRequest, new GmRequest
                    {
                        Op = "dupnpc", A = _selectedNpc, X = x, Z = z
                    }, true);
                else
                    _gmStatus = "Select an NPC from the list first.";
                return;
            }
            if (_brush == "spawn")
            {
                Send(PacketType.GmRequest, new GmRequest
                {
                    Op = "place", A = _spTemplate, B = SpawnPack(),
                    X = x, Z = z
                }, true);
                return;
            }
            Send(PacketType.GmRequest, new GmRequest
            {
                Op = "prop", A = _brush,
                B = _face.ToString(CultureInfo.InvariantCulture),
                C = PropScalePack(), X = x, Z = z
            }, true);
            return;
        }
        // No map tool armed: a click selects the nearest spawner, else picks in the world.
        SpawnerDto nearest = null;
        // This search uses a 6-unit radius, tighter than the 8 in UseSpawnClick, and a miss falls
        // through to PickWorld rather than doing nothing.
        float best = 6f;
        foreach (var spawner in _spawners)
        {
            var dx = spawner.X - x;
            var dz = spawner.Z - z;
            var d = MathF.Sqrt(dx * dx + dz * dz);
            if (d < best) { best = d; nearest = spawner; }
        }
        if (nearest == null)
        {
            PickWorld();
            return;
        }
        _selectedSpawn = nearest.Id;
        _spTemplate = nearest.Template;
        _spLevel = nearest.Level.ToString();
        _spCount = nearest.Count.ToString();
        _spRespawn = ((int)nearest.Respawn).ToString();
        _spRadius = nearest.Radius.ToString("0");
        _spXp = nearest.Xp.ToString();
    }

    // Tab completes the best match into the field being typed.
    void ApplySuggest()
    {
        // Focus 96, the drops search, works even with no suggestion, because it uses the first
        // item match.
        if (_focus == 96)
        {
            // Drops page: Tab adds the first item match to the drops list.
            var only = DropItemPicks(_dropSearch)
                .Select(pick => pick.Item1).FirstOrDefault();
            if (only != null)
                AddDrop(only);
            return;
        }
        if (_suggest.Length == 0)
            return;
        switch (_focus)
        {
            // Completing the spawn template also loads that creature's stats into the Enemies
            // fields.
            case 23: _spTemplate = _suggest; LoadCreature(_suggest); break;
            case 65: _shopItem = _suggest; break;
            case 67: _questReq = _suggest; break;
            case 31: _questTarget = _suggest; break;
            case 36: _questGive = _suggest; break;
            case 37: _questTurn = _suggest; break;
            case 38: _questReward = _suggest; break;
        }
    }

    // Map tools: press a palette button to arm, then click or drag the map.
    void ArmPlace(string brush)
    {
        _brush = brush;
        _placeArmed = true;
        _removeArmed = false;
    }

    void ArmRemove()
    {
        _placeArmed = false;
        // Each press toggles remove mode and always disarms place mode, so the two are never both
        // on through these calls.
        _removeArmed = !_removeArmed;
    }

    void Backspace()
    {
        if (_screen == Screen.Login)
        {
            // The `_[..^1]` slice removes the last character; the length checks keep an empty
            // field from throwing.
            if (_focus == 2 && _user.Length > 0) _user = _user[..^1];
            else if (_focus == 3 && _pass.Length > 0) _pass = _pass[..^1];
            else if (_focus == 90 && _email.Length > 0) _email = _email[..^1];
            else if (_focus == 91 && _resetCode.Length > 0) _resetCode = _resetCode[..^1];
        }
        else
        {
            if (_focus == 4 && _charName.Length > 0) _charName = _charName[..^1];
            else if (_focus >= 20) BackspaceGm();
        }
    }
}
