using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore;

/// <summary>
/// Near-miss suppression. Each projectile is treated as a straight segment p0→p1 over
/// the frame just ticked; a round passes a person when the segment's closest point to
/// them (measured at torso height, lower for crouching or prone postures) counts as a
/// near miss and the shooter is an enemy of the target. Credit is given once per
/// (round, target), at an intensity from the round's damage and how close it came,
/// through Fight.Suppression.Add. Rounds passing the shooter's own side are tallied
/// as friendly close calls or friendly hits instead.
/// </summary>
internal static class NearMiss
{
    private sealed class Track
    {
        public Vector3 Pos, Step;
        public int Round;
        public ulong Seen;
    }

    private static readonly Dictionary<Projectile, Track> Live
        = new(ReferenceEqualityComparer.Instance);
    private static readonly List<Projectile> Gone = new();
    private static readonly HashSet<(int, int)> Credited = new();
    private static readonly Dictionary<int, (ulong, int)> HitFrame = new(); // victim hash → (frame, shooter hash) of the last real hit, so a real hit is not also credited as a near miss
    private static List<Agent> _pawns = new();
    private static ulong _pawnsFrame = ulong.MaxValue;
    internal static long Count, Segments, Launches;
    private const float JumpMetres = 60f;
    private static int _serial;
    private const long LogFirst = 300;
    private static int H(object o) => RuntimeHelpers.GetHashCode(o);

