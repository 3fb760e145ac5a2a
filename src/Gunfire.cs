using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace AshCombatCore;

/// When a round goes off, the agents in earshot hear it. An agent that is not
/// already in the fight freezes for a moment, then either faces the shot or takes
/// shelter, and goes back to its work once it has been quiet for long enough.
internal static class Gunfire
{
    internal const string Id = "core.gunfire_alert";

    private sealed class Alert
    {
        public double Since;          // when this one began — for the measurement
        public double Last;           // sim seconds of the most recent shot
        public double ReactAt;        // the freeze ends here
        public Vector3 Origin;        // where the round landed, for the look
        public Agent Shooter;
        public GunfireRules.Reaction Reaction;
        public bool Reacted;
        public bool Asked;            // one re-think at ReactAt
        public Ascent.AI.Task Hold;   // the sitting task it asked for, if it is still the one it has
    }

    internal static readonly bool Off = System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.nogunfire"));

    private static readonly Dictionary<Agent, Alert> Alerts = new();
    private static readonly Random Roll = new();

    // --- measurement ---------------------------------------------------------

    internal static long Heard, Froze, Faced, ToShelter, Ended, Joined;
    internal static long BoardContacts; // hostiles an alerted agent first put on its chart through the board

    /// When the colony last heard a shot, and where that round landed.
    internal static double ColonyHeardAt = double.NegativeInfinity;
    internal static Vector3 ColonyOrigin;

    private static readonly Dictionary<string, long> WhyNot = new();
    private static double _lastTick = 0;

    private static void Why(string k) => WhyNot[k] = WhyNot.GetValueOrDefault(k) + 1;

    /// Who is it, to a reader of the log: outsiders get their side next to the name.
    private static string Who(Agent a) =>
        ReferenceEquals(a.Faction, FactionDecOf.Player) ? a.ShortNameOrLabel : $"{a.ShortNameOrLabel} ({Game.SideOf(a)})";

    private static bool Hostile(Agent a, Agent b)
    {
        try { return !ReferenceEquals(a.Faction, b.Faction) && World.Active.FactionManager.IsRelationshipHostile(a.Faction, b.Faction); }
        catch { return false; }
    }

    private static bool HasGun(Agent a)
    {
        try { var w = a.Inventory?.PrimaryWeapon; return w != null && w.WeaponDec.IsRanged; }
        catch { return false; }
    }

    /// Treating a patient who is still bleeding is a reason not to react to a shot.
    internal static bool TreatingABleeder(Agent a)
    {
        try { return a?.ActiveTask is TaskTendInjuries t && t.Patient?.Health is ComplexHealthTracker h && h.BleedRate > 0f; }
        catch { return false; }
    }

    /// Hungry: a person whose food need has run low, the game's own mark for going to eat.
    internal static bool Hungry(Agent a)
    {
        try { return a is Human h && h.Needs?.Food?.IsLow == true; }
        catch { return false; }
    }

    private static string InTheFight(Agent a)
    {
        if (TreatingABleeder(a)) return "treating a casualty who is bleeding";
        if (a.Attack is { IsAttacking: true, IsFinished: false }) return "shooting";
        if (Fight.RecentlyUnderFire(a)) return "under fire";
        if (ReferenceEquals(a.Faction, FactionDecOf.Player) && a.Combat is { IsDrafted: true })
            return "drafted";
        try
        {
            if (a.Group != null && a.Group.KnownEnemies.Count > 0) return "its group knows its enemies";
        }
        catch { }
        if (Wounded.HoldsBack(a)) return "fell back wounded";
        return null;
    }

