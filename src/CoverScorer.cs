using System;
using System.Collections.Generic;

namespace AshCombatCore
{
    /// <summary>
    /// A cover cell as the live side reports it: which postures stay hidden from the
    /// threat behind it, and whether the pawn can fire from it. The policy ranks these.
    /// </summary>
    public struct CoverCandidate
    {
        public Pos At;
        public bool HiddenStanding;   // safe from the threat standing up behind this cell
        public bool HiddenCrouched;   // ... crouching
        public bool HiddenProne;      // ... lying down
        public bool CanFire;          // over/around this cell while staying hidden

        /// Hidden behind it in at least the prone posture.
        public bool BreaksLos => HiddenProne;

        public CoverCandidate(Pos at, bool hiddenStanding, bool hiddenCrouched, bool hiddenProne)
        {
            At = at; HiddenStanding = hiddenStanding;
            HiddenCrouched = hiddenCrouched || hiddenStanding;
            HiddenProne = hiddenProne || hiddenCrouched || hiddenStanding;
            CanFire = false;
        }
    }

    public static class CoverScorer
    {
        public const double MaxRunTiles = 7.0;       // beyond this the scorer is not asked
        public const double FiringBonus = 40.0;       // cover you can fire from beats cover you must duck out to use
        public const double HighGroundPerLevel = 10.0; // per level above the pawn's position
        public const double LevelHeightM = 3.0;       // one level in metres
        public const int HighGroundMaxLevels = 2;     // the most levels that still count
        public const double CoverDwellSeconds = 8.0;  // cover holds this long before the seek repeats
        public const double BetterMargin = 20.0;      // a new position must beat here-score by this, so pawns do not flicker

        /// Levels a cell stands above a pawn, from world heights (3 m to the level),
        /// clamped to HighGroundMaxLevels either way.
        public static int LevelsAbove(Pos at, Pos pawn)
        {
            int l = (int)Math.Round((at.Y - pawn.Y) / LevelHeightM);
            return Math.Max(-HighGroundMaxLevels, Math.Min(HighGroundMaxLevels, l));
        }

        public static double Score(CoverCandidate c, Pos pawn, Pos slot, double coverWeight, bool highGround = true)
        {
            if (coverWeight < 0.0) coverWeight = 0.0;
            double s = 0.0;
            if (c.HiddenStanding) s += 100.0 * coverWeight;
            else if (c.HiddenCrouched) s += 70.0 * coverWeight;
            else if (c.HiddenProne) s += FiringBonus * coverWeight;
            if (c.CanFire && c.HiddenCrouched) s += FiringBonus * coverWeight;
            if (highGround) s += HighGroundPerLevel * LevelsAbove(c.At, pawn) * coverWeight;
            s -= 2.0 * Math.Sqrt(c.At.PlanarDistanceSq(pawn));
            s -= 1.0 * Math.Sqrt(c.At.PlanarDistanceSq(slot));
            return s;
        }

        public static bool TryBest(Pos pawn, Pos slot, IReadOnlyList<CoverCandidate> candidates, double coverWeight, out CoverCandidate best)
        {
            best = default;
            if (candidates == null || candidates.Count == 0) return false;
            double bestScore = double.NegativeInfinity;
            bool found = false;
            for (int i = 0; i < candidates.Count; i++)
            {
                // Only cells that actually break the threat's line count. No breaker
                // means no move, and the caller falls back to the held spot.
                if (!candidates[i].BreaksLos) continue;
                var s = Score(candidates[i], pawn, slot, coverWeight);
                if (s > bestScore) { bestScore = s; best = candidates[i]; found = true; }
            }
            return found;
        }

        /// The tallest posture that stays hidden behind the cell.
        public static CoverPosture PostureFor(CoverCandidate c)
        {
            if (c.HiddenStanding) return CoverPosture.Stand;
            if (c.HiddenCrouched) return CoverPosture.Crouch;
            return CoverPosture.Prone;
        }

        /// Running for cover: a pawn not yet in cover always may. One already in cover
        /// waits out the cover dwell time; Recruits and pinned pawns then stay put, and
        /// Trained pawns need discipline of at least 0.5.
        public static bool MayRunForCover(bool tookCoverAlready, double secondsSinceLastRun, TrainingTier tier, SuppressionLevel level, double discipline)
        {
            if (!tookCoverAlready) return true;
            if (secondsSinceLastRun < CoverDwellSeconds) return false;
            if (tier == TrainingTier.Recruit || level == SuppressionLevel.Pinned) return false;
            return tier != TrainingTier.Trained || discipline >= 0.5;
        }

