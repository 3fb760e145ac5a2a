/*
 * Governs a scattered group drifting back together. MainBody finds where most of the group stands,
 * and SpotFor gives each man a point StandOffM short of that rally point, on his own side of it.
 * Strayed, Arrived and Gathers decide who moves, and Quiet and Over decide when the regroup starts
 * and stops. Distances use X and Z only. MainBody averages Y along with X and Z, while SpotFor
 * keeps the rally point's Y.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of a group regrouping on its own. Pure: only numbers in, a decision out.
///
/// A group whose men scattered during a fight drifts back together on its main body once the
/// fight has been quiet long enough.
/// </summary>
public static class RegroupRules
{
    /// <summary>A man this far from the group's rally point is out of step with it.</summary>
    public const double SpreadM = 20.0;
    /// <summary>A man this close to the rally point has arrived.</summary>
    public const double ArriveM = 6.0;
    /// <summary>How close to an officer rally point a recruit must be to gather.</summary>
    public const double RecruitOfficerM = 30.0;
    /// <summary>How long it must have been since the group was shot at before the march resumes.</summary>
    public const double QuietS = 4.0;
    public const double FightMemoryS = 60.0;
    /// <summary>How far short of the rally point a man stands.</summary>
    public const double StandOffM = 2.5;
    /// <summary>A regroup ends after this long.</summary>
    public const double MaxS = 60.0;
    /// <summary>
    /// ClusterM is the radius MainBody counts and averages within; it is squared once so each pair
    /// can be tested without a square root.
    /// </summary>
    public const double ClusterM = 12.0;
    public const double RetargetM = 5.0;

    /// <summary>
    /// Whether a man has strayed from the rally point: further than SpreadM.
    /// </summary>
    public static bool Strayed(double fromRallyM) => fromRallyM > SpreadM;

    /// <summary>
    /// Whether a man has arrived at the rally point: within ArriveM.
    /// </summary>
    public static bool Arrived(double fromRallyM) => fromRallyM <= ArriveM;

    /// <summary>
    /// Whether it has been quiet long enough to resume the march: no enemy seen, and at least
    /// QuietS since last shot at.
    /// </summary>
    public static bool Quiet(double sinceShotAtS, bool seesEnemy)
        => !seesEnemy && sinceShotAtS >= QuietS;

    /// <summary>
    /// Whether a fighter gathers to a rally point: every tier but a recruit; a recruit only to an
    /// officer within RecruitOfficerM.
    /// </summary>
    public static bool Gathers(TrainingTier t, bool rallyIsOfficer, double fromRallyM)
        => t != TrainingTier.Recruit || (rallyIsOfficer && fromRallyM <= RecruitOfficerM);

    /// <summary>
    /// The main body of a spread group: the average position of the men within ClusterM of the
    /// man with the most others that near, the earliest on ties. Null for an empty group.
    /// </summary>
    public static Pos? MainBody(IList<Pos> members)
    {
        if (members == null || members.Count == 0) return null;
        // Starting bestCount at -1 makes the first member the reference at once, and the strict
        // greater-than then keeps the earliest on a tie.
        int bestIdx = 0, bestCount = -1;
        var cr = ClusterM * ClusterM;
        for (var i = 0; i < members.Count; i++)
        {
            var c = 0;
            // j runs over every member, i included, so each man counts himself and a lone man
            // scores one.
            for (var j = 0; j < members.Count; j++)
            {
                var dd = members[i].PlanarDistanceSq(members[j]);
                if (dd <= cr) c++;
            }
            if (c > bestCount) { bestCount = c; bestIdx = i; }
        }
        var ref0 = members[bestIdx];
        // n is never zero: the reference man is within ClusterM of himself, so the average always
        // has at least one term.
        double sx = 0, sy = 0, sz = 0;
        var n = 0;
        foreach (var m in members)
        {
            // Members at x = 0, 5 and 30 count 2, 2 and 1, so the man at 0 is the reference and
            // the body sits at x = 2.5, with the man at 30 left out.
            if (ref0.PlanarDistanceSq(m) <= cr) { sx += m.X; sy += m.Y; sz += m.Z; n++; }
        }
        return new Pos(sx / n, sy / n, sz / n);
    }

    /// <summary>
    /// The stand point: up to StandOffM from the rally point towards the man, or the rally point
    /// itself when the man stands on it.
    /// </summary>
    public static Pos SpotFor(Pos rally, Pos from)
    {
        var dx = from.X - rally.X; var dz = from.Z - rally.Z;
        var d = Math.Sqrt(dx * dx + dz * dz);
        if (d < 1e-6) return rally;
        // off scales the offset to at most StandOffM. A man 10 m east gets a point 2.5 m east of
        // the rally point, and a man 1 m off gets his own position.
        var off = Math.Min(StandOffM, d) / d;
        return new Pos(rally.X + dx * off, rally.Y, rally.Z + dz * off);
    }
    /// <summary>
    /// A group's regroup is over when it has assembled, on contact without an order, or after
    /// MaxS.
    /// </summary>
    public static bool Over(bool arrived, bool contact, bool ordered, double elapsedS)
        => arrived || (contact && !ordered) || elapsedS >= MaxS;
}
