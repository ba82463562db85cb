namespace Quaririx.Shared;

public partial class PropDef
{
    /// <summary>A light prop's own reach; 0 takes its kind's (see <see cref="Lights.RangeOf"/>).</summary>
    public float Range { get; set; }
}
