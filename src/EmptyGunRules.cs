namespace AshCombatCore;

/// <summary>
/// A man swings a gun out of ammunition rather than fire it. Pure: only numbers in, a decision out.
/// </summary>
public static class EmptyGunRules
{
    /// <summary>
    /// Whether the man swings his gun: it uses ammunition, has none loaded and none in reserve;
    /// anything else fires.
    /// </summary>
    public static bool Swings(bool usesAmmo, int rounds, int reserve)
        => usesAmmo && rounds <= 0 && !(reserve > 0);

    /// <summary>
    /// Whether it applies: a player order, or a man standing who has not surrendered.
    /// </summary>
    public static bool Applies(bool standing, bool surrendered, bool playerOrdered) => playerOrdered || standing && !surrendered;
}
