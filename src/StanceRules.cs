/*
 * Decides whether a fighter starts a fight on his own. Resolve takes the man's own stance, else
 * his colony's, else Default by whether he is armed. Engages and EngagesWatcher apply that stance
 * to the current distance and events. Parse and Name turn stances into and out of lower-case text,
 * so a stored name reads back as the same stance. Parse trims and lower-cases first, so "
 * Aggressive " reads as Aggressive. An unknown name or null gives null, which Resolve then passes
 * over to the next source.
 */
namespace AshCombatCore;

/// <summary>
/// When a fighter meets a threat head on. Pure: only distances in, a decision out.
///
/// <list type="bullet">
/// <item><b>neutral</b> — never goes for an enemy on his own.</item>
/// <item><b>defensive</b> — meets trouble at contact, and armed when shot at, when a mate is
/// attacked, or within DefendM.</item>
/// <item><b>aggressive</b> — armed, goes for anyone within AggroM, shot at, or with a mate
/// attacked; unarmed only at contact.</item>
/// </list>
/// </summary>
public static class StanceRules
{
    /// <summary>
    /// How far a defensive man meets a threat before it reaches him.
    /// </summary>
    public const double DefendM = 15;

    /// <summary>
    /// Meeting range on a mate's account.
    /// </summary>
    public const double MateM = 10;

    /// <summary>
    /// How close an enemy has to be before an aggressive man goes for him.
    /// </summary>
    public const double AggroM = 40;

    /// <summary>
    /// Contact: the melee reach close enough to fight.
    /// </summary>
    public const double ContactM = 1.6;

    /// <summary>How long a watcher is held.</summary>
    public const double HoldS = 10;

    /// <summary>
    /// One man's stance.
    /// </summary>
    public enum Stance
    {
        /// <summary>
        /// Neutral makes both Engages and EngagesWatcher false whatever the distances, and it is
        /// the default for an unarmed man.
        /// </summary>
        Neutral,
        /// <summary>
        /// Defensive is the default for an armed man. Armed, he engages when shot at, when a mate
        /// is attacked or when an enemy is within 15 m; unarmed, only at 1.6 m contact.
        /// </summary>
        Defensive,
        /// <summary>
        /// Aggressive widens the armed reach to 40 m, so an armed man with an enemy at 30 m
        /// engages, while a defensive one at that distance does not.
        /// </summary>
        Aggressive
    }

    /// <summary>
    /// The default: a man who can fight is defensive, a man who cannot is neutral.
    /// </summary>
    public static Stance Default(bool armed) => armed ? Stance.Defensive : Stance.Neutral;

    /// <summary>
    /// The stance a man is under: his own where he has one, else his colony's, else the
    /// default. "own" and "colony" are null where there is none.
    /// </summary>
    public static Stance Resolve(Stance? own, Stance? colony, bool armed) => own ?? colony ?? Default(armed);

    /// <summary>
    /// Whether a watcher is reason enough to take him on: any stance but neutral, armed, and the
    /// watcher within AggroM.
    /// </summary>
    public static bool EngagesWatcher(Stance s, bool armed, double watcherM)
        => s != Stance.Neutral && armed && watcherM <= AggroM;

    /// <summary>
    /// Whether a man goes for an enemy. Defensive: at contact, or armed when shot at, a mate
    /// attacked, or the enemy within DefendM. Aggressive: unarmed at contact; armed when shot at,
    /// a mate attacked, or the enemy within AggroM. Neutral never.
    /// </summary>
    public static bool Engages(Stance s, double nearestEnemyM, bool shotAt, bool mateAttacked, bool armed)
        => s switch
        {
            Stance.Defensive => nearestEnemyM <= ContactM || (armed && (shotAt || mateAttacked || nearestEnemyM <= DefendM)),
            Stance.Aggressive => !armed ? nearestEnemyM <= ContactM : shotAt || mateAttacked || nearestEnemyM <= AggroM,
            _ => false
        };

    /// <summary>
    /// A stance by name, "null" when the name is none of the three.
    /// </summary>
    public static Stance? Parse(string s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "neutral" => Stance.Neutral,
        "defensive" => Stance.Defensive,
        "aggressive" => Stance.Aggressive,
        _ => null
    };

    /// <summary>
    /// The name a stance is written as and read back from.
    /// </summary>
    public static string Name(Stance s) => s.ToString().ToLowerInvariant();
}
