/*
 * Keeps an escort by its principal. Bearing says where round the principal each guard stands,
 * Decide picks the act for the moment, Assign shares a group's free guns among those it escorts,
 * and Over ends an escort the core took up by itself. Bearings are in radians on the flat, the
 * same way as Atan2(dz, dx). With one threat and three guards the guards stand 45 degrees apart
 * on the threat's side, the middle one on the line to it.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of an escort: a guard walks beside the one it is with, fights what comes onto that
/// one's ground, fires from its station at what it can hit, and does not go past its leash. Pure:
/// only numbers in, a decision out.
/// </summary>
public static class EscortRules
{
    /// <summary>A guard further than this from its principal goes back to it, whatever else is on.</summary>
    public const double LeashM = 14;
    /// <summary>A guard further than this off its station walks back onto it.</summary>
    public const double StationM = 2;
    /// <summary>Seconds with no enemy near before an escort the core took up ends.</summary>
    public const double QuietS = 20;
    /// <summary>How many guards one principal gets from its group.</summary>
    public const int MaxPerPrincipal = 2;
    /// <summary>How far apart neighbouring guards stand on the threat's side.</summary>
    public const double FanDeg = 45;

    /// <summary>What a guard does now; Decide returns one of these, in the priority listed.</summary>
    public enum Act
    {
        /// <summary>Back to the station: past the leash, or off the station with nothing to fight.</summary>
        Station,
        /// <summary>Go for the enemy on the principal's ground.</summary>
        Fight,
        /// <summary>Fire from where it stands at an enemy it can hit.</summary>
        Fire,
        /// <summary>Stay.</summary>
        Hold
    }

    /// <summary>
    /// Where round the principal the guard in this slot stands. With a threat, the guards fan out
    /// FanDeg apart across the line to it, centred on that line; with none, they stand evenly round
    /// the principal, slot 0 at bearing 0.
    /// </summary>
    public static double Bearing(int slot, int count, double? fromThreat)
    {
        int n = Math.Max(1, count);
        if (fromThreat.HasValue)
            return fromThreat.Value + (slot - (n - 1) / 2.0) * FanDeg * Math.PI / 180;
        return slot * 2 * Math.PI / n;
    }

    /// <summary>
    /// The act for the moment. Past the leash the guard goes back first; then an enemy charging
    /// the principal is fought; then an enemy it can hit is fired on; then a guard off its station
    /// returns to it; otherwise it holds.
    /// </summary>
    public static Act Decide(bool charging, bool clearShot, double fromPrincipalM, double fromStationM)
    {
        if (fromPrincipalM > LeashM) return Act.Station;
        if (charging) return Act.Fight;
        if (clearShot) return Act.Fire;
        if (fromStationM > StationM) return Act.Station;
        return Act.Hold;
    }

    /// <summary>
    /// How many guards each of the principals should have, in their order: the guns are dealt one
    /// at a time round the principals, up to MaxPerPrincipal each, so every principal has one
    /// before any has two.
    /// </summary>
    public static int[] Assign(int principals, int guns)
    {
        var plan = new int[Math.Max(0, principals)];
        if (plan.Length == 0) return plan;
        int left = Math.Max(0, Math.Min(guns, plan.Length * MaxPerPrincipal));
        for (int i = 0; left > 0; i = (i + 1) % plan.Length, left--) plan[i]++;
        return plan;
    }

    /// <summary>
    /// Whether an escort is over: the principal gone, or, for an escort the core took up by itself
    /// (not one a mod ordered), QuietS with no enemy near.
    /// </summary>
    public static bool Over(bool principalGone, bool ordered, double quietS)
        => principalGone || (!ordered && quietS >= QuietS);
}
