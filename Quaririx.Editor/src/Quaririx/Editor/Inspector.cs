/*
 * Changes how the PropertyGrid shows rows by hooking into TypeDescriptor. Install registers a
 * provider once per type. The provider wraps the descriptor only for real instances, and that
 * descriptor wraps each property. Each wrapper takes its label and hint from fixed tables keyed by
 * property name. It picks a checklist for string lists and arrays, and a dropdown for strings that
 * ReferenceCatalog has ids for. Reads and writes pass through to the original descriptor, so
 * values still land on the row object.
 */
using System.ComponentModel;
using System.Drawing.Design;
using Quaririx.Shared;

namespace Quaririx.Editor;

/// <summary>
/// Tells the <see cref="PropertyGrid"/> what kind of control to draw for a
/// row's properties.
///
/// Properties, not fields: a field annotation is invisible to the grid. A
/// string that names another row becomes a dropdown of the known ids. A list
/// of strings becomes a checklist. Everything else stays free text, because
/// forcing an enum there would throw away the mod-first rule that an unknown
/// id must still load and say what it is.
/// </summary>
internal static class Inspector
{
    /// <summary>
    /// Static and never cleared, so each type gets at most one provider for the life of the
    /// process.
    /// </summary>
    private static readonly HashSet<Type> Installed = new();

    /// <summary>Add the grid look to a row type exactly once.</summary>
    #nullable disable
#pragma warning disable CA1416
    public static void Install(Type type)
    {
        // Add returns false for a type already seen; a second provider would wrap the
        // already-wrapped descriptor again.
        if (!Installed.Add(type)) return;
        // The current provider becomes the parent, so default type description stays underneath
        // the wrapper.
        TypeDescriptor.AddProvider(new InspectorProvider(TypeDescriptor.GetProvider(type)), type);
    }