    /// A round has just gone off. Every spawned human in earshot hears it — or,
    /// when `only` is given, just that agent, wherever it stands.
    internal static void Shot(Agent shooter, Vector3 origin, Agent? only = null)
    {
        if (Off || shooter == null) return;
        try
        {
            // The shooter's map, falling back to the active one.
            var map = shooter.Map ?? World.Active?.ActiveMap;
            if (map == null) return;
            var now = Game.Now() / 100.0;
            var target = Targeting.TargetOf(shooter);        // who he is shooting AT
            IEnumerable<Human> listeners = only == null
                ? map.GetSpawnedEntities<Human>()
                : only is Human one ? new[] { one } : Array.Empty<Human>();
            foreach (var h in listeners)
            {
                if (ReferenceEquals(h, shooter) || h.IsDeadOrDowned || h.Faction == null)
                    continue;

                if (only == null && !GunfireRules.InEarshot(Math.Sqrt(h.PositionWorld.DistanceSquaredTo(origin)))) continue;
                bool sameFaction = ReferenceEquals(h.Faction, shooter.Faction);
                bool hostile = Hostile(h, shooter);

                if (!GunfireRules.Alarming(sameFaction, target != null, target is Human, hostile))
                    continue;

                Shelter.Heard(h, shooter, origin);

                if (Alerts.TryGetValue(h, out var alert))
                {
                    alert.Last = now;
                    alert.Origin = origin;       // where THE LAST round landed
                    alert.Shooter = shooter;
                    continue;
                }

                // Why it does NOT react to what it hears: already in the fight,
                // or in a mental state of its own.
                var held = InTheFight(h);
                if (held != null) { Why(held); continue; }
                try
                {
                    if (h.Mental != null && h.Mental.InMentalState) { Why("in a mental state"); continue; }
                }
                catch { }

                var tr = CombatCoreMod.TrainingOf(h);
                var freeze = GunfireRules.FreezeS(tr.Tier, Roll.NextDouble());
                alert = new Alert
                {
                    Since = now, Last = now, ReactAt = now + freeze, Origin = origin, Shooter = shooter,
                    Reaction = GunfireRules.For(HasGun(h)),
                };
                Alerts[h] = alert;
                Heard++;
                if (freeze > 0) Froze++;

                // A hostile shooter goes on the listener's board.
                if (hostile)
                {
                    try { Flank.BoardOf(h).See(shooter, origin.X, origin.Y, origin.Z, now, h, false); BoardContacts++; }
                    catch { }
                }
                if (Heard <= 100)
                    CombatCoreMod.Log($"Gunfire: {Who(h)} ({tr.Tier}) hears {(only != null ? "a round land close" : "a shot")} {Math.Sqrt(h.PositionWorld.DistanceSquaredTo(origin)):0} m away " +
                        $"({shooter.ShortNameOrLabel}{(target != null ? " at " + target.ShortNameOrLabel : "")}) while {h.ActiveTask?.InfoReadoutString ?? "idle"} — {(freeze > 0 ? $"freezes {freeze:0.0}s, then " : "")}{(alert.Reaction == GunfireRules.Reaction.Face ? "faces it" : "takes shelter")}");
            }
        }
        catch (Exception ex) { CombatCoreMod.Log("gunfire hear failed: " + ex.Message); }
    }

    /// Every time the agent is asked what to do, this is asked too: while the
    /// freeze lasts, and afterwards for an agent that faces the shot, the answer
    /// is to hold where it is.
    internal static object Decide(object pawn)
    {
        if (Off || pawn is not Agent a || !Alerts.TryGetValue(a, out var alert)) return null;
        try
        {
            var now = Game.Now() / 100.0;
            // The listening window lapsed, or the fight found them after all.
            if (GunfireRules.Over(now - alert.Last) || InTheFight(a) != null) return null;

            // The freeze.
            if (now < alert.ReactAt) return alert.Hold = NpcPosture.HoldTask(a);

            if (!alert.Reacted) { alert.Reacted = true; if (alert.Reaction == GunfireRules.Reaction.Face) Faced++; else ToShelter++; }
            if (alert.Reaction == GunfireRules.Reaction.Shelter) return null;
            return alert.Hold = NpcPosture.HoldTask(a);
        }
        catch (Exception ex)
        {
            CombatCoreMod.Log("gunfire decide failed: " + ex.Message);
            return null;
        }
    }

