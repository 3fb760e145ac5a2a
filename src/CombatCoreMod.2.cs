using System;
using System.Collections.Generic;
using System.Linq;
using RenriMex.NativeKit;
using Ascent.Core;
using Ascent.Entities;
using Ascent.UI;

namespace AshCombatCore
{
    /// <summary>
    /// Combat Core — combat behaviours the game has not got, run at the AI's own decision
    /// points: Drafted for the pawns the colony drafts, NPC for everyone else, Civil for the
    /// colony's undrafted pawns. Other mods reach it through the published surface.
    /// </summary>
    public static class CombatCoreMod
    {
        public const string ModId = "renrimex.combatcore";
        public const string CapabilityOwner = "renrimex.combat";   // the shared combat surface
        public const string CapabilityName = "core";
        public const int CapabilityVersion = 1;
        private static readonly object Gate = new object();
        private const string AppliedKey = "renrimex.combatcore.applied";
        internal static IModHost2 Host;
        internal static readonly Registry Registry = new Registry();
        private static readonly List<KeyValuePair<string, Func<object, Dictionary<string, object>>>> TrainingSources =
            new List<KeyValuePair<string, Func<object, Dictionary<string, object>>>>();
        // DEV (ashcombatcore.npctier): every non-colony pawn no training source describes
        // reads as one of these tiers, so a scratch band can be deliberately mixed of them.
        internal static readonly TrainingTier[] DevNpcTiers = ReadDevNpcTiers();
        private static bool _nearConnected;

        public static void ApplyAll(string route)
        {
            Start(new NativeHost(ModId, route, Log, "Combat Core"));
        }

        public static void StartFromLoader(Dictionary<string, object> spec)
        {
            Start(new DelegateHost(spec, Log));
        }