    private sealed class InspectorProvider : TypeDescriptionProvider
    {
        public InspectorProvider(TypeDescriptionProvider parent) : base(parent) { }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            var baseDescriptor = base.GetTypeDescriptor(objectType, instance);
            // Type-only queries with no instance get the plain descriptor; only bound row objects
            // get the relabelled properties.
            if (instance == null || baseDescriptor == null) return baseDescriptor;
            return new InspectorDescriptor(baseDescriptor);
        }
    }

    private sealed class InspectorDescriptor : CustomTypeDescriptor
    {
        public InspectorDescriptor(ICustomTypeDescriptor parent) : base(parent) { }

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            var inner = base.GetProperties(attributes);
            var wrapped = new List<PropertyDescriptor>(inner.Count);
            foreach (PropertyDescriptor pd in inner)
                wrapped.Add(new InspectorProperty(pd));
            // Read-only collection: the grid cannot add or remove wrapped properties.
            return new PropertyDescriptorCollection(wrapped.ToArray(), readOnly: true);
        }

        public override PropertyDescriptorCollection GetProperties() => GetProperties(null);
    }

    private sealed class InspectorProperty : PropertyDescriptor
    {
        private readonly PropertyDescriptor _inner;

        /// <summary>
        /// One editor of each kind, shared by every wrapped property.
        /// </summary>
        private static readonly RefDropdownEditor Dropdown = new();
        private static readonly ChecklistEditor Checklist = new();

        /// <summary>
        /// Keyed by property name alone, so a name such as ItemId gets the same label in every row
        /// type; unlisted names keep their default display name.
        /// </summary>
        private static readonly Dictionary<string, string> Labels = new()
        {
            ["Id"] = "Id",
            ["ClassId"] = "Class", ["TargetId"] = "Target", ["Requires"] = "Requires quest",
            ["RewardItem"] = "Reward item", ["QuestsGive"] = "Quests given",
            ["QuestsTurnIn"] = "Quests turned in", ["ZoneId"] = "Zone / dungeon",
            ["ItemId"] = "Item", ["Profession"] = "Profession", ["ProfessionTrainer"] = "Profession trainer",
            ["AutoSchool"] = "Auto-attack school", ["StarterSkill"] = "Starter skill",
            ["StarterItems"] = "Starter items", ["PetUnlockId"] = "Pet unlocked",
            ["ArmorProficiency"] = "Armor proficiency", ["WeaponProficiency"] = "Weapon proficiency",
            ["EquipClasses"] = "Equip classes", ["ArmorClass"] = "Armor class",
            ["WeaponType"] = "Weapon type", ["PantsStyle"] = "Pants style", ["ModelPath"] = "Model file",
            ["CooldownGroup"] = "Cooldown group", ["LevelReq"] = "Level required",
            ["ItemLevel"] = "Item level", ["TwoHand"] = "Two-handed",
            ["SpiritHealer"] = "Spirit healer", ["GuildRegistrar"] = "Guild registrar",
            ["GuildBanker"] = "Guild banker", ["PetMaster"] = "Pet master",
        };

        /// <summary>
        /// Also keyed by bare name; a property without an entry falls back to the inner
        /// descriptor's description.
        /// </summary>
        private static readonly Dictionary<string, string> Hints = new()
        {
            ["TargetId"] = "The id this quest tracks: a creature (kill), item (collect/loot), or NPC (talk).",
            ["Type"] = "Objective type: kill, collect, loot, or talk.",
            ["Count"] = "How many are required.",
            ["Requires"] = "Another quest that must be finished before this one is offered. Empty for none.",
            ["QuestsGive"] = "Quests this NPC offers. Pick from the quests in this world.",
            ["QuestsTurnIn"] = "Quests this NPC accepts a turn-in for.",
            ["Rewards"] = "Choice of reward items. The player picks one.",
            ["RewardItem"] = "A single reward item, used when Rewards is empty.",
            ["ZoneId"] = "Leave empty for the overworld. Otherwise a dungeon id.",
            ["ItemId"] = "An item id from this world.",
            ["ClassId"] = "The class that learns this skill.",
            ["School"] = "physical, magical, or heal.",
            ["Target"] = "hostile, self, or friendly.",
            ["Scaling"] = "Primary stat this scales with: str, dex, agi, vit, int, or wis.",
            ["ProfessionTrainer"] = "A profession id this NPC teaches. Empty for an ordinary NPC.",
            ["ModelPath"] = "A model file relative to the assets root. Empty keeps the procedural look.",
            ["ArmorProficiency"] = "Armor classes this class may wear. Empty falls back to lootrules.json.",
            ["WeaponProficiency"] = "Weapon types this class may use. Empty falls back to lootrules.json.",
            ["EquipClasses"] = "Classes allowed to equip this item. Empty means every class.",
        };

        /// <summary>
        /// The wrapper carries no attributes of its own; type, read-only state, label and hint all
        /// come through the overrides below.
        /// </summary>
        public InspectorProperty(PropertyDescriptor pd) : base(pd.Name, Array.Empty<Attribute>())
        { _inner = pd; }

        public override Type ComponentType => _inner.ComponentType;
        public override Type PropertyType => _inner.PropertyType;
        public override bool IsReadOnly => _inner.IsReadOnly;
        /// <summary>
        /// For example "ClassId" shows as "Class" and "ZoneId" as "Zone / dungeon".
        /// </summary>
        public override string DisplayName => Labels.TryGetValue(Name, out var label) ? label : _inner.DisplayName;
        public override string Description => Hints.TryGetValue(Name, out var hint) ? hint : _inner.Description;

        public override bool CanResetValue(object component) => _inner.CanResetValue(component);
        public override object GetValue(object component) => _inner.GetValue(component);
        public override void ResetValue(object component) => _inner.ResetValue(component);
        public override void SetValue(object component, object value) => _inner.SetValue(component, value);
        public override bool ShouldSerializeValue(object component) => _inner.ShouldSerializeValue(component);

        public override object GetEditor(Type editorBaseType)
        {
            // Only drop-down and modal editor requests are customised; any other editor base type
            // goes to the default lookup.
            if (editorBaseType == typeof(UITypeEditor))
            {
                // Checked before the string case, so string lists and arrays always get the
                // checklist.
                if (PropertyType == typeof(List<string>) || PropertyType == typeof(string[]))
                    return Checklist;
                // A string gets the dropdown only when the catalog has ids for this declaring type
                // and property name, so the same name can differ between row types. An empty
                // catalog leaves plain text entry.
                if (PropertyType == typeof(string) && ReferenceCatalog.For(ComponentType, Name).Length > 0)
                    return Dropdown;
            }
            return base.GetEditor(editorBaseType);
        }
    }
#pragma warning restore CA1416
    #nullable restore
}