    /// Ends alerts that have gone quiet or turned into a fight, re-thinks an agent
    /// once its freeze is over, and turns those who face the shot toward it.
    internal static void FrameTick()
    {
        if (ColonyHeardAt > Game.Now() / 100.0) ColonyHeardAt = double.NegativeInfinity;   // the clock went back: a new world, or none
        if (Off || Alerts.Count == 0) return;
        try
        {
            var now = Game.Now() / 100.0;
            // At most once every tenth of a sim second.
            if (now - _lastTick < 0.1 && now >= _lastTick) return;
            _lastTick = now;
            foreach (var kv in Alerts.ToList())
            {
                var h = kv.Key;
                var alert = kv.Value;
                if (h == null || h.IsDeadOrDowned || !h.IsSpawned)
                {
                    Alerts.Remove(h!);
                    continue;
                }

                if (ReferenceEquals(h.Faction, FactionDecOf.Player))
                {
                    ColonyHeardAt = Math.Max(ColonyHeardAt, alert.Last);
                    if (alert.Last == ColonyHeardAt) ColonyOrigin = alert.Origin;
                }

                var held = InTheFight(h);
                if (GunfireRules.Over(now - alert.Last) || held != null)
                {
                    Alerts.Remove(h);
                    if (held != null) Joined++; else Ended++;

                    // Only if it still HAS the hold: re-planning somebody still
                    // working says nothing.
                    if (alert.Hold is not null && ReferenceEquals(h.ActiveTask, alert.Hold))
                        try { h.RefreshActiveTask(); } catch { }
                    if (Ended + Joined <= 100)
                    {
                        var outcome = held == null
                            ? $"Gunfire: {Who(h)}: quiet for {GunfireRules.AlertS:0}s — back to {(h.Group != null ? "its group's plan" : "work")} after {(now - alert.Since):0}s"
                            : $"Gunfire: {Who(h)} joins the fight ({held}) — the alert is over for it";
                        CombatCoreMod.Log(outcome);
                    }
                    continue;
                }

                if (!alert.Asked || (!alert.Reacted && now >= alert.ReactAt))
                {
                    alert.Asked = true;
                    try { h.RefreshActiveTask(); }
                    catch (Exception ex) { CombatCoreMod.Log("gunfire re-think of " + h.ShortNameOrLabel + " failed: " + ex.Message); }
                }

                if (alert.Reacted && alert.Reaction == GunfireRules.Reaction.Face && alert.Hold != null && ReferenceEquals(h.ActiveTask, alert.Hold))
                    Flank.TurnToward(h, alert.Origin, 1.0);
            }
        }
        catch (Exception ex) { CombatCoreMod.Log("gunfire tick failed: " + ex.Message); }
    }

    /// Whether this agent is still listening after a shot.
    internal static bool Listening(Agent a) => a != null && Alerts.ContainsKey(a);

    /// Is the colony reacting to a shot right now: the last shot it heard is
    /// still within the listening window and one of its own is still alerted.
    internal static bool ColonyAlert =>
        !Off && !GunfireRules.Over(Game.Now() / 100.0 - ColonyHeardAt)
        && Alerts.Keys.Any(a => ReferenceEquals(a.Faction, FactionDecOf.Player));

    internal static string Report() => $"gunfire{(Off ? " (OFF)" : "")}: heard {Heard} (froze first {Froze}) faced {Faced} " +
        $"to take shelter {ToShelter} back to work {Ended} joined the fight {Joined} board contacts {BoardContacts} listening now {Alerts.Count} " +
        $"[{(WhyNot.Count == 0 ? "-" : string.Join(", ", WhyNot.Select(kv => kv.Key + " " + kv.Value)))}]";
}

public class GunfireAlertWorker : AlertWorker
{
    public override bool ShouldDisplay()
    {
        try { return AshCombatCore.Gunfire.ColonyAlert; }
        catch { return false; }
    }

    public override void OnClick()
    {
        try
        {
            // Point the camera back at the round.
            Ascent.Maps.CameraManager.OverridePositionAndRotation(Gunfire.ColonyOrigin, null, null, false);
        }
        catch (Exception ex) { CombatCoreMod.Log("gunfire alert: camera failed: " + ex.Message); }
    }
}
