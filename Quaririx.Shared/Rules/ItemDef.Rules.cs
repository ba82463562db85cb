namespace Quaririx.Shared;

public partial class ItemDef
{
    /// <summary>The definition a catalog row stands for: a copy, so the catalog keeps its own.</summary>
    public ItemDef ToDef() => (ItemDef)MemberwiseClone();
}