        /// A new position must beat where he is by the weighted margin, so pawns do not
        /// flicker between two cells.
        public static bool Beats(double bestScore, double hereScore, double coverWeight)
        {
            return bestScore >= hereScore + BetterMargin * Math.Max(coverWeight, 0.0);
        }

        /// What a seen pawn does, in priority order: move to a reachable best cell, else
        /// go prone where he is when that hides him or he is under fire.
        public static CoverAction Decide(bool seenNow, double coverWeight, bool proneHereHides, bool haveBest, double bestDistanceTiles, bool underFire = false, double maxRunTiles = MaxRunTiles)
        {
            if (!seenNow || coverWeight <= 0.0) return CoverAction.None;
            if (haveBest && bestDistanceTiles <= maxRunTiles && bestDistanceTiles >= 0.75) return CoverAction.Move;
            if (proneHereHides || underFire) return CoverAction.GoProneHere;
            return CoverAction.None;
        }
    }

    /// <summary>
    /// How many rounds a pawn puts up before he pulls back into cover.
    /// </summary>
    public static class PeekRounds
    {
        /// Rounds up before taking cover. Veterans and up walk a burst of up to three
        /// while it fits within the exposure cap; everyone else fires one.
        public static int Want(TrainingTier tier, double firstShotSeconds, double nextShotSeconds, double upCap)
        {
            int want = (int)tier >= (int)TrainingTier.Veteran ? 3 : 1;
            int have = 1;
            if (nextShotSeconds > 0.0)
                while (have < want && firstShotSeconds + have * nextShotSeconds <= upCap) have++;
            else
                have = want;
            return Math.Min(want, have);
        }
    }

    public static class FlankPolicy
    {
        /// A Recruit notices a flanking shot only when under fire; everyone else always does.
        public static bool Notices(TrainingTier tier, bool underFire) => underFire || tier != TrainingTier.Recruit;
        /// Only Veterans and up raise the alarm for others.
        public static bool Reports(TrainingTier tier) => tier >= TrainingTier.Veteran;
    }

    /// <summary>
    /// Soft spacing for a group: every friendly closer than the wanted distance costs a
    /// per-tile-short penalty times how much cover the pawn wants, so pawns spread out
    /// rather than packing into one spot.
    /// </summary>
    public static class Spacing
    {
        public const double PerTileShort = 15.0;
        public static double WantTiles(TrainingTier tier) => tier switch
        {
            TrainingTier.Recruit => 0.0,
            TrainingTier.Trained => 2.0,
            _ => 3.0
        };

        public static double Penalty(Pos at, IReadOnlyList<Pos> friends, double wantTiles, double coverWeight)
        {
            if (friends == null || wantTiles <= 0.0 || coverWeight <= 0.0) return 0.0;
            double total = 0.0, wantSq = wantTiles * wantTiles;
            for (int i = 0; i < friends.Count; i++)
            {
                double dSq = at.PlanarDistanceSq(friends[i]);
                if (dSq < wantSq) total += PerTileShort * (wantTiles - Math.Sqrt(dSq));
            }
            return total * coverWeight;
        }
    }

    /// <summary>
    /// Who a pawn with a choice of targets points his gun at. Everyone above Recruit
    /// scores candidates by how dangerous they are, and only swaps when the new best
    /// beats his current by a clear margin, so he does not flicker between two equals.
    /// </summary>
    public static class TargetPriority
    {
        public const double RangedM = 12.0;
        public const double MeleeCloseM = 10.0;
        /// A melee man only counts as a close threat within this distance.
        public const double MeleeCloseWithinM = 6.0;
        public const double FiringAtUsM = 15.0;
        public const double ExposedM = 6.0;
        public const double WoundedM = 8.0;
        /// How much better a new target must score before he switches.
        public const double MarginM = 5.0;

        /// Trained and up prioritise; Recruit takes the first visible thing.
        public static bool Uses(TrainingTier tier) => tier != TrainingTier.Recruit;

        /// <summary>What the score is computed from.</summary>
        public struct Candidate
        {
            public double DistM;
            public bool ArmedRanged;
            public bool ArmedMelee;
            public bool FiringAtUs;
            public bool Exposed;
            public bool LaneClear;   // no friendly sits between him and us on the line of fire
            public double HealthRatio; // 0..1, 1 = healthy
        }

