namespace AshCombatCore;

/// <summary>
/// Grenade launchers. Pure: only the numbers a fighter can see, a decision out.
///
/// Using a launcher up close is standing in your own explosion, so a man with one holds fire
/// when the target is that close.
/// </summary>
public static class LauncherRules
{
    /// <summary>Closer than this, a burst of it is more likely than not to hit the man firing it.</summary>
    public const double MinM = 8;

    /// <summary>
    /// Whether a weapon throws a round that detonates, by its def name.
    /// </summary>
    public static bool IsLauncher(string weaponDecName) => weaponDecName is "WLLauncher" or "WLR760";

    /// <summary>
    /// Whether a fighter holds his launcher's fire: it is a launcher and the target is closer
    /// than MinM.
    /// </summary>
    public static bool Holds(bool launcher, double toTargetM) => launcher && toTargetM < MinM;
}
