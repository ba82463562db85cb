namespace Quaririx.Shared;

public partial class QuestDef
{
    /// <summary>How far the player is with objective i (of AllObjectives).</summary>
    public int ProgressAt(QuestProgressDto progress, int i)
        => progress != null && i >= 0 && i < progress.Progress.Count ? progress.Progress[i] : 0;
}
