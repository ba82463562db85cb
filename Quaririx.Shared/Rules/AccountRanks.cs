namespace Quaririx.Shared;

/// <summary>
/// Account roles, lowest to highest, and which tools each opens. The roles are the GM panel's
/// role buttons: Player 0, Seer 1, Builder 2, Gm 3, Admin 4; each holds the tools of those below.
/// </summary>
public static partial class AccountRanks
{
    public const byte Player = 0;
    public const byte Seer = 1;
    public const byte Builder = 2;
    public const byte Gm = 3;
    public const byte Admin = 4;

    /// <summary>Staff: the Num 1 panel (the guide panel below Gm).</summary>
    public static bool Staff(int role) => role >= Seer;

    /// <summary>Answers tickets from the staff inbox.</summary>
    public static bool Tickets(int role) => role >= Seer;

    /// <summary>World builder, map builder and texture studio.</summary>
    public static bool Build(int role) => role >= Builder;

    /// <summary>The full GM panel, god mode, map teleport and the item designer.</summary>
    public static bool Guide(int role) => role >= Gm;

    /// <summary>Bans and role changes.</summary>
    public static bool Owner(int role) => role >= Admin;
}