        /// Raw target-selection score; higher is better.
        public static double Score(Candidate c, TrainingTier tier)
        {
            // A man with a friend between him and us is not a clean shot: above Recruit
            // he scores as no target at all.
            if (!c.LaneClear && tier != TrainingTier.Recruit)
                return double.NaN;
            double s = -c.DistM;
            if (tier == TrainingTier.Recruit) return s;
            if (c.ArmedRanged) s += RangedM;
            else if (c.ArmedMelee && c.DistM <= MeleeCloseWithinM) s += MeleeCloseM;
            if (c.FiringAtUs) s += FiringAtUsM;
            if (tier >= TrainingTier.Veteran)
            {
                if (c.Exposed) s += ExposedM;
                s += WoundedM * (1.0 - Math.Max(0.0, Math.Min(1.0, c.HealthRatio)));
            }
            return s;
        }

        /// May the pawn switch off his current target onto a better-scoring one?
        /// <c>currentScore</c> is NaN when he has no current target, in which case any
        /// valid candidate is taken; otherwise the best must beat it by MarginM.
        public static bool Switch(double currentScore, double bestScore)
            => !double.IsNaN(bestScore)
               && (double.IsNaN(currentScore)
                   || bestScore >= currentScore + MarginM);
    }

    /// <summary>
    /// Friendly fire: finds a friendly standing on the shot line between the shooter's
    /// muzzle and his aim point.
    /// </summary>
    public static class FireLane
    {
        public const double ClearM = 0.75;   // a friend this close to the line blocks it
        public const double MuzzleM = 0.4;   // a friend this close along the line is behind the muzzle
        /// A friend this close to the aim point, or past it, is not between the shooter
        /// and his mark.
        public const double PastAimM = 0.6;

        /// True if a friend stands on the shot line between the muzzle and the aim point.
        public static bool Blocks(Pos shooter, Pos aim, Pos friend)
        {
            double vx = aim.X - shooter.X, vz = aim.Z - shooter.Z;
            double len2 = vx * vx + vz * vz;
            if (len2 < 1e-6) return false;
            double wx = friend.X - shooter.X, wz = friend.Z - shooter.Z;
            double len = Math.Sqrt(len2);
            double along = (wx * vx + wz * vz) / len;   // how far down the shot line he stands
            if (along < MuzzleM || along > len - PastAimM) return false;
            double distSq = wx * wx + wz * wz;
            double perp = distSq - along * along;
            return perp < ClearM * ClearM;
        }

        /// Recruits never hold fire for a friend in the lane.
        public static bool Holds(TrainingTier tier) => tier != TrainingTier.Recruit;
    }

    /// <summary>
    /// What a pawn does when he is badly hurt in a fight, and the squad leader's rally
    /// of a panicking man.
    /// </summary>
    public static class WoundedRules
    {
        /// How much further health has to drop before a fresh response restarts.
        public const double FurtherDrop = 0.15;
        /// How far back health has to recover before responding again.
        public const double RecoverAbove = 0.6;
        /// Bonus for a retreat cell behind the line.
        public const int FallBackTiles = 10;
        /// Minimum gain for a retreat cell to count at all.
        public const double MinGainTiles = 3.0;
        /// How far a routing pawn flees.
        public const int RoutFleeTiles = 15;
        /// Squad leader's range for the morale rally.
        public const double RallyM = 10.0;
        /// How long the leader has to be within <see cref="RallyM"/> of a panicking man to count as standing by him.
        public const double RallySeconds = 3.0;
        /// How long a man has to have been panicking before the leader will try to hold him.
        public const double MinPanicSeconds = 5.0;
        /// Minimum gap between two rally attempts on the same panicking man.
        public const double RallyRetrySeconds = 6.0;
        /// Base chance a rally holds a man, before captaincy, nearby enemies, and bonuses are folded in.
        public const double RallyBase = 0.25;
        /// Per captaincy level added to <see cref="RallyBase"/>.
        public const double RallyPerLevel = 0.03;
        /// Flat penalty when an enemy is close to the leader.
        public const double RallyUnderFire = 0.15;
        /// Floor the rally chance can't drop below, regardless of the penalty.
        public const double RallyMin = 0.05;
        /// Ceiling the rally chance can't exceed, regardless of the bonus.
        public const double RallyMax = 0.9;
        /// Enemy within this range of the leader trips the <see cref="RallyUnderFire"/> penalty.
        public const double RallyUnderFireM = 10.0;