        public static void Start(IModHost2 host)
        {
            lock (Gate)
            {
                var already = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
                if (already != null) { if (already != host.Route) Log($"already started through the {already}; the copy loaded through the {host.Route} stands down."); return; }
                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }
            try
            {
                Host = host;
                PublishSurface();

                host.OnGameTick(Perf.Timed("WorldScope.FrameTick", WorldScope.FrameTick));
                host.OnGameTick(Perf.Timed("NearMiss.Scan", NearMiss.Scan));
                host.OnGameTick(Perf.Timed("Peek.FrameTick", Peek.FrameTick));
                host.OnGameTick(Perf.Timed("Flank.FrameTick", Flank.FrameTick));
                Targeting.Install();
                ShotGuard.Install();
                host.OnGameTick(Perf.Timed("Targeting.FrameTick", Targeting.FrameTick));
                if (Targeting.Off) Log("target priority OFF (ashcombatcore.nopriority present): the game's nearest-target rule");
                host.OnGameTick(Perf.Timed("FireLanes.FrameTick", FireLanes.FrameTick));
                host.OnGameTick(Perf.Timed("FireDiscipline.FrameTick", FireDiscipline.FrameTick));
                if (FireDiscipline.Off) Log("fire discipline OFF (ashcombatcore.nofiredisc present)");
                // sightings: the registry that feeds the target, watching on hold, no invented step
                Sightings.Install();
                host.OnGameTick(Perf.Timed("Sightings.FrameTick", Sightings.FrameTick));
                if (Sightings.Off) Log("sightings OFF (ashcombatcore.nosight present): no board feed, no watching, no step");
                host.OnGameTick(Perf.Timed("Overwatch.FrameTick", Overwatch.FrameTick));
                if (Overwatch.Off) Log("overwatch OFF (ashcombatcore.nooverwatch present): only the player's order, nearest target");

                // the wounded give ground
                Registry.Register(new Behaviour { Id = "core.wounded_fall_back", Owner = ModId, Anchor = Anchor.Drafted, Priority = 110, Sides = Side.Colony, Decide = Wounded.Decide });
                Registry.Register(new Behaviour { Id = "core.wounded_fall_back.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 110, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Wounded.DecideNpc });
                if (Wounded.Off) Log("wounded fall back OFF (ashcombatcore.nowounded present)");
                host.OnGameTick(Perf.Timed("Wounded.FrameTick", Wounded.FrameTick));
                // surrender and capture: who is out of it, who gathers them
                if (Surrender.Off) Log("surrender OFF (ashcombatcore.nosurrender present)");
                host.OnGameTick(Perf.Timed("Surrender.FrameTick", Surrender.FrameTick));
                // break off melee
                Registry.Register(new Behaviour { Id = "core.break_off_melee", Owner = ModId, Anchor = Anchor.Drafted, Priority = 109, Sides = Side.Colony, Decide = MeleeBreak.Decide });
                Registry.Register(new Behaviour { Id = "core.break_off_melee.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 109, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = MeleeBreak.DecideNpc });
                if (MeleeBreak.Off) Log("melee break-off OFF (ashcombatcore.nomeleebreak present)");
                host.OnGameTick(Perf.Timed("MeleeBreak.FrameTick", MeleeBreak.FrameTick));
                // the escort: just under search and clear
                Registry.Register(new Behaviour { Id = "core.escort", Owner = ModId, Anchor = Anchor.Drafted, Priority = 86, Sides = Side.Colony, Decide = Escort.Decide });
                Registry.Register(new Behaviour { Id = "core.escort.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 86, Sides = Side.Ally | Side.Neutral, Decide = Escort.Decide });
                if (Escort.Off) Log("escort OFF (ashcombatcore.noescort present)");
                host.OnGameTick(Perf.Timed("Escort.FrameTick", Escort.FrameTick));
                host.OnGameTick(Perf.Timed("Choke.FrameTick", Choke.FrameTick));
                host.OnGameTick(Perf.Timed("Choke.HoldTick", Choke.HoldTick));
                host.OnGameTick(Perf.Timed("DevBuild.FrameTick", DevBuild.FrameTick));
                // search and clear: over the chokepoint hold, under flanking
                Registry.Register(new Behaviour { Id = "core.search_and_clear", Owner = ModId, Anchor = Anchor.Drafted, Priority = 87, Sides = Side.Colony, Decide = Search.Decide });
                Registry.Register(new Behaviour { Id = "core.search_and_clear.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 87, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Search.Decide });
                if (Search.Off) Log("search and clear OFF (ashcombatcore.nosearch present)");
                host.OnGameTick(Perf.Timed("Search.FrameTick", Search.FrameTick));
                // the chokepoint hold
                Registry.Register(new Behaviour { Id = "core.hold_chokepoint", Owner = ModId, Anchor = Anchor.Drafted, Priority = 81, Sides = Side.Colony, Decide = Choke.Decide });
                Registry.Register(new Behaviour { Id = "core.hold_chokepoint.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 81, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Choke.Decide });
                if (Choke.Off) Log("hold the chokepoint OFF (ashcombatcore.nochoke present)");
                // ammunition sense
                Registry.Register(new Behaviour { Id = "core.ammo_sense", Owner = ModId, Anchor = Anchor.Drafted, Priority = 105, Sides = Side.Colony, Decide = Ammo.Decide });
                Registry.Register(new Behaviour { Id = "core.ammo_sense.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 105, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Ammo.DecideNpc });
                if (Ammo.Off) Log("ammunition sense OFF (ashcombatcore.noammo present)");
                if (DevNpcTiers != null) Log("DEV: pawns nobody describes (NPCs) are " + string.Join("/", DevNpcTiers) + " (ashcombatcore.npctier present)");
                host.OnGameTick(Perf.Timed("Ammo.FrameTick", Ammo.FrameTick));
                host.OnGameTick(Perf.Timed("NpcPosture.FrameTick", NpcPosture.FrameTick));
                host.OnGameTick(Perf.Timed("BestRange.FrameTick", BestRange.FrameTick));

                // gunfire alert: above taking shelter, so a shot's witnesses are warned first
                Registry.Register(new Behaviour { Id = "core.gunfire_alert", Owner = ModId, Anchor = Anchor.Civil, Priority = 100, Sides = Side.Colony, Decide = Gunfire.Decide });
                Registry.Register(new Behaviour { Id = "core.gunfire_alert.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 120, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Gunfire.Decide });
                // the fight feeds the alert: every near miss is a shot heard
                Fight.NearMissListeners.Add((victim, shooter, _, __) =>
                {
                    if (shooter is Agent s && victim is Agent v) Gunfire.Shot(s, s.PositionWorld, v);
                });
                host.OnGameTick(Perf.Timed("Gunfire.FrameTick", Gunfire.FrameTick));
                Registry.Register(new Behaviour { Id = "core.take_shelter", Owner = ModId, Anchor = Anchor.Civil, Priority = 98, Sides = Side.Colony, Decide = Shelter.Decide });
                Registry.Register(new Behaviour { Id = "core.take_shelter.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 118, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Shelter.Decide });
                host.OnGameTick(Perf.Timed("Shelter.FrameTick", Shelter.FrameTick));

                // tactical depth: raid plans and the fighting withdrawal
                Registry.Register(new Behaviour { Id = "core.raid_plans", Owner = ModId, Anchor = Anchor.Npc, Priority = 20, Sides = Side.Hostile, Decide = Raids.Decide });
                host.OnGameTick(Perf.Timed("Raids.FrameTick", Raids.FrameTick));
                Registry.Register(new Behaviour { Id = "core.fighting_withdrawal", Owner = ModId, Anchor = Anchor.Drafted, Priority = 108, Sides = Side.Colony, Decide = Withdrawal.Decide });
                Registry.Register(new Behaviour { Id = "core.fighting_withdrawal.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 108, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Withdrawal.Decide });
                host.OnGameTick(Perf.Timed("Withdrawal.FrameTick", Withdrawal.FrameTick));

                // pursuit
                Registry.Register(new Behaviour { Id = "core.pursuit", Owner = ModId, Anchor = Anchor.Drafted, Priority = 60, Sides = Side.Colony, Decide = Pursuit.Decide });
                Registry.Register(new Behaviour { Id = "core.pursuit.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 60, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Pursuit.Decide });
                host.OnGameTick(Perf.Timed("Pursuit.FrameTick", Pursuit.FrameTick));

                // covering the downed
                Registry.Register(new Behaviour { Id = "core.cover_downed", Owner = ModId, Anchor = Anchor.Drafted, Priority = 85, Sides = Side.Colony, Decide = CoverDowned.Decide });
                Registry.Register(new Behaviour { Id = "core.cover_downed.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 85, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = CoverDowned.Decide });
                host.OnGameTick(Perf.Timed("CoverDowned.FrameTick", CoverDowned.FrameTick));
                if (CoverDowned.Off) Log("cover the downed OFF (ashcombatcore.nocoverdowned present)");
                // the drag to safety
                Registry.Register(new Behaviour { Id = "core.drag", Owner = ModId, Anchor = Anchor.Drafted, Priority = 106, Sides = Side.Colony, Decide = Drag.Decide });
                Registry.Register(new Behaviour { Id = "core.drag.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 106, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Drag.Decide });
                host.OnGameTick(Perf.Timed("Drag.FrameTick", Drag.FrameTick));
                if (Drag.Off) Log("drag to safety OFF (ashcombatcore.nodrag present)");
                Registry.Register(new Behaviour { Id = "core.combat_medic", Owner = ModId, Anchor = Anchor.Drafted, Priority = 84, Sides = Side.Colony, Decide = CombatMedic.Decide });
                Registry.Register(new Behaviour { Id = "core.combat_medic.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 84, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = CombatMedic.Decide });
                host.OnGameTick(Perf.Timed("CombatMedic.FrameTick", CombatMedic.FrameTick));
                CombatMedic.Started();

                // regrouping
                Registry.Register(new Behaviour { Id = "core.regroup", Owner = ModId, Anchor = Anchor.Drafted, Priority = 82, Sides = Side.Colony, Decide = Regroup.Decide });
                Registry.Register(new Behaviour { Id = "core.regroup.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 82, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Regroup.Decide });
                host.OnGameTick(Perf.Timed("Regroup.FrameTick", Regroup.FrameTick));
                Regroup.Started_();
                // the guard post
                Registry.Register(new Behaviour { Id = "core.guard_post", Owner = ModId, Anchor = Anchor.Drafted, Priority = 83, Sides = Side.Colony, Decide = GuardPost.Decide });
                Registry.Register(new Behaviour { Id = "core.guard_post.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 83, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = GuardPost.Decide });
                Registry.Register(new Behaviour { Id = "core.guard_post.hold", Owner = ModId, Anchor = Anchor.Npc, Priority = 65, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = GuardPost.DecideHold });
                host.OnGameTick(Perf.Timed("GuardPost.FrameTick", GuardPost.FrameTick));
                GuardPost.Started();
                // the flanking move
                Registry.Register(new Behaviour { Id = "core.flanking", Owner = ModId, Anchor = Anchor.Drafted, Priority = 88, Sides = Side.Colony, Decide = Flanking.Decide });
                Registry.Register(new Behaviour { Id = "core.flanking.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 88, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Flanking.Decide });
                host.OnGameTick(Perf.Timed("Flanking.FrameTick", Flanking.FrameTick));
                Flanking.Started_();
                host.OnGameTick(Perf.Timed("Suppressive.FrameTick", Suppressive.FrameTick));
                Suppressive.Started();
                // the patrol
                Registry.Register(new Behaviour { Id = "core.patrol", Owner = ModId, Anchor = Anchor.Drafted, Priority = 25, Sides = Side.Colony, Decide = Patrol.Decide });
                Registry.Register(new Behaviour { Id = "core.patrol.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 25, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Patrol.Decide });
                host.OnGameTick(Perf.Timed("Patrol.FrameTick", Patrol.FrameTick));
                Patrol.Started();
                if (Pursuit.Off) Log("pursuit OFF (ashcombatcore.nopursuit present)");
                Pursuit.LogDev();

                // pace: how fast, stamped each frame
                host.OnGameTick(Perf.Timed("Pace.FrameTick", Pace.FrameTick));
                if (Pace.Off) Log("pace OFF (ashcombatcore.nopace present)");
                if (Withdrawal.Off) Log("fighting withdrawal OFF (ashcombatcore.nowithdrawal present)");
                if (Withdrawal.NoAutoAdvance) Log("raid advances by bounds OFF (ashcombatcore.noadvance present): only on a mod's order");
                if (Raids.Off) Log("raid plans OFF (ashcombatcore.noraids present)");
                Raids.Started();
                if (Shelter.Off) Log("take shelter OFF (ashcombatcore.noshelter present)");
                if (Gunfire.Off) Log("gunfire alert OFF (ashcombatcore.nogunfire present)");

                // seek cover
                Registry.Register(new Behaviour { Id = "core.seek_cover", Owner = ModId, Anchor = Anchor.Drafted, Priority = 100, Sides = Side.Colony, Decide = SeekCover.Decide });
                // fire lanes
                Registry.Register(new Behaviour { Id = "core.fire_lanes", Owner = ModId, Anchor = Anchor.Drafted, Priority = 90, Sides = Side.Colony, Decide = FireLanes.Decide });
                Registry.Register(new Behaviour { Id = "core.fire_lanes.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 90, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = FireLanes.Decide });
                // reacquire
                Registry.Register(new Behaviour { Id = "core.reacquire", Owner = ModId, Anchor = Anchor.Drafted, Priority = 80, Sides = Side.Colony, Decide = Sightings.Decide });
                // best range
                Registry.Register(new Behaviour { Id = "core.bestrange", Owner = ModId, Anchor = Anchor.Drafted, Priority = 70, Sides = Side.Colony, Decide = BestRange.Decide });
                Registry.Register(new Behaviour { Id = "core.bestrange.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 70, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = BestRange.Decide });
                if (BestRange.Off) Log("best range OFF (ashcombatcore.norange present): pawns fight from where the game leaves them");
                // overwatch and reacquisition for the others
                Registry.Register(new Behaviour { Id = "core.overwatch.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 75, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Overwatch.Decide });
                Registry.Register(new Behaviour { Id = "core.reacquire.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 80, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = Sightings.Decide });
                if (FireLanes.Off) Log("fire lanes OFF (ashcombatcore.nolanes present): no hold, no shift; friendly fire still counted");
                Registry.Register(new Behaviour { Id = "core.seek_cover.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 100, Sides = Side.Ally | Side.Neutral | Side.Hostile, Decide = SeekCover.DecideNpc });

                host.ScheduleEvery(30, () =>
                {
                    if (!Injector.Done)
                    {
                        if (Injector.TryInject(Log))
                        {
                            Diagnostics.LogForeignPatches(Log);
                            try { var d = Dec.Database<AlertDec>.Get("AshCombatCoreGunfireNearby"); Log(d == null ? "⚠ gunfire alert: the AlertDec did not load (Dec/ or Decs/GunfireAlert.xml) — no colony alert" : "gunfire alert: AlertDec loaded, worker " + (d.Worker?.GetType().FullName ?? "MISSING")); } catch (Exception ex) { Log("gunfire alert dec check failed: " + ex.Message); }
                            try { var d = Dec.Database<AlertDec>.Get("AshCombatCoreTakingShelter"); Log(d == null ? "⚠ shelter alert: the AlertDec did not load (Dec/ or Decs/ShelterAlert.xml) — no colony alert" : "shelter alert: AlertDec loaded, worker " + (d.Worker?.GetType().FullName ?? "MISSING")); } catch (Exception ex) { Log("shelter alert dec check failed: " + ex.Message); }
                        }
                    }
                    if (!_nearConnected) ConnectMentalStates();
                    Fight.Tick();
                });
                host.AddDevCommand("Combat Core", "Report: anchors, behaviours, counters", () => Log(Report()));
                host.AddDevCommand("Combat Core", "Probe: log the first pawns each anchor decides for", Probe.Toggle);
                host.AddDevCommand("Combat Core", "Seek Cover: log every decision (toggle)", () =>
                {
                    SeekCover.Debug = !SeekCover.Debug;
                    Log("Seek Cover debug " + (SeekCover.Debug ? "on" : "off"));
                });
                host.AddDevCommand("Combat Core", "Report: other mods' patches on the decision step", () => Diagnostics.LogForeignPatches(Log));
                Log($"Combat Core started through the {host.Route}: surface {CapabilityOwner}/{CapabilityName}@{CapabilityVersion}.");
            }
            catch (Exception ex) { Log("could not start: " + ex); }
        }

        private static void PublishSurface()
        {
            var api = new Dictionary<string, object>
            {
                ["Register"] = (Func<Dictionary<string, object>, string>)RegisterFromSpec,
                ["Unregister"] = (Func<string, string, bool>)((id, owner) => Registry.Unregister(id, owner)),
                ["SideOf"] = (Func<object, string>)(p => (p is Agent a) ? Game.SideOf(a).ToString() : null),
                ["TrainingOf"] = (Func<object, Dictionary<string, object>>)(p => { var t = TrainingOf(p); return new Dictionary<string, object> { ["tier"] = t.Tier.ToString(), ["discipline"] = t.Discipline, ["pinned"] = t.Pinned, ["shaken"] = t.Shaken, ["source"] = t.Source }; }),
                ["AddTrainingSource"] = (Action<string, Func<object, Dictionary<string, object>>>)AddTrainingSource,
                ["Near"] = (Func<object, float, IEnumerable<object>>)Game.Near,
                ["Report"] = (Func<string>)Report,
                ["SetRaidPlan"] = (Func<object, string, string>)Raids.SetPlan,
                ["RaidPlanOf"] = (Func<object, string>)Raids.PlanOf,
                ["Withdraw"] = (Func<object, double[], string>)Withdrawal.Withdraw,
                ["Withdrawing"] = (Func<object, bool>)(p => Withdrawal.Withdrawing(p as Agent)),
                ["Advance"] = (Func<object, double[], string>)Withdrawal.Advance,
                ["Advancing"] = (Func<object, bool>)(p => Withdrawal.InAdvance(p as Agent)),
                ["Press"] = (Func<object, double[], string>)Withdrawal.Press,
                ["Charge"] = (Func<object, double[], string>)Withdrawal.Charge,
                ["Flank"] = (Func<object, object, string>)Flanking.Order,
                ["Flanking"] = (Func<object, bool>)(p => Flanking.Has(p as Agent)),
                ["Suppress"] = (Func<object, object, double, string>)Suppressive.Order,
                ["Suppressing"] = (Func<object, bool>)(p => Suppressive.Has(p as Agent)),
                ["Patrol"] = (Func<object, double[], string>)Patrol.Order,
                ["EndPatrol"] = (Action<object>)Patrol.StandDown,
                ["Patrolling"] = (Func<object, bool>)(p => Patrol.Has(p as Agent)),
                ["Pursuing"] = (Func<object, bool>)(p => Pursuit.Has(p as Agent)),
                ["Regroup"] = (Func<object, double[], string>)Regroup.Order,
                ["Regrouping"] = (Func<object, bool>)(p => Regroup.Has(p as Agent)),
                ["Guard"] = (Func<object, double[], double, string>)GuardPost.Order,
                ["StandDown"] = (Action<object>)GuardPost.StandDown,
                ["Guarding"] = (Func<object, bool>)(p => GuardPost.Posted(p as Agent)),
                ["Escort"] = (Func<object, object, string>)Escort.Order,
                ["EndEscort"] = (Action<object>)Escort.EndFor,
                ["Escorting"] = (Func<object, bool>)(p => Escort.Has(p as Agent)),
                ["Clear"] = (Func<object, double[], string>)Search.Order,
                ["EndClear"] = (Action<object>)Search.EndFor,
                ["Clearing"] = (Func<object, bool>)(p => Search.Has(p as Agent)),
                ["HoldFire"] = (Func<object, double, string>)FireDiscipline.HoldFire,
                ["ReleaseFire"] = (Action<object>)FireDiscipline.ReleaseFire,
                ["HoldingFire"] = (Func<object, bool>)(p => FireDiscipline.Holding(p as Agent)),
                ["CoreJobOf"] = (Func<object, string>)(p => JobOf(p as Agent)),
                // the suppression the core keeps per pawn, and the hits that raise it
                ["SuppressionOf"] = (Func<object, double>)(p => Fight.Suppression.ValueOf(p)),
                ["SuppressionLevelOf"] = (Func<object, string>)(p => Fight.LevelOf(p).ToString()),
                ["AddSuppression"] = (Func<object, double, double>)((p, i) => Fight.Suppression.Add(p, i)),
                ["ClearSuppression"] = (Func<object, double>)(p => Fight.Suppression.Clear(p)),
                ["NoteHit"] = (Action<object, object, double>)Fight.NoteHit,
                // the shock of witnessed hits, and the subscriptions for other mods
                ["MoraleShockOf"] = (Func<object, double>)(p => Fight.Shock.Value(p)),
                ["OnNearMiss"] = (Action<Action<object, object, double, double>>)(l => { if (l != null) Fight.NearMissListeners.Add(l); }),
                ["OnCaughtInOpen"] = (Action<Action<object, double, double>>)(l => { if (l != null) Fight.CaughtListeners.Add(l); }),
                ["OnRally"] = (Action<Action<object, object, double>>)(l => { if (l != null) Wounded.RallyListeners.Add(l); }),
                ["AddPlacementSource"] = (Action<string, Func<object, Dictionary<string, object>>>)AddPlacementSource,
                // the spine's own cover probe, for the mods that want the same answer
                ["CoverTiles"] = (Func<object, int, List<Dictionary<string, object>>>)((p, r) =>
                {
                    var res = new List<Dictionary<string, object>>();
                    if (!(p is Agent mover)) return res;
                    foreach (var c in Fight.CoverCandidatesNear(mover, Fight.ThreatsNear(mover, 3, 80), r > 0 ? r : 7, null))
                    {
                        res.Add(new Dictionary<string, object> { ["x"] = c.At.X, ["y"] = c.At.Y, ["z"] = c.At.Z,
                            ["standing"] = c.HiddenStanding, ["crouched"] = c.HiddenCrouched, ["prone"] = c.HiddenProne });
                    }
                    return res;
                }),
                ["SeenStandingAt"] = (Func<object, double, double, double, bool>)((p, x, y, z) =>
                    p is Agent a && Fight.SeenAt(a, Fight.ThreatsNear(a, 3, 80), new Godot.Vector3((float)x, (float)y, (float)z), PostureTypeOf.Standing)),
                ["PeekCounts"] = (Func<string>)(() => $"rises {Peek.Rises} (leans {Peek.Leans}), shots {Peek.ShotsFired}, dropped early {Peek.Aborted}"),
                // where the spots land: the lean offsets rejected, counted, and the reason
                ["LeanSurvey"] = (Func<object, double, string>)((p, m) =>
                {
                    if (!(p is Agent a)) return "not a pawn";
                    string levels = m < 0.5 ? "[levels] " + Fight.LevelCensus(a, 7) + " || [spot] " + Peek.Spot(a) + " || " : "";
                    return levels + Peek.LeanSurvey(a, (float)m);
                }),
                ["SetCoverDebug"] = (Action<bool>)(on => { SeekCover.Debug = on; Log("Seek Cover debug " + (on ? "on" : "off")); }),
            };
            Shared.Publish(CapabilityOwner, CapabilityName, CapabilityVersion, () => api);
        }

        // One place the raw spec becomes a behaviour, whichever route delivered the mod.
        internal static string RegisterFromSpec(Dictionary<string, object> spec)
        {
            string Str(string k) => spec.TryGetValue(k, out var v) ? v as string : null;
            if (spec == null) return "no spec";
            var rawAnchor = (Str("anchor") ?? "").Trim().ToLowerInvariant();
            Anchor anchor;
            switch (rawAnchor)
            {
                case "npc": anchor = Anchor.Npc; break;
                case "drafted": anchor = Anchor.Drafted; break;
                case "civil": anchor = Anchor.Civil; break;
                default: return (Str("id") ?? "?") + ": unknown anchor '" + rawAnchor + "'";
            }
            int priority = 0;
            if (spec.TryGetValue("priority", out var pv) && pv != null) { try { priority = Convert.ToInt32(pv); } catch { } }
            // the sides arrive as a list or as one string of words; an unreadable side is nobody's count
            var b = new Behaviour
            {
                Id = Str("id"),
                Owner = Str("owner") ?? "unknown",
                Anchor = anchor,
                Priority = priority,
                Sides = Sides.Parse(spec.TryGetValue("sides", out var svv)
                    ? (svv as IEnumerable<string> ?? (svv as string)?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    : null),
                Decide = spec.TryGetValue("decide", out var df) ? df as Func<object, object> : null,
            };
            var sideError = Registry.Register(b);
            Log(sideError == null ? $"registered {b.Id} ({b.Owner}) at {b.Anchor}, priority {b.Priority}, sides {b.Sides}" : "refused a registration: " + sideError);
            return sideError;
        }

        private static void AddTrainingSource(string owner, Func<object, Dictionary<string, object>> source)
        {
            if (source == null) return;
            lock (TrainingSources)
            {
                TrainingSources.RemoveAll(kv => kv.Key == owner);
                TrainingSources.Add(new KeyValuePair<string, Func<object, Dictionary<string, object>>>(owner ?? "unknown", source));
            }
            Log("training source added: " + owner);
        }

        private static void AddPlacementSource(string owner, Func<object, Dictionary<string, object>> source)
        {
            if (source == null) return;
            lock (Fight.PlacementSources)
            {
                Fight.PlacementSources.RemoveAll(kv => kv.Key == owner);
                Fight.PlacementSources.Add(new KeyValuePair<string, Func<object, Dictionary<string, object>>>(owner ?? "unknown", source));
            }
            Log("placement source added: " + owner);
        }

        /// <summary>Which of the core's orders a pawn is under, or null: "wounded" is the
        /// fall-back, the rest the order's own name.</summary>
        internal static string JobOf(Agent a)
        {
            if (a == null) return null;
            if (Surrender.Out(a)) return "surrendered";
            if (Wounded.IsRouting(a)) return "rout";
            if (Wounded.HoldsBack(a)) return "wounded";
            if (MeleeBreak.Has(a)) return "break off";
            if (Search.Has(a)) return "clear";
            if (Escort.Has(a)) return "escort";
            if (Choke.Has(a)) return "hold choke";
            if (Withdrawal.Withdrawing(a)) return "withdraw";
            if (Withdrawal.InAdvance(a)) return "advance";
            if (Flanking.Has(a)) return "flank";
            if (Suppressive.Has(a)) return "suppress";
            if (Patrol.Has(a)) return "patrol";
            if (GuardPost.Posted(a) || GuardPost.Returning(a)) return "guard";
            if (Regroup.Has(a)) return "regroup";
            if (Pursuit.Has(a)) return "pursue";
            if (Drag.Has(a)) return "drag";
            if (CombatMedic.Has(a)) return "medic";
            if (CoverDowned.Has(a)) return "cover downed";
            return null;
        }

        /// <summary>What the pawn is trained to: the first source that answers, else the default.</summary>
        internal static Training TrainingOf(object pawn)
        {
            KeyValuePair<string, Func<object, Dictionary<string, object>>>[] snapshot;
            lock (TrainingSources) snapshot = TrainingSources.ToArray();
            foreach (var kv in snapshot)
            {
                try
                {
                    if (Training.TryFrom(kv.Value(pawn), kv.Key, out var training)) return training;
                }
                catch (Exception ex) { Log("training source " + kv.Key + " threw: " + ex.Message); }
            }
            var t = Training.Default;
            // DEV: seeded NPCs may read as a mix of tiers, without leaking
            // a tier to the colony's pawns.
            if (DevNpcTiers != null && pawn is Agent np && Game.SideOf(np) != Side.Colony)
            {
                t.Tier = DevNpcTiers[(int)((uint)((np.ShortNameOrLabel ?? "").GetHashCode()) % (uint)DevNpcTiers.Length)];
                t.Source = "dev npc tier";
            }
            // a veteran or better leads, with the reach his rank earns
            if (t.Tier >= TrainingTier.Veteran) { t.Officer = true; t.Captaincy = t.Tier == TrainingTier.Elite ? 12 : 6; }
            return t;
        }

        private static TrainingTier[] ReadDevNpcTiers()
        {
            try
            {
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.npctier");
                if (!System.IO.File.Exists(path)) return null;
                var parsed = System.IO.File.ReadAllText(path).Split(new[] { ',', ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => { return Enum.TryParse(x.Trim(), true, out TrainingTier t) ? t : (TrainingTier?)null; })
                    .Where(t => t.HasValue).Select(t => t.Value).ToArray();
                return parsed.Length > 0 ? parsed : null;
            }
            catch { return null; }
        }

        private static void ConnectMentalStates()
        {
            // Mental States' panic spread asks the core who is near; a failed attempt is not retried.
            try
            {
                if (Host == null || !Host.TryQuery<Dictionary<string, object>>("renrimex.mind", "mental-state", 1, out var ms) || ms == null) return;
                if (ms.TryGetValue("SetNearSource", out var setNear) && setNear is Action<Func<object, float, IEnumerable<object>>> connect)
                {
                    connect(Game.Near);
                    _nearConnected = true;
                    Log("connected to Mental States: its panic spread now asks the core who is near");
                }
            }
            catch (Exception ex)
            {
                Log("Mental States connection skipped: " + ex.Message);
                _nearConnected = true;
            }
        }

        /// <summary>The readout: anchors, behaviours and their counters, and whether anything is disabled.</summary>
        internal static string Report()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Combat Core — injected: ").Append(Injector.Done ? string.Join("; ", Injector.Trees) : "not yet").Append('\n');
            foreach (Anchor anchor in Enum.GetValues(typeof(Anchor)))
            {
                sb.Append("  ").Append(anchor).Append(": reached ")
                    .Append(Game.Reach(anchor)).Append(" time(s), node errors ").Append(Game.NodeErrors(anchor)).Append('\n');
                foreach (var b in Registry.For(anchor))
                {
                    sb.Append("    ").Append(b.Priority).Append("  ").Append(b.Id).Append(" (").Append(b.Owner).Append(") sides ").Append(b.Sides)
                        .Append(b.Enabled ? "" : " [OFF]").Append(" — checked ").Append(b.Checked)
                        .Append(", fired ").Append(b.Fired).Append(", errors ").Append(b.Errors)
                        .Append(b.LastError != null ? " (last: " + b.LastError + ")" : "").Append('\n');
                }
            }
            int sources;
            lock (TrainingSources) sources = TrainingSources.Count;
            sb.Append("  near misses: ").Append(NearMiss.Count).Append(" from ").Append(NearMiss.Launches)
                .Append(" rounds (").Append(NearMiss.Segments).Append(" segments); suppressed now: ")
                .Append(Fight.Suppression.Count).Append("; NPC cover moves: ").Append(SeekCover.NpcMoves).Append('\n');
            sb.Append("  training sources: ").Append(sources)
                .Append("; Mental States near-source: ").Append(_nearConnected ? "connected" : "not connected");
            return sb.ToString();
        }

        internal static void Log(string m)
        {
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.log"), DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); } catch { }
        }
    }
}
