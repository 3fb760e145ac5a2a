namespace AshCombatCore;

/// <summary>
/// Whether a fighter fires at a target on the ground. Pure: only a per-battle flag and a per-tick
/// reading go in, a decision out.
/// </summary>
public static class DownedTargetRules
{
    /// <summary>
    /// Whether a fighting side will fire at a downed target at all: only on the player's order.
    /// </summary>
    public static bool Fires(bool playerOrdered) => playerOrdered;

    /// <summary>
    /// Whether the weapon is turned at a target on the ground this tick: up and in its reach.
    /// </summary>
    public static bool Turns(bool uprightInReach) => uprightInReach;
}