        /// Wounded-response level for a pawn: FallBack is a retreat to safety, Rout
        /// is the broken man's response.
        public enum Response { None = 0, FallBack = 1, Rout = 2 }

        /// Health fraction at or below which a pawn responds to his wounds.
        public static double ThresholdFor(TrainingTier tier) =>
            tier == TrainingTier.Elite ? 0.30 : tier == TrainingTier.Veteran ? 0.35 : 0.45;

        /// May an unbroken squad leader try to pull this man out of his panic? Only within
        /// reach, after standing by him long enough, once the panic has lasted a while,
        /// and not too soon after the last try.
        public static bool TriesRally(bool officer, bool officerBroken, double distM, double officerNearForS, double panicForS, double sinceLastTryS)
            => officer && !officerBroken
               && distM <= RallyM
               && officerNearForS >= RallySeconds
               && panicForS >= MinPanicSeconds
               && sinceLastTryS >= RallyRetrySeconds;

        /// Chance a leader pulls a panicking man out of it: better with captaincy and
        /// bonus, worse with an enemy close, kept between RallyMin and RallyMax.
        public static double RallyChance(int captaincy, bool enemyClose, double bonus = 0.0)
            => Math.Max(RallyMin, Math.Min(RallyMax, RallyBase + RallyPerLevel * Math.Max(0, captaincy) - (enemyClose ? RallyUnderFire : 0.0) + Math.Max(0.0, bonus)));

        public static Response For(TrainingTier tier, double health, bool inFight, double healthAtLastAct, bool broke = false)
        {
            if (!inFight || double.IsNaN(health) || health <= 0.0) return Response.None;
            if (health > ThresholdFor(tier)) return Response.None;
            if (!double.IsNaN(healthAtLastAct) && health > healthAtLastAct - FurtherDrop) return Response.None;
            return broke ? Response.Rout : Response.FallBack;
        }

        /// A candidate retreat/cover cell's value; NaN when the gain is too small.
        public static double Score(double gainTiles, bool behindLine, bool hiddenCrouched, bool hiddenProne, double runTiles)
        {
            if (gainTiles < MinGainTiles) return double.NaN;
            return gainTiles * 2.0
                 + (behindLine ? FallBackTiles : 0.0)
                 + (hiddenCrouched ? 8.0 : (hiddenProne ? 4.0 : 0.0))
                 - runTiles * 0.5;
        }
    }

    /// <summary>
    /// Surrender and capture: when an overwhelmed pawn gives in, and when a captive is
    /// released, either because a friend has come close or because he has been left
    /// unguarded long enough.
    /// </summary>
    public static class SurrenderRules
    {
        /// How far a pawn can see a threat at all, for pressure.
        public const double CloseM = 15.0;
        /// A foe this close to a man who has been running counts as having caught him.
        public const double CaughtM = 5.0;
        /// How long he has to have been running before he can be caught.
        public const double CaughtAfterS = 3.0;
        public const double SupportM = 20.0; // must stand within this of the surrenderer to take him
        public const double HurtAt = 0.5;
        /// Pressure once caught on the run.
        public const double Caught = 1.0;
        /// Pressure when outmatched and either hurt or unable to fight, but not both.
        public const double Hopeless = 0.8;
        /// Pressure when hurt and unable to fight.
        public const double Helpless = 1.0;
        public const double FreedFriendM = 20.0;  // a friendly that close is the release
        /// How many foes per friend it takes before a pawn of this tier feels overwhelmed.
        public static double Ratio(TrainingTier t) => t == TrainingTier.Trained ? 3.0 : t == TrainingTier.Recruit ? 2.0 : 4.0;

        /// Distance from every foe that counts as clear.
        public const double FreedClearM = 25.0;
        /// Held clear this long before any release.
        public const double FreedS = 10.0;
        /// With no friend close, how long he has to have been clear before he slips away.
        public const double UnguardedS = 30.0;

        /// The heartbeat's own read interval for this pawn.
        public const double CheckS = 1.0;

        public static bool IsCaught(double runningForS, double nearestFoeM)
            => runningForS >= CaughtAfterS && nearestFoeM <= CaughtM;