    internal static void Scan()
    {
        try
        {
            Map? map = World.Active?.ActiveMap;
            if (map is null)
            {
                if (Live.Count > 0) Live.Clear();
                return;
            }
            ulong frame = Godot.Engine.GetProcessFrames();

            foreach (Projectile p in map.GetSpawnedEntities<Projectile>())
            {
            Vector3 now = p.PositionWorld;
            if (!Live.TryGetValue(p, out Track? tr)
                || now.DistanceSquaredTo(tr.Pos) > JumpMetres * JumpMetres)
            {
                // NEW (or a node reused after a >60 m jump, which would otherwise
                // fake a huge segment): register as launched and start tracking
                // from here, with no first-frame credit.
                Launches++;
                try { FireLanes.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { Sightings.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { Overwatch.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { BestRange.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { Withdrawal.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { Flanking.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { Pursuit.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { FireDiscipline.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { Surrender.Launched((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent); } catch { /* best effort */ }
                try { Gunfire.Shot((p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent, now); } catch { /* best effort */ }
                Live[p] = new Track { Pos = now, Round = ++_serial, Seen = frame };
                continue;
            }
            tr.Seen = frame;
            if (now == tr.Pos) continue;         // paused frame
            tr.Step = now - tr.Pos;
            Segment(p, tr.Round, tr.Pos, now);
            tr.Pos = now;
        }
        // GONE: rounds not seen this frame are dropped; their last step is
        // extrapolated once more and checked as the impact segment.
        foreach (var kv in Live)
            if (kv.Value.Seen != frame) Gone.Add(kv.Key);
        foreach (Projectile p in Gone)
        {
            Track tr = Live[p];
            Live.Remove(p);
            if (tr.Step != default)
                Segment(p, tr.Round, tr.Pos, tr.Pos + tr.Step, true);
        }
        Gone.Clear();

        }
        catch (Exception ex) { CombatCoreMod.Log($"round scan failed: {ex.Message}"); }
    }

    /// <summary>
    /// Records a real hit on the victim this frame, so the same shooter's round is not
    /// also credited to him as a near miss.
    /// </summary>
    internal static void NoteHit(Agent victim, Agent shooter)
    { if (victim is not null && shooter is not null) HitFrame[H(victim)] = (Godot.Engine.GetProcessFrames(), H(shooter)); }

    private static void Segment(Projectile p, int round, Vector3 a, Vector3 b, bool impact = false)
    {
        try
        {
            Segments++;
            Agent? shooter = (p.Launcher as Weapon)?.Wielder ?? p.Launcher as Agent;
            if (shooter is null || shooter.Faction is null) return;
            Map? map = shooter.Map ?? World.Active?.ActiveMap;
            FactionManager? fm = World.Active?.FactionManager;
            if (map is null || fm is null) return;

            // Living agents are listed once per frame and broad-phase'd to the
            // segment's box plus a margin before the distance math.
            ulong frame = Godot.Engine.GetProcessFrames();
            if (frame != _pawnsFrame)
            {
                _pawns = map.GetSpawnedEntities<Agent>()
                    .Where(x => !x.IsDeadOrDowned).ToList();
                _pawnsFrame = frame;
            }
            int sh = H(shooter);
            float minX = Math.Min(a.X, b.X) - 2.5f, maxX = Math.Max(a.X, b.X) + 2.5f;
            float minZ = Math.Min(a.Z, b.Z) - 2.5f, maxZ = Math.Max(a.Z, b.Z) + 2.5f;
            foreach (Agent t in _pawns)
            {
                if (t == shooter) continue;
                Vector3 pos = t.PositionWorld;
                if (pos.X < minX || pos.X > maxX || pos.Z < minZ || pos.Z > maxZ) continue;
                if (t.Faction is null) continue; // no faction → no hostility test
                double chest = NearMissPolicy.ChestHeight;
                try { if (t.Posture?.GetCurrentPosture() is { } ps) chest = 0.7 + 0.4 * ps.BlendValue; }
                catch { /* posture read optional */ }
                if (t.Faction == shooter.Faction)
                {
                    // Same side: one row per (round,target), as a hit or a close call.
                    var (fd, ftt) = NearMissPolicy.Closest(a.X, a.Y, a.Z, b.X, b.Y, b.Z, pos.X, pos.Y + chest, pos.Z);
                    if (ftt <= 0 || ftt >= 1 || fd > 1.0) continue;
                    bool contact = impact && fd < NearMissPolicy.BodyRadius;
                    if (!FriendlyCredited.Add((round, contact ? ~H(t) : H(t)))) continue;
                    if (FriendlyCredited.Count > 4000) FriendlyCredited.Clear();
                    if (contact)
                    {
                        FireLanes.FriendlyHits++;
                        if (FireLanes.FriendlyHits <= 50) CombatCoreMod.Log(
                            $"Fire lanes: friendly round — {shooter.ShortNameOrLabel}'s shot ended on {t.ShortNameOrLabel}");
                    }
                    else FireLanes.FriendlyCloseCalls++;
                    continue;
                }
                if (fm.GetRelationship(shooter.Faction, t.Faction) != FactionRelationship.Enemy) continue; // only enemies are suppressed
                var (d, tt) = NearMissPolicy.Closest(a.X, a.Y, a.Z, b.X, b.Y, b.Z, pos.X, pos.Y + chest, pos.Z);
                if (!NearMissPolicy.IsNearMiss(d, tt)) continue;
                if (HitFrame.TryGetValue(H(t), out var hf) && frame - hf.Item1 <= 2 && hf.Item2 == sh) continue; // a real hit from this shooter just landed on this body
                if (!Credited.Add((round, H(t)))) continue;
                if (Credited.Count > 4000) Credited.Clear();
                float damage = p.ProjectileDec?.Damage ?? 20f;
                double intensity = NearMissPolicy.Intensity(d, damage);
                Fight.Suppression.Add(t, intensity);
                Fight.MarkUnderFire(t);
                Count++;
                foreach (Action<object, object, double, double> cb in Fight.NearMissListeners.ToArray())
                    try { cb(t, shooter, intensity, d); } catch { /* a listener never breaks the round */ }
                if (Count <= LogFirst)
                    CombatCoreMod.Log(
                        $"near miss: {t.ShortNameOrLabel} by {shooter.ShortNameOrLabel}, {d:0.00} m, intensity {intensity:0.00} → suppression {Fight.Suppression.ValueOf(t):0} ({Fight.LevelOf(t)})"
                        + (Count == LogFirst ? " — further near misses counted, not logged" : ""));
            }
            if (HitFrame.Count > 500) HitFrame.Clear();
        }
        catch (Exception ex) { CombatCoreMod.Log($"near-miss check failed: {ex.Message}"); }
    }

    /// <summary>Friendly fire is the player's incident, not the target's suppression.</summary>
    private static readonly HashSet<(int, int)> FriendlyCredited = new();
}