        /// Pressure to surrender: above zero only once the foes within CloseM outnumber
        /// his friends by his tier's ratio, or he has been caught on the run. Elites never
        /// surrender.
        public static double Pressure(TrainingTier tier, double runningForS, double health, bool canFight, int friends, int foes, double nearestFoeM)
        {
            if (tier == TrainingTier.Elite || foes <= 0 || double.IsNaN(nearestFoeM)) return 0.0;
            if (IsCaught(runningForS, nearestFoeM)) return Caught;
            if (nearestFoeM > CloseM) return 0.0;
            if (foes < Math.Max(1, friends) * Ratio(tier)) return 0.0;
            bool hurt = !double.IsNaN(health) && health <= HurtAt;
            // Badly worked over and cut off with nowhere to go: submitting costs nothing.
            if (hurt && !canFight) return Helpless;
            // Unhurt and still able to fight: no surrender.
            if (!hurt && canFight) return 0.0;
            return Hopeless;
        }

        public enum Release { None = 0, Freed = 1, SlippedAway = 2 }

        /// Given how close the nearest friendly is and how long he has been clear: a
        /// friend close by frees him, and with nobody close he slips away only once he
        /// has been clear for UnguardedS.
        public static Release Free(double nearestFriendM, double clearForS)
        {
            if (double.IsNaN(clearForS) || clearForS < FreedS) return Release.None;
            if (nearestFriendM <= FreedFriendM) return Release.Freed;
            if (clearForS < UnguardedS) return Release.None;
            return Release.SlippedAway;
        }
    }

    /// <summary>
    /// When a pawn in melee can no longer carry it: outnumbered, or losing the trade
    /// (his own side's losses outpacing the foes'). Not while he is already below his
    /// wounded threshold, and never at zero health.
    /// </summary>
    public static class MeleeRules
    {
        /// Held at least this long before he concedes.
        public const double WindowS = 8.0;
        /// His own losses below this are noise for the trade check.
        public const double MinLoss = 0.1;
        public const double LosingMelee = 0.6;
        /// How long after conceding before he may concede again.
        public const double CooldownS = 30.0;
        /// Committed to the disengage this long before he will consider going back in.
        public const double HoldS = 10.0;
        /// Within this of his own squad he stays with the fight rather than heading to his support spot.
        public const double SupportM = 25.0;
        /// How many tiles behind the nearest friend he withdraws to.
        public const int BehindFriendTiles = 2;
        /// No friendly on hand and a firearm in hand: step back this many tiles.
        public const int StepBackTiles = 6;

        public static int OutnumberedBy(TrainingTier t) => t != TrainingTier.Recruit ? 2 : 3;
        public static double TradeRatio(TrainingTier t) => t == TrainingTier.Veteran ? 1.5 : t == TrainingTier.Elite ? 1.25 : t == TrainingTier.Trained ? 2.0 : 3.0;

        /// Is he losing this fight badly enough to concede it? False with no foes on it,
        /// at zero health, and while he is at or below his wounded threshold.
        public static bool Losing(TrainingTier tier, int foesOnIt, int friendsAtContact, double health, double ownLoss, double foeLoss)
        {
            if (foesOnIt <= 0 || double.IsNaN(health) || health <= 0.0) return false;
            if (health <= WoundedRules.ThresholdFor(tier)) return false;   // already hurt: the wounded response, not melee's job
            if (foesOnIt - Math.Max(0, friendsAtContact) >= OutnumberedBy(tier)) return true;
            if (double.IsNaN(ownLoss) || ownLoss < MinLoss) return false;
            return ownLoss >= TradeRatio(tier) * Math.Max(0.0, double.IsNaN(foeLoss) ? 0.0 : foeLoss);
        }

        public enum BreakTo { None = 0, Friend = 1, StepBack = 2 }

        /// Where he breaks off to: toward a friend if one is near, else a step back if
        /// he has a gun.
        public static BreakTo Where(bool friendNear, bool hasGun)
            => !friendNear ? (hasGun ? BreakTo.StepBack : BreakTo.None) : BreakTo.Friend;

        /// May he concede again - seconds since the last concession, or never.
        public static bool Again(double clockS, double lastAtS) => double.IsNaN(lastAtS) || clockS < lastAtS || clockS - lastAtS >= CooldownS;
    }

    /// <summary>
    /// What a pawn keeps knowing about a target once it is out of sight: a recent
    /// sighting, his own or a nearby friend's, is live enough to shoot on for a moment
    /// and worth going to look for a while longer.
    /// </summary>
    public static class SightRules
    {
        public const double LiveS = 1.5;       // fresh enough to shoot on, not just look at
        public const double ExpireS = 25d;     // last seen this long ago is gone
        public const double ReacquireAfterS = 2.5;   // idle this long: he steps to look for it
        public const double ShareM = 20d;       // how far word of a sighting travels
        public const int StepTiles = 2;
        /// Never more often than this per pawn.
        public const double RetryS = 15.0;
        /// Idle wait before stepping when he has just made another move.
        public const double AfterMoveS = 10d;

        public static bool Uses(TrainingTier tier) => tier != TrainingTier.Recruit;

        public enum Kind { None = 0, Live = 1, Lost = 2 }

        /// What a last sighting is worth right now: live enough to shoot on, real enough
        /// to go and look for, or gone. reporterM is how far from him the man who saw it was.
        public static Kind Read(double ageS, bool own, double reporterM)
        {
            if (ageS < 0 || ageS > ExpireS) return Kind.None;
            if (!own && !(reporterM <= ShareM)) return Kind.None;
            return ageS <= LiveS ? Kind.Live : Kind.Lost;
        }

        public static bool Steps(double idleS, double sinceLastStepS, bool afterOtherMove = false)
            => idleS >= (afterOtherMove ? AfterMoveS : ReacquireAfterS) && sinceLastStepS >= RetryS;
    }

    /// <summary>
    /// Reloading, conserving and fetching ammunition, per tier.
    /// </summary>
    public static class AmmoRules
    {
        public const int CoverTiles = 4;
        public const double LullS = 1.5;              // no attack on him this long = a lull
        public const double ConserveRangeShare = 0.6;  // target past this share of his weapon's reach: a poor shot
        public const double CloseM = 10.0;             // with no penalty under this, cover or not
        public const double FetchM = 40.0;

        /// In cover: anyone above Recruit reloads an empty magazine; Veterans and up
        /// also top up once it is low.
        public static bool ReloadsInCover(TrainingTier tier, int rounds, int magazine)
            => tier != TrainingTier.Recruit && magazine > 1
               && (rounds == 0 || tier >= TrainingTier.Veteran && rounds <= LowAt(magazine));

        /// The round count that counts as low.
        public static int LowAt(int magazine) => Math.Max(1, magazine / 3);

        /// Top up once the magazine is down to half, only while nothing has been shooting
        /// at him for a lull and there is a reserve to reload from. Veteran and up only.
        public static bool ReloadsEarly(TrainingTier tier, int rounds, int magazine, int reserve, double notAttackingS, bool underFire)
            => tier >= TrainingTier.Veteran && magazine > 1 && rounds > 0 && rounds <= magazine / 2
               && reserve > 0 && notAttackingS >= LullS && !underFire;

        /// Veteran and up with ammo left but less in reserve than a full magazine
        /// conserve their rounds.
        public static bool Conserves(TrainingTier tier, int rounds, int magazine, int reserve)
            => tier >= TrainingTier.Veteran && magazine > 0 && rounds + reserve > 0 && reserve < magazine;

        /// A target past the conserve share of his weapon's reach, or past CloseM while
        /// in cover.
        public static bool PoorShot(double distM, double rangeM, bool targetInCover)
            => (rangeM > 0 && distM > rangeM * ConserveRangeShare)
               || (targetInCover && distM > CloseM);

        /// Dry of everything: nothing in the gun, nothing in the pouch.
        public static bool Dry(bool usesAmmo, int rounds, int reserve) => usesAmmo && rounds <= 0 && reserve <= 0;

        /// Fetching from a source is safe only when not under fire and the source is
        /// farther than CloseM from the enemy.
        public static bool SafeFetch(double sourceToEnemyM, bool underFire) => !underFire && !(sourceToEnemyM <= CloseM);

        public enum Reload { None = 0, InCover = 1, Early = 2 }
    }

    /// <summary>
    /// What a gunshot means to a pawn who did not fire it: whether he hears it, whether
    /// it alarms him, and whether he faces the shot or shelters from it.
    /// </summary>
    public static class GunfireRules
    {
        public const double EarshotM = 35.0;
        public const double AlertS = 15.0;               // after this long with no shot, nobody is alarmed any more
        public const double FreezeMinS = 1.0; public const double FreezeMaxS = 2.0;

        public static bool InEarshot(double distM) => distM <= EarshotM;

        /// Is this shot something to react to at all. Own-side shots never are; a shot at
        /// an unknown target alarms only if the shooter is hostile to the listener; a shot
        /// at a known target alarms only if that target is a person.
        public static bool Alarming(bool shooterIsOwnSide, bool targetKnown, bool targetIsPerson, bool shooterHostileToListener)
        {
            if (shooterIsOwnSide) return false;
            if (!targetKnown) return shooterHostileToListener;
            return targetIsPerson;
        }

        /// A Recruit freezes; how long, rolled per shot (uniform over the configured
        /// range) rather than a fixed beat every green fighter shares.
        public static double FreezeS(TrainingTier tier, double roll01)
            => tier == TrainingTier.Recruit ? FreezeMinS + (FreezeMaxS - FreezeMinS) * Math.Max(0.0, Math.Min(1.0, roll01)) : 0.0;

        public enum Reaction { Face = 0, Shelter = 1 }

        /// A pawn with a ranged weapon faces the shot; one without shelters from it.
        public static Reaction For(bool hasRangedWeapon)
            => !hasRangedWeapon ? Reaction.Shelter : Reaction.Face;

        /// Has this pawn's state gone quiet long enough to stand down from alarm.
        public static bool Over(double sinceLastHeardS) => sinceLastHeardS > AlertS;
    }

    /// <summary>
    /// Raiding: the shape decisions of a hostile band bound for a map, from plain
    /// numbers computed by the caller.
    /// </summary>
    public static class RaidRules
    {
        /// Wandering close to the target before the alert, and the approach deadline.
        public const double ProbeContactS = 30.0;
        public const double ApproachS = 150.0;
        /// How long everyone has to have been out of sight before searching.
        public const double QuietS = 15.0;
        /// Search deadline, and looting time.
        public const double SearchS = 60.0;
        public const double LootS = 60.0;
        public const int LootTrips = 2;
        /// Siege time before the assault decision, and the siege ring distance.
        public const double SiegeS = 240.0;
        public const double SiegeRingM = 35.0;

        /// Raw band strength: guns count fully, melee at half, the unarmed at a fifth.
        public static double Strength(int guns, int melee, int unarmed) => guns + 0.5 * melee + 0.2 * unarmed;

        public static double Ratio(double raid, double colony) => raid / Math.Max(0.5, colony);

        /// The plan, from the strength ratio and an already rolled 0..1 value.
        public static Plan Choose(double ratio, double roll01)
        {
            if (ratio < 0.6)
                return roll01 < 0.5 ? Plan.Probe : Plan.LootAndRun;
            if (ratio <= 1.4)
                return roll01 < 0.4 ? Plan.Assault : roll01 < 0.8 ? Plan.LootAndRun : Plan.Probe;
            return roll01 < 0.5 ? Plan.Assault : roll01 < 0.8 ? Plan.Siege : Plan.LootAndRun;
        }

        /// The share of the band that may be lost before they pull out: assaults a
        /// half, probes a quarter, everything else a third.
        public static double PullOutShare(Plan p) =>
            p == Plan.Assault ? 0.50 : (p == Plan.Probe ? 0.25 : 1.0 / 3.0);

        /// They pull out once they have lost at least one man and their plan's share.
        public static bool PullsOut(Plan p, int startSize, int lost)
            => lost >= 1 && lost >= Math.Max(1, (int)Math.Ceiling(startSize * PullOutShare(p) - 1e-9));

        public enum After { Leave = 0, Assault = 1 }

        /// Once the siege time is up: an unbloodied band assaults if colonists are down;
        /// otherwise it leaves.
        public static After AfterSiege(int colonyDown, int raidLost)
            => colonyDown <= 0 || raidLost != 0 ? After.Leave : After.Assault;

        /// What a thing is worth to stop and pick up: weapons first, then ammunition,
        /// then medicine.
        public static int LootWorth(bool weapon, bool ammo, bool medicine)
            => weapon ? 4 : ammo ? 3 : medicine ? 2 : 1;

        public enum Phase
        {
            Approach = 0, Fight = 1, Search = 2, Loot = 3, Siege = 4, Leaving = 5
        }
        public enum Plan { Probe = 0, Assault = 1, LootAndRun = 2, Siege = 3 }
    }
}
