/*
 * Starts the combat core once per process and wires its modules into the host and the game.
 * ApplyAll and StartFromLoader only build a host for Start, which claims a process-wide mark,
 * publishes a dictionary of plain delegates for other mods, hands each module's per-frame pass to
 * the host and registers ranked behaviours for the Drafted, Civil and Npc anchors. A recurring
 * cadence then injects into the game's decision trees, checks the alert decs once, retries the
 * link to the mind capability and ticks Fight. Training answers come first from other mods'
 * ordered sources, and Report and Log write diagnostics to a file in the temp directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using RenriMex.NativeKit;
using Ascent.Entities;

namespace AshCombatCore
{
    // Combat core. Not an API, not a library -- the thing the mods are waiting
    // for. It decides what each pawn does with the body it has: keep them in
    // the rank, give back ground they cannot hold rather than trade them away
    // so many at a time, take cover before the first round rather than after
    // it, gather the ones the barrel knocked flat, fall back hurt instead of
    // staying to die. Everything the colony does the same way is one behaviour
    // in one list on the anchor the game already keeps, so the rules agree and
    // two mods cannot break the same rule in different tempers -- the line the
    // whole RenriMex platform is written to.
    public static class CombatCoreMod
    {
        /// <summary>
        /// Stamped as Owner on every core behaviour row and given to NativeHost as the host
        /// identity, so core rows can be told apart from rows other mods register through
        /// RegisterFromSpec.
        /// </summary>
        public const string ModId           = "renrimex.combatcore";
        /// <summary>
        /// Owner, name and version together form the key PublishSurface publishes the surface
        /// under; the same three appear in the start-up log line.
        /// </summary>
        public const string CapabilityOwner = "renrimex.combat";
        public const string CapabilityName  = "core";
        public const int    CapabilityVersion = 1;
        /// <summary>
        /// Key of the process-wide mark Start sets. It lives in AppDomain data rather than a static
        /// field, so a copy of this assembly loaded through another route sees the same mark.
        /// </summary>
        private const string AppliedKey     = "renrimex.combatcore.applied";

        /// <summary>
        /// Set by Start before anything else runs. ConnectMentalStates returns early while it is
        /// still null.
        /// </summary>
        internal static IModHost2 Host;
        /// <summary>
        /// Guards the read-then-write of the applied mark, so two Start calls in this loaded copy
        /// cannot both find it empty.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// True once the near query was handed to the mind capability, or once the attempt threw.
        /// While it is false the cadence calls ConnectMentalStates on every run, and Report prints
        /// its state.
        /// </summary>
        private static bool _nearConnected;
        /// <summary>
        /// Read once during type initialisation, so the tier file must be on disk before the class
        /// is first touched; later edits have no effect. Null keeps the dev tier path in TrainingOf
        /// off.
        /// </summary>
        internal static readonly TrainingTier[] DevNpcTiers = ReadDevNpcTiers();

        /// <summary>
        /// One registry holds both the core's rows and those other mods add through the surface.
        /// Report walks it anchor by anchor.
        /// </summary>
        internal static readonly Registry Registry = new Registry();
        /// <summary>
        /// The order here is the order TrainingOf asks in, and the first source that answers wins.
        /// The list is always locked on itself, both when a source is added and when it is read.
        /// </summary>
        private static readonly List<KeyValuePair<string, Func<object, Dictionary<string, object>>>> TrainingSources
            = new List<KeyValuePair<string, Func<object, Dictionary<string, object>>>>();

        /// <summary>
        /// Every start-up route ends in Start. This one builds a NativeHost from the route with Log
        /// as its logger.
        /// </summary>
        public static void ApplyAll(string route)
        {
            Start(new NativeHost(ModId, route, Log, "Combat Core"));
        }

        /// <summary>
        /// The loader route: the spec dictionary goes to a DelegateHost, and the mark in Start
        /// decides whether this copy runs at all.
        /// </summary>
        public static void StartFromLoader(Dictionary<string, object> spec)
        {
            Start(new DelegateHost(spec, Log));
        }

        /// <summary>
        /// Order matters here. The mark is claimed first, then Host and the surface, then per-frame
        /// passes and behaviour rows, then the cadence and dev commands. A throw anywhere after the
        /// mark stops everything after it, while what was already handed to the host stays.
        /// </summary>
        public static void Start(IModHost2 host)
        {
            lock (Gate)
            {
                // Any string here means some route has already started the core in this process.
                // The later caller returns at once, whatever route it came through.
                if (AppDomain.CurrentDomain.GetData(AppliedKey) is string already)
                {
                    // Only a different route is logged; the same route starting twice returns
                    // silently.
                    if (already != host.Route)
                        Log($"already started through the {already}; the copy loaded through the {host.Route} stands down.");
                    return;
                }
                // The mark is set before any wiring. A start that throws later still counts as
                // done, and no other route tries again in this process.
                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }
            try
            {
                // Host is stored before the surface goes out, because surface members and the
                // cadence reach it through the static field.
                Host = host;
                // The surface is published before any pass runs. Its closures read the module
                // statics only when a caller invokes them, so early publication depends on no
                // later step.
                PublishSurface();
                // Each per-frame pass goes to the host wrapped by Perf.Timed under its own label.
                // The same label shape runs through the whole method, one per module pass.
                host.OnGameTick(Perf.Timed("WorldScope.FrameTick", WorldScope.FrameTick));
                // The world closing releases what was stood up for it: the
                // placement and medic registries would otherwise outlive it.
                host.Subscribe("WorldClosed", _ =>
                {
                    // A failure in the release is logged and goes no further, so closing a world
                    // can never throw out of this handler.
                    try { WorldScope.Reset("the world closed"); }
                    catch (Exception ex) { Log("world scope: release at the menu failed: " + ex.Message); }
                });
                host.OnGameTick(Perf.Timed("NearMiss.Scan", NearMiss.Scan));
                host.OnGameTick(Perf.Timed("Peek.FrameTick", Peek.FrameTick));
                host.OnGameTick(Perf.Timed("Flank.FrameTick", Flank.FrameTick));
                Targeting.Install();
                MedicPose.Install();
                ShotGuard.Install();
                EmptyGun.Install();
                host.OnGameTick(Perf.Timed("EmptyGun.Diag", EmptyGun.Diag));
                host.OnGameTick(Perf.Timed("Targeting.FrameTick", Targeting.FrameTick));
                // The pass above was handed to the host whether or not Off is set. Here the flag
                // is only reported, once, in the log.
                if (Targeting.Off)
                    Log("target priority OFF (ashcombatcore.nopriority present): the game's nearest-target rule");
                host.OnGameTick(Perf.Timed("FireLanes.FrameTick", FireLanes.FrameTick));
                host.OnGameTick(Perf.Timed("FireDiscipline.FrameTick", FireDiscipline.FrameTick));
                if (FireDiscipline.Off)
                    Log("fire discipline OFF (ashcombatcore.nofiredisc present)");
                Sightings.Install();
                host.OnGameTick(Perf.Timed("Sightings.FrameTick", Sightings.FrameTick));
                if (Sightings.Off)
                    Log("sightings OFF (ashcombatcore.nosight present): no board feed, no watching, no step");
                host.OnGameTick(Perf.Timed("Overwatch.FrameTick", Overwatch.FrameTick));
                if (Overwatch.Off)
                    Log("overwatch OFF (ashcombatcore.nooverwatch present): only the player's order, nearest target");

                // The order everything after it stands down to: a pawn who is
                // going to die (or has given) fights no more, asked or not.
                Registry.Register(new Behaviour { Id = "core.wounded_fall_back", Owner = ModId, Anchor = Anchor.Drafted, Priority = 110, Sides = Side.Colony,
                    Decide = Wounded.Decide });
                // Each Drafted row has an Npc twin at the same priority. The Drafted rows cover
                // only the colony's own pawns, while the Npc rows cover allies, neutrals and
                // hostiles; some twins use a separate NPC decision.
                Registry.Register(new Behaviour { Id = "core.wounded_fall_back.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 110, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Wounded.DecideNpc });
                if (Wounded.Off)
                    Log("wounded fall back OFF (ashcombatcore.nowounded present)");
                host.OnGameTick(Perf.Timed("Wounded.FrameTick", Wounded.FrameTick));
                // Surrender rides the same pass, before compulsion is read.
                if (Surrender.Off)
                    Log("surrender OFF (ashcombatcore.nosurrender present)");
                // Surrender.FrameTick is handed over right after Wounded.FrameTick, the pass the
                // comment above ties it to.
                host.OnGameTick(Perf.Timed("Surrender.FrameTick", Surrender.FrameTick));
                // Below the retreats more urgent than contact, above the fight:
                // a striker dragged back by the wrist while still wanting in.
                Registry.Register(new Behaviour { Id = "core.break_off_melee", Owner = ModId, Anchor = Anchor.Drafted, Priority = 109, Sides = Side.Colony,
                    Decide = MeleeBreak.Decide });
                Registry.Register(new Behaviour { Id = "core.break_off_melee.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 109, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = MeleeBreak.DecideNpc });
                if (MeleeBreak.Off)
                    Log("melee break-off OFF (ashcombatcore.nomeleebreak present)");
                host.OnGameTick(Perf.Timed("MeleeBreak.FrameTick", MeleeBreak.FrameTick));
                // Chosen before the ground is taken: a pawn who can close on
                // a fight they choose is not standing in the way of one.
                Registry.Register(new Behaviour { Id = "core.escort", Owner = ModId, Anchor = Anchor.Drafted, Priority = 86, Sides = Side.Colony,
                    Decide = Escort.Decide });
                // Unlike its neighbours, the NPC escort row leaves Hostile out, so hostile pawns
                // never take this behaviour. Both rows share one Decide.
                Registry.Register(new Behaviour { Id = "core.escort.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 86, Sides = Side.Ally | Side.Neutral,
                    Decide = Escort.Decide });
                if (Escort.Off)
                    Log("escort OFF (ashcombatcore.noescort present)");
                host.OnGameTick(Perf.Timed("Escort.FrameTick", Escort.FrameTick));
                host.OnGameTick(Perf.Timed("Choke.FrameTick", Choke.FrameTick));
                host.OnGameTick(Perf.Timed("Choke.HoldTick", Choke.HoldTick));
                // DevBuild has a per-frame pass but no behaviour row or Off flag of its own in
                // this method.
                host.OnGameTick(Perf.Timed("DevBuild.FrameTick", DevBuild.FrameTick));
                // The holding half of the map drill: sweeping the named area
                // and holding it once clear, one order, compulsion-gated.
                Registry.Register(new Behaviour { Id = "core.search_and_clear", Owner = ModId, Anchor = Anchor.Drafted, Priority = 87, Sides = Side.Colony,
                    Decide = Search.Decide });
                // Search uses one Decide for both anchors and tells colony from NPC pawns, if at
                // all, inside it.
                Registry.Register(new Behaviour { Id = "core.search_and_clear.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 87, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Search.Decide });
                if (Search.Off)
                    Log("search and clear OFF (ashcombatcore.nosearch present)");
                host.OnGameTick(Perf.Timed("Search.FrameTick", Search.FrameTick));
                // Above "stay at the post" in drafted, below the fire steps --
                // the lane's own state wins a pawn already on it.
                Registry.Register(new Behaviour { Id = "core.hold_chokepoint", Owner = ModId, Anchor = Anchor.Drafted, Priority = 81, Sides = Side.Colony,
                    Decide = Choke.Decide });
                Registry.Register(new Behaviour { Id = "core.hold_chokepoint.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 81, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Choke.Decide });
                if (Choke.Off)
                    Log("hold the chokepoint OFF (ashcombatcore.nochoke present)");
                // "I am out" is a fact the settled band above it (falling back
                // hurt, leaving with your wound): running dry is not an excuse
                // made, so it waits below those -- but above fire lanes,
                // retreat and the rest, which named a direction to a pawn who
                // no longer held anything to fire with.
                Registry.Register(new Behaviour { Id = "core.ammo_sense", Owner = ModId, Anchor = Anchor.Drafted, Priority = 105, Sides = Side.Colony,
                    Decide = Ammo.Decide });
                // At 105 this row sits under drag (106), fighting withdrawal (108), melee
                // break-off (109) and wounded fall back (110), and over seek cover (100) and fire
                // lanes (90), on both anchors.
                Registry.Register(new Behaviour { Id = "core.ammo_sense.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 105, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Ammo.DecideNpc });
                if (Ammo.Off)
                    Log("ammunition sense OFF (ashcombatcore.noammo present)");
                // Dev toggle: the pawns nobody describes take the tiers the
                // ashcombatcore.npctier file names, comma or space separated.
                if (DevNpcTiers != null)
                    Log("DEV: pawns nobody describes (NPCs) are " + string.Join("/", DevNpcTiers) + " (ashcombatcore.npctier present)");
                host.OnGameTick(Perf.Timed("Ammo.FrameTick", Ammo.FrameTick));
                host.OnGameTick(Perf.Timed("NpcPosture.FrameTick", NpcPosture.FrameTick));
                host.OnGameTick(Perf.Timed("BestRange.FrameTick", BestRange.FrameTick));
                // The colony reacts to the gun going off anywhere in it, giver
                // named or not.
                Registry.Register(new Behaviour { Id = "core.gunfire_alert", Owner = ModId, Anchor = Anchor.Civil, Priority = 100, Sides = Side.Colony,
                    Decide = Gunfire.Decide });
                // The NPC gunfire row, at 120, is the highest NPC priority registered here. The
                // Civil one sits at 100 in its own, much shorter, table.
                Registry.Register(new Behaviour { Id = "core.gunfire_alert.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 120, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Gunfire.Decide });
                // Gunfire says WHERE it is; the NPC baseline steps toward it.
                Fight.NearMissListeners.Add((victim, shooter, closeness, approach) =>
                {
                    // It acts only when both shooter and victim are Agents. The shooter's world
                    // position at the moment of the miss becomes the place the gunfire came from.
                    if (!(shooter is Agent s) || !(victim is Agent v)) return;
                    Gunfire.Shot(s, s.PositionWorld, v);
                });
                host.OnGameTick(Perf.Timed("Gunfire.FrameTick", Gunfire.FrameTick));
                // Stance has only a Civil row, with no NPC twin, at 99 between gunfire alert (100)
                // and take shelter (98).
                Registry.Register(new Behaviour { Id = "core.stance", Owner = ModId, Anchor = Anchor.Civil, Priority = 99, Sides = Side.Colony,
                    Decide = Stance.Decide });
                if (Stance.Off)
                    Log("stance OFF (ashcombatcore.nostance present): every colonist neutral");
                Registry.Register(new Behaviour { Id = "core.take_shelter", Owner = ModId, Anchor = Anchor.Civil, Priority = 98, Sides = Side.Colony,
                    Decide = Shelter.Decide });
                // NPC shelter, at 118, comes second only to NPC gunfire (120). The colony version
                // sits at 98 in the Civil table.
                Registry.Register(new Behaviour { Id = "core.take_shelter.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 118, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Shelter.Decide });
                host.OnGameTick(Perf.Timed("Shelter.FrameTick", Shelter.FrameTick));
                // Raid plans apply only to hostiles and, at 20, are the lowest NPC row, so any
                // other NPC behaviour that decides for a raider comes first.
                Registry.Register(new Behaviour { Id = "core.raid_plans", Owner = ModId, Anchor = Anchor.Npc, Priority = 20, Sides = Side.Hostile,
                    Decide = Raids.Decide });
                host.OnGameTick(Perf.Timed("Raids.FrameTick", Raids.FrameTick));
                Registry.Register(new Behaviour { Id = "core.fighting_withdrawal", Owner = ModId, Anchor = Anchor.Drafted, Priority = 108, Sides = Side.Colony,
                    Decide = Withdrawal.Decide });
                Registry.Register(new Behaviour { Id = "core.fighting_withdrawal.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 108, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Withdrawal.Decide });
                host.OnGameTick(Perf.Timed("Withdrawal.FrameTick", Withdrawal.FrameTick));
                Registry.Register(new Behaviour { Id = "core.pursuit", Owner = ModId, Anchor = Anchor.Drafted, Priority = 60, Sides = Side.Colony,
                    Decide = Pursuit.Decide });
                Registry.Register(new Behaviour { Id = "core.pursuit.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 60, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Pursuit.Decide });
                host.OnGameTick(Perf.Timed("Pursuit.FrameTick", Pursuit.FrameTick));
                Registry.Register(new Behaviour { Id = "core.cover_downed", Owner = ModId, Anchor = Anchor.Drafted, Priority = 85, Sides = Side.Colony,
                    Decide = CoverDowned.Decide });
                Registry.Register(new Behaviour { Id = "core.cover_downed.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 85, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = CoverDowned.Decide });
                host.OnGameTick(Perf.Timed("CoverDowned.FrameTick", CoverDowned.FrameTick));
                if (CoverDowned.Off)
                    Log("cover the downed OFF (ashcombatcore.nocoverdowned present)");
                // Ground the game leaves to the wound pass: a pawn sitting
                // above the bleed-out cutoff is beyond the kit's reach, so
                // someone uninjured carries them out -- compulsion-gated.
                Registry.Register(new Behaviour { Id = "core.drag", Owner = ModId, Anchor = Anchor.Drafted, Priority = 106, Sides = Side.Colony,
                    Decide = Drag.Decide });
                Registry.Register(new Behaviour { Id = "core.drag.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 106, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Drag.Decide });
                host.OnGameTick(Perf.Timed("Drag.FrameTick", Drag.FrameTick));
                DragAnim.Install();
                if (Drag.Off)
                    Log("drag to safety OFF (ashcombatcore.nodrag present)");
                // Stopping the bleed stays with who has the kit (the game's
                // wound-person order): below it, above loitering.
                Registry.Register(new Behaviour { Id = "core.combat_medic", Owner = ModId, Anchor = Anchor.Drafted, Priority = 84, Sides = Side.Colony,
                    Decide = CombatMedic.Decide });
                Registry.Register(new Behaviour { Id = "core.combat_medic.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 84, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = CombatMedic.Decide });
                MedicDuty.Install();
                host.OnGameTick(Perf.Timed("MedicDuty.FrameTick", MedicDuty.FrameTick));
                host.OnGameTick(Perf.Timed("CombatMedic.FrameTick", CombatMedic.FrameTick));
                // Started is called after both of CombatMedic's passes and MedicDuty's install
                // have been handed over.
                CombatMedic.Started();
                // The wound itself: a downed pawn at the bleed-out cutoff
                // drags themselves off it, shot or not -- below the kit's
                // "bind him where he lies", above every combat order.
                Registry.Register(new Behaviour { Id = "core.bleed_halt", Owner = ModId, Anchor = Anchor.Drafted, Priority = 92, Sides = Side.Colony,
                    Decide = BleedHalt.Decide });
                host.OnGameTick(Perf.Timed("BleedHalt.FrameTick", BleedHalt.FrameTick));
                if (BleedHalt.Off)
                    Log("bleed halt OFF (ashcombatcore.nobleedhalt present)");
                // The reassemble row: above everything that stops applying
                // (its own idle requirement), below the wounded retreats.
                Registry.Register(new Behaviour { Id = "core.regroup", Owner = ModId, Anchor = Anchor.Drafted, Priority = 82, Sides = Side.Colony,
                    Decide = Regroup.Decide });
                Registry.Register(new Behaviour { Id = "core.regroup.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 82, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Regroup.Decide });
                host.OnGameTick(Perf.Timed("Regroup.FrameTick", Regroup.FrameTick));
                Regroup.Started();
                // Standing orders: above "keep the ground" (their own rows),
                // below everything the engagement itself demands.
                Registry.Register(new Behaviour { Id = "core.guard_post", Owner = ModId, Anchor = Anchor.Drafted, Priority = 83, Sides = Side.Colony,
                    Decide = GuardPost.Decide });
                Registry.Register(new Behaviour { Id = "core.guard_post.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 83, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = GuardPost.Decide });
                // A second NPC-only guard row at 65, below best range (70) and above pursuit (60),
                // with a decision separate from the posting row at 83.
                Registry.Register(new Behaviour { Id = "core.guard_post.hold", Owner = ModId, Anchor = Anchor.Npc, Priority = 65, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = GuardPost.DecideHold });
                host.OnGameTick(Perf.Timed("GuardPost.FrameTick", GuardPost.FrameTick));
                GuardPost.Started();
                Registry.Register(new Behaviour { Id = "core.flanking", Owner = ModId, Anchor = Anchor.Drafted, Priority = 88, Sides = Side.Colony,
                    Decide = Flanking.Decide });
                Registry.Register(new Behaviour { Id = "core.flanking.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 88, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Flanking.Decide });
                host.OnGameTick(Perf.Timed("Flanking.FrameTick", Flanking.FrameTick));
                Flanking.Started();
                // No decision of its own: its shoot override reads the
                // bearing the game aims with, so it rides the same pass.
                host.OnGameTick(Perf.Timed("Suppressive.FrameTick", Suppressive.FrameTick));
                Suppressive.Started();
                Registry.Register(new Behaviour { Id = "core.patrol", Owner = ModId, Anchor = Anchor.Drafted, Priority = 25, Sides = Side.Colony,
                    Decide = Patrol.Decide });
                Registry.Register(new Behaviour { Id = "core.patrol.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 25, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Patrol.Decide });
                host.OnGameTick(Perf.Timed("Patrol.FrameTick", Patrol.FrameTick));
                Patrol.Started();
                if (Pursuit.Off)
                    Log("pursuit OFF (ashcombatcore.nopursuit present)");
                // LogSettings is left to Pursuit itself, unlike the other modules, whose Off flags are
                // reported here.
                Pursuit.LogSettings();
                host.OnGameTick(Perf.Timed("Pace.FrameTick", Pace.FrameTick));
                if (Pace.Off)
                    Log("pace OFF (ashcombatcore.nopace present)");
                if (Withdrawal.Off)
                    Log("fighting withdrawal OFF (ashcombatcore.nowithdrawal present)");
                if (Withdrawal.NoAutoAdvance)
                    Log("raid advances by bounds OFF (ashcombatcore.noadvance present): only on a mod's order");
                if (Raids.Off)
                    Log("raid plans OFF (ashcombatcore.noraids present)");
                // Raids.Started runs after its row and pass were handed over earlier in this
                // method.
                Raids.Started();
                if (Shelter.Off)
                    Log("take shelter OFF (ashcombatcore.noshelter present)");
                if (Gunfire.Off)
                    Log("gunfire alert OFF (ashcombatcore.nogunfire present)");
                // Anchors consult the registry down their own table, so the
                // three component roots keep their local priority order.
                Registry.Register(new Behaviour { Id = "core.seek_cover", Owner = ModId, Anchor = Anchor.Drafted, Priority = 100, Sides = Side.Colony,
                    Decide = SeekCover.Decide });
                // Drafted ladder as registered here: 110 wounded, 109 melee break-off, 108
                // withdrawal, 106 drag, 105 ammo, 100 seek cover, 92 bleed halt, 90 fire lanes, 88
                // flanking, 87 search, 86 escort, 85 cover downed, 84 medic, 83 guard post, 82
                // regroup, 81 choke, 80 reacquire, 70 best range, 60 pursuit, 25 patrol.
                Registry.Register(new Behaviour { Id = "core.fire_lanes", Owner = ModId, Anchor = Anchor.Drafted, Priority = 90, Sides = Side.Colony,
                    Decide = FireLanes.Decide });
                Registry.Register(new Behaviour { Id = "core.fire_lanes.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 90, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = FireLanes.Decide });
                Registry.Register(new Behaviour { Id = "core.reacquire", Owner = ModId, Anchor = Anchor.Drafted, Priority = 80, Sides = Side.Colony,
                    Decide = Sightings.Decide });
                Registry.Register(new Behaviour { Id = "core.bestrange", Owner = ModId, Anchor = Anchor.Drafted, Priority = 70, Sides = Side.Colony,
                    Decide = BestRange.Decide });
                Registry.Register(new Behaviour { Id = "core.answer_fire.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 79, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = AnswerFire.Decide });
                // A second near-miss listener: every miss reaches both Gunfire and AnswerFire.
                // This one passes both pawns on as Agent, without the type check the Gunfire
                // listener makes.
                Fight.NearMissListeners.Add((victim, shooter, _, __) =>
                    AnswerFire.Shot(victim as Agent, shooter as Agent));
                host.OnGameTick(Perf.Timed("AnswerFire.FrameTick", AnswerFire.FrameTick));
                if (AnswerFire.Off)
                    Log("answer fire OFF (ashcombatcore.noanswerfire present)");
                Registry.Register(new Behaviour { Id = "core.bestrange.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 70, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = BestRange.Decide });
                if (BestRange.Off)
                    Log("best range OFF (ashcombatcore.norange present): pawns fight from where the game leaves them");
                // NPC overwatch at 75 sits between answer fire (79) and best range (70). The
                // colony side gets no overwatch row here.
                Registry.Register(new Behaviour { Id = "core.overwatch.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 75, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Overwatch.Decide });
                Registry.Register(new Behaviour { Id = "core.reacquire.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 80, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = Sightings.Decide });
                if (FireLanes.Off)
                    Log("fire lanes OFF (ashcombatcore.nolanes present): no hold, no shift; friendly fire still counted");
                // The last row registered here, and the only NPC row using SeekCover.DecideNpc.
                // Its priority of 100, not its place in this list, is what ranks it.
                Registry.Register(new Behaviour { Id = "core.seek_cover.npc", Owner = ModId, Anchor = Anchor.Npc, Priority = 100, Sides = Side.Ally | Side.Neutral | Side.Hostile,
                    Decide = SeekCover.DecideNpc });

                // The cadence: once the anchors exist (any save loaded or
                // started), then the frame's work.
                host.ScheduleEvery(30, () =>
                {
                    // The cadence retries injection on every run until it succeeds. After that,
                    // Injector.Done short-circuits the test, so the diagnostics in this block run
                    // only once, on the run where injection succeeds.
                    if (!Injector.Done && Injector.TryInject(Log))
                    {
                        // Logs other mods' patches once at injection; the dev command below can
                        // repeat the report at any time.
                        Diagnostics.LogForeignPatches(Log);
                        // Once, on the frame the trees appear: is the AlertDec
                        // actually loaded, with its worker bound? A missing dec
                        // otherwise shows as a colonist falling silent with no
                        // visible cause.
                        try
                        {
                            // A missing dec comes back as null and is logged as a warning, and a
                            // present dec with no worker prints MISSING. Each lookup has its own
                            // try, so one throwing does not skip the other.
                            var g = Dec.Database<Ascent.UI.AlertDec>.Get("AshCombatCoreGunfireNearby");
                            Log(g == null
                                ? "⚠ gunfire alert: the AlertDec did not load (Dec/ or Decs/GunfireAlert.xml) — no colony alert"
                                : "gunfire alert: AlertDec loaded, worker " + (g.Worker?.GetType().FullName ?? "MISSING"));
                        }
                        catch (Exception ex) { Log("gunfire alert dec check failed: " + ex.Message); }
                        try
                        {
                            var s = Dec.Database<Ascent.UI.AlertDec>.Get("AshCombatCoreTakingShelter");
                            Log(s == null
                                ? "⚠ shelter alert: the AlertDec did not load (Dec/ or Decs/ShelterAlert.xml) — no colony alert"
                                : "shelter alert: AlertDec loaded, worker " + (s.Worker?.GetType().FullName ?? "MISSING"));
                        }
                        catch (Exception ex) { Log("shelter alert dec check failed: " + ex.Message); }
                    }
                    // Retried on every run until it connects or throws. A mod that publishes the
                    // mind capability late is still picked up.
                    if (!_nearConnected) ConnectMentalStates();
                    // Fight.Tick runs on every cadence run, even before injection has succeeded.
                    Fight.Tick();
                });
                // Dev commands go under one "Combat Core" heading. The seek-cover toggle flips the
                // same flag SetCoverDebug sets through the surface.
                host.AddDevCommand("Combat Core", "Report: anchors, behaviours, counters", () => Log(Report()));
                host.AddDevCommand("Combat Core", "Probe: log the first pawns each anchor decides for", Probe.Toggle);
                host.AddDevCommand("Combat Core", "Seek Cover: log every decision (toggle)", () =>
                {
                    SeekCover.Debug = !SeekCover.Debug;
                    Log("Seek Cover debug " + (SeekCover.Debug ? "on" : "off"));
                });
                host.AddDevCommand("Combat Core", "Report: other mods' patches on the decision step", () => Diagnostics.LogForeignPatches(Log));
                // This line is reached only when every step above returned without throwing.
                Log($"Combat Core started through the {host.Route}: surface {CapabilityOwner}/{CapabilityName}@{CapabilityVersion}.");
            }
            catch (Exception ex)
            {
                // Concatenating the exception logs its full text, stack included. Nothing is
                // rethrown, so a failed start never escapes into the host or loader.
                Log("could not start: " + ex);
            }
        }

        /// <summary>The cross-mod surface: one object, owner and capability
        /// name inside, every member an Actions-compatible closure.</summary>
        private static void PublishSurface()
        {
            // Every member is a Func or Action over object, string, bool and number types, so
            // callers need no reference to this assembly. Pawns arrive as object and are checked
            // or cast to Agent or Human inside each member.
            var surface = new Dictionary<string, object>
            {
                ["Register"]   = (Func<Dictionary<string, object>, string>)RegisterFromSpec,
                ["Unregister"] = (Func<string, string, bool>)((id, owner) => Registry.Unregister(id, owner)),
                ["SideOf"]     = (Func<object, string>)(p => p is Agent a ? Game.SideOf(a).ToString() : null),
                ["TrainingOf"] = (Func<object, Dictionary<string, object>>)(p =>
                {
                    // Training is flattened into plain values, with the tier as its enum name and
                    // the source as the name of whichever source answered.
                    var t = TrainingOf(p);
                    return new Dictionary<string, object>
                    {
                        ["tier"] = t.Tier.ToString(), ["discipline"] = t.Discipline, ["pinned"] = t.Pinned,
                        ["shaken"] = t.Shaken, ["source"] = t.Source
                    };
                }),
                ["AddTrainingSource"] = (Action<string, Func<object, Dictionary<string, object>>>)AddTrainingSource,
                ["Near"]       = (Func<object, float, IEnumerable<object>>)Game.Near,
                ["SeenByKnownEnemy"] = (Func<object, bool>)(p => Shelter.SeenByKnownEnemy(p as Agent)),
                ["Sheltering"] = (Func<object, bool>)(p => Shelter.Sheltering(p as Agent)),
                ["SetStance"]  = (Func<object, string, string>)Stance.Set,
                ["StanceOf"]   = (Func<object, string>)Stance.ResolvedOf,
                ["OwnStanceOf"] = (Func<object, string>)Stance.OwnOf,
                ["SetColonyStance"] = (Func<string, string>)Stance.SetColony,
                ["ColonyStance"] = (Func<string>)Stance.ColonyOf,
                ["Report"]     = (Func<string>)Report,
                ["SetRaidPlan"] = (Func<object, string, string>)Raids.SetPlan,
                ["RaidPlanOf"] = (Func<object, string>)Raids.PlanOf,
                ["Withdraw"]   = (Func<object, double[], string>)Withdrawal.Withdraw,
                ["Withdrawing"] = (Func<object, bool>)(p => Withdrawal.Withdrawing(p as Agent)),
                ["Advance"]    = (Func<object, double[], string>)Withdrawal.Advance,
                ["Advancing"]  = (Func<object, bool>)(p => Withdrawal.InAdvance(p as Agent)),
                ["Press"]      = (Func<object, double[], string>)Withdrawal.Press,
                ["Charge"]     = (Func<object, double[], string>)Withdrawal.Charge,
                ["Flank"]      = (Func<object, object, string>)Flanking.Order,
                ["Flanking"]   = (Func<object, bool>)(p => Flanking.Has(p as Agent)),
                ["Suppress"]   = (Func<object, object, double, string>)Suppressive.Order,
                ["Suppressing"] = (Func<object, bool>)(p => Suppressive.Has(p as Agent)),
                ["Patrol"]      = (Func<object, double[], string>)Patrol.Order,
                ["EndPatrol"]   = (Action<object>)Patrol.StandDown,
                ["Patrolling"]  = (Func<object, bool>)(p => Patrol.Has(p as Agent)),
                ["Pursuing"]    = (Func<object, bool>)(p => Pursuit.Has(p as Agent)),
                ["Regroup"]     = (Func<object, double[], string>)Regroup.Order,
                ["Regrouping"]  = (Func<object, bool>)(p => Regroup.Has(p as Agent)),
                ["Guard"]       = (Func<object, double[], double, string>)GuardPost.Order,
                ["StandDown"]   = (Action<object>)GuardPost.StandDown,
                ["Guarding"]    = (Func<object, bool>)(p => GuardPost.Posted(p as Agent)),
                ["Escort"]      = (Func<object, object, string>)Escort.Order,
                ["EndEscort"]   = (Action<object>)Escort.EndFor,
                ["Escorting"]   = (Func<object, bool>)(p => Escort.Has(p as Agent)),
                ["Clear"]       = (Func<object, double[], string>)Search.Order,
                ["EndClear"]    = (Action<object>)Search.EndFor,
                ["Clearing"]    = (Func<object, bool>)(p => Search.Has(p as Agent)),
                ["HoldFire"]    = (Func<object, double, string>)FireDiscipline.HoldFire,
                ["ReleaseFire"] = (Action<object>)FireDiscipline.ReleaseFire,
                ["HoldingFire"] = (Func<object, bool>)(p => FireDiscipline.Holding(p as Agent)),
                ["CoreJobOf"]   = (Func<object, string>)(p => JobOf(p as Agent)),
                ["AddMedicSource"] = (Action<string, Func<object, Dictionary<string, object>>>)MedicDuty.AddSource,
                ["AddRoleSource"] = (Action<string, Func<object, string>>)Roles.AddSource,
                ["SetTreatWounded"] = (Action<object, bool>)((p, on) => { if (p is Human h) MedicDuty.Set(h, on); }),
                ["SuppressionOf"]  = (Func<object, double>)(p => Fight.Suppression.ValueOf(p)),
                ["SuppressionLevelOf"] = (Func<object, string>)(p => Fight.LevelOf(p).ToString()),
                ["AddSuppression"] = (Func<object, double, double>)((p, i) => Fight.Suppression.Add(p, i)),
                ["ClearSuppression"] = (Func<object, double>)(p => Fight.Suppression.Clear(p)),
                ["NoteHit"]        = (Action<object, object, double>)Fight.NoteHit,
                ["MoraleShockOf"]  = (Func<object, double>)(p => Fight.Shock.Value(p)),
                ["OnNearMiss"]     = (Action<Action<object, object, double, double>>)(l => { if (l != null) Fight.NearMissListeners.Add(l); }),
                ["OnCaughtInOpen"] = (Action<Action<object, double, double>>)(l => { if (l != null) Fight.CaughtListeners.Add(l); }),
                ["OnRally"]        = (Action<Action<object, object, double>>)(l => { if (l != null) Wounded.RallyListeners.Add(l); }),
                ["AddPlacementSource"] = (Action<string, Func<object, Dictionary<string, object>>>)AddPlacementSource,
                ["CoverTiles"]     = (Func<object, int, List<Dictionary<string, object>>>)((p, r) =>
                {
                    // An empty list is also the answer for anything that is not an Agent.
                    var cand = new List<Dictionary<string, object>>();
                    if (!(p is Agent a)) return cand;
                    // A radius of zero or less falls back to 7. The threat query is the same call
                    // SeenStandingAt makes, so both members judge the pawn against the same
                    // threats.
                    foreach (var c in Fight.CoverCandidatesNear(a, Fight.ThreatsNear(a, 3, 80d), r > 0 ? r : Fight.CoverRadiusTiles, null))
                        cand.Add(new Dictionary<string, object>
                        {
                            ["x"] = c.At.X, ["y"] = c.At.Y, ["z"] = c.At.Z,
                            ["standing"] = c.HiddenStanding, ["crouched"] = c.HiddenCrouched,
                            ["prone"] = c.HiddenProne
                        });
                    // Each entry carries the tile's x, y and z and whether it hides a standing, a
                    // crouched or a prone pawn.
                    return cand;
                }),
                ["SeenStandingAt"] = (Func<object, double, double, double, bool>)((p, x, y, z) =>
                    p is Agent a && Fight.SeenAt(a, Fight.ThreatsNear(a, 3, 80d), new Vector3((float)x, (float)y, (float)z), PostureTypeOf.Standing)),
                ["PeekCounts"]    = (Func<string>)(() => $"rises {Peek.Rises} (leans {Peek.Leans}), shots {Peek.ShotsFired}, dropped early {Peek.Aborted}"),
                ["LeanSurvey"]    = (Func<object, double, string>)((p, m) =>
                {
                    // The m argument picks the detail. At m = 0.2 the level census and spot come
                    // first, then the lean survey at 0.2; at m = 1.0 only the lean survey is
                    // returned.
                    if (!(p is Agent a)) return "not a pawn";
                    return (m < 0.5 ? "[levels] " + Fight.LevelCensus(a, 7) + " || [spot] " + Peek.Spot(a) + " || " : "")
                        + Peek.LeanSurvey(a, (float)m);
                }),
                ["SetCoverDebug"] = (Action<bool>)(on => { SeekCover.Debug = on; Log("Seek Cover debug " + (on ? "on" : "off")); })
            };
            // The factory always returns the dictionary built above, so every caller shares the
            // same member instances.
            Shared.Publish(CapabilityOwner, CapabilityName, CapabilityVersion, () => surface);
        }

        /// <summary>Add a behaviour from a catalogue spec.</summary>
        internal static string RegisterFromSpec(Dictionary<string, object> spec)
        {
            // Str is only called after the null check below. A value that is present but not a
            // string reads as null.
            string Str(string k) => spec.TryGetValue(k, out var v) ? v as string : null;
            if (spec == null) return "no spec";
            // Anchor names are trimmed and matched case-insensitively: " Drafted " becomes
            // drafted. A missing anchor becomes "" and is refused as unknown anchor ''.
            var anchor = (Str("anchor") ?? "").Trim().ToLowerInvariant();
            Anchor a;
            switch (anchor)
            {
                case "npc":     a = Anchor.Npc; break;
                case "drafted": a = Anchor.Drafted; break;
                case "civil":   a = Anchor.Civil; break;
                // The refusal names the spec's id, or "?" when it has none, and the spec is not
                // registered.
                default:        return (Str("id") ?? "?") + ": unknown anchor '" + anchor + "'";
            }
            int priority = 0;
            if (spec.TryGetValue("priority", out var pv) && pv != null)
            {
                // Convert.ToInt32 takes numbers of any type and numeric strings. 2.5 rounds to 2
                // and 3.5 to 4, by round-half-to-even. Anything it cannot convert leaves the
                // priority at 0.
                try { priority = Convert.ToInt32(pv); } catch { }
            }
            IEnumerable<string> sides = null;
            if (spec.TryGetValue("sides", out var sv))
                sides = sv as IEnumerable<string> ?? (sv as string)?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var b = new Behaviour
            {
                Id = Str("id"), Owner = Str("owner") ?? "unknown",
                Anchor = a, Priority = priority,
                Sides = Sides.Parse(sides),
                Decide = spec.TryGetValue("decide", out var dv) ? dv as Func<object, object> : null
            };
            // Register returns null on success and the reason text on refusal. This method logs
            // either way and hands the same value back, so a null return means registered.
            var error = Registry.Register(b);
            Log(error == null ? $"registered {b.Id} ({b.Owner}) at {b.Anchor}, priority {b.Priority}, sides {b.Sides}"
                              : "refused a registration: " + error);
            return error;
        }

        /// <summary>
        /// A null source is dropped without a log line.
        /// </summary>
        private static void AddTrainingSource(string owner, Func<object, Dictionary<string, object>> source)
        {
            if (source == null) return;
            lock (TrainingSources)
            {
                // An earlier source from the same owner is removed first and the new one is added
                // at the end. Re-adding a source therefore also moves it to the back of the order
                // TrainingOf asks in.
                TrainingSources.RemoveAll(kv => kv.Key == (owner ?? "unknown"));
                TrainingSources.Add(new KeyValuePair<string, Func<object, Dictionary<string, object>>>(owner ?? "unknown", source));
            }
            Log("training source added: " + owner);
        }

        /// <summary>
        /// Follows the rule of AddTrainingSource, but on Fight's placement list, locked on that
        /// list itself.
        /// </summary>
        private static void AddPlacementSource(string owner, Func<object, Dictionary<string, object>> source)
        {
            if (source == null) return;
            lock (Fight.PlacementSources)
            {
                Fight.PlacementSources.RemoveAll(kv => kv.Key == (owner ?? "unknown"));
                Fight.PlacementSources.Add(new KeyValuePair<string, Func<object, Dictionary<string, object>>>(owner ?? "unknown", source));
            }
            Log("placement source added: " + owner);
        }

        /// <summary>The sentence for the HUD's orders strip: what a pawn's
        /// current assignment IS, read off the facts the behaviours keep --
        /// one policy, so the display and the rules never disagree about who
        /// is doing what. Null when the core holds nothing for them.</summary>
        internal static string JobOf(Agent a)
        {
            // The checks run in a fixed order and the first match wins: a pawn both surrendered
            // and on a search reads "surrendered". Moving a line changes what the strip shows for
            // a pawn holding two assignments.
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
            // A guard still walking back to the post is reported as guard too, the same as one
            // standing on it.
            if (GuardPost.Posted(a) || GuardPost.Returning(a)) return "guard";
            if (Regroup.Has(a)) return "regroup";
            if (Pursuit.Has(a)) return "pursue";
            if (Drag.Has(a)) return "drag";
            if (CombatMedic.Has(a)) return "medic";
            if (CoverDowned.Has(a)) return "cover downed";
            if (BleedHalt.Has(a)) return "bleeding";
            return null;
        }

        /// <summary>The first source that answers for the pawn, in order; the
        /// core's own answer if none does.</summary>
        internal static Training TrainingOf(object pawn)
        {
            KeyValuePair<string, Func<object, Dictionary<string, object>>>[] snapshot;
            // Sources are copied under the lock and called outside it. A source may then add
            // another source without deadlocking, and a slow source never blocks additions.
            lock (TrainingSources) snapshot = TrainingSources.ToArray();
            foreach (var kv in snapshot)
            {
                try
                {
                    // The first source whose answer Training.TryFrom accepts decides the pawn. A
                    // source that throws is logged and skipped, and the next one is asked.
                    if (Training.TryFrom(kv.Value(pawn), kv.Key, out var t)) return t;
                }
                catch (Exception ex) { Log("training source " + kv.Key + " threw: " + ex.Message); }
            }
            // This default path is reached only when no source answered, so the dev tier and
            // officer rules below never change training a source supplied.
            var d = Training.Default;
            // Dev toggle: a pawn off the colony side takes one of the tiers
            // ashcombatcore.npctier names, picked by its name.
            if (DevNpcTiers != null && pawn is Agent da && Game.SideOf(da) != Side.Colony)
            {
                // The name's hash picks the tier. String hashes in .NET are randomised per
                // process, so one name keeps its tier for the session but may get a different tier
                // after a restart.
                int h = (da.ShortNameOrLabel ?? "").GetHashCode();
                // The uint casts keep the index in range: a hash of -7 becomes 4294967289, and
                // 4294967289 % 3 is 0, where -7 % 3 in int arithmetic would be -1.
                d.Tier = DevNpcTiers[(int)((uint)h % (uint)DevNpcTiers.Length)];
                d.Source = "dev npc tier";
            }
            // Officers are not only who holds the famous ones: from there up
            // the post comes with the rank.
            if (d.Tier >= TrainingTier.Veteran)
            {
                // Veteran and every tier after it in the enum's order become officers. Elite gets
                // a captaincy of 12, and any other tier from Veteran up gets 6.
                d.Officer = true;
                d.Captaincy = d.Tier == TrainingTier.Elite ? 12 : 6;
            }
            return d;
        }

        /// <summary>The dev tier list, if one is on disk: comma- or
        /// space-separated tier names, one picked per pawn by its name.
        /// Dev beta toggle, not a feature.</summary>
        private static TrainingTier[] ReadDevNpcTiers()
        {
            try
            {
                // Read from the temp directory, the same place Log writes to.
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.npctier");
                if (!System.IO.File.Exists(path)) return null;
                // Names may be split by commas, spaces or line breaks and match
                // case-insensitively. Unknown names are dropped, so "veteran, Bogus" gives one
                // tier.
                var list = System.IO.File.ReadAllText(path)
                    .Split(new[] { ',', ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => Enum.TryParse<TrainingTier>(x.Trim(), true, out var t) ? t : (TrainingTier?)null)
                    .Where(t => t.HasValue).Select(t => t.Value).ToArray();
                // A file with no valid name returns null, the same as no file, so the dev path
                // stays off. Any read error does the same.
                return list.Length == 0 ? null : list;
            }
            catch { return null; }
        }

        private static void ConnectMentalStates()
        {
            try
            {
                // A missing capability, a failed query or a null reply returns without setting the
                // flag, so the cadence asks again on its next run.
                if (Host == null ||
                    !Host.TryQuery<Dictionary<string, object>>("renrimex.mind", "mental-state", 1, out var sv) ||
                    sv == null) return;
                // The member must be exactly an Action taking the near query. Any other shape also
                // leaves the flag false, to be tried again.
                if (sv.TryGetValue("SetNearSource", out var v) &&
                    v is Action<Func<object, float, IEnumerable<object>>> set)
                {
                    set(Game.Near);
                    _nearConnected = true;
                    Log("connected to Mental States: its panic spread now asks the core who is near");
                }
            }
            catch (Exception ex) { Log("Mental States connection skipped: " + ex.Message); _nearConnected = true; }
        }

        // ---------- reporting ----------

        internal static string Report()
        {
            // Reads counters without resetting any of them, so calling it, from the dev command or
            // the surface, changes no state.
            var sb = new StringBuilder();
            // Before injection the header says "not yet"; after it, the trees Injector recorded,
            // joined by semicolons.
            sb.Append("Combat Core — injected: ").Append(Injector.Done ? string.Join("; ", Injector.Trees) : "not yet").Append('\n');
            foreach (Anchor a in Enum.GetValues(typeof(Anchor)))
            {
                sb.Append("  ").Append(a).Append(": reached ").Append(Game.Reach(a))
                  .Append(" time(s), node errors ").Append(Game.NodeErrors(a)).Append('\n');
                // Rows are listed in the order Registry.For returns them for that anchor. Disabled
                // rows get an [OFF] tag, and the last error shows only when one was recorded.
                foreach (var b in Registry.For(a))
                    sb.Append("    ").Append(b.Priority).Append("  ").Append(b.Id)
                      .Append(" (").Append(b.Owner).Append(") sides ").Append(b.Sides)
                      .Append(b.Enabled ? "" : " [OFF]")
                      .Append(" — checked ").Append(b.Checked).Append(", fired ").Append(b.Fired)
                      .Append(", errors ").Append(b.Errors)
                      .Append(b.LastError != null ? " (last: " + b.LastError + ")" : "").Append('\n');
            }
            int sources;
            // The source count is read under the same lock that AddTrainingSource and TrainingOf
            // use.
            lock (TrainingSources) sources = TrainingSources.Count;
            sb.Append("  near misses: ").Append(NearMiss.Count).Append(" from ").Append(NearMiss.Launches)
              .Append(" rounds (").Append(NearMiss.Segments).Append(" segments); suppressed now: ")
              .Append(Fight.Suppression.Count).Append("; NPC cover moves: ").Append(SeekCover.NpcMoves).Append('\n');
            sb.Append("  training sources: ").Append(sources).Append("; Mental States near-source: ")
              .Append(_nearConnected ? "connected" : "not connected");
            return sb.ToString();
        }

        internal static void Log(string m)
        {
            try
            {
                // Each line gets a local HH:mm:ss stamp and is appended to the log file in the
                // temp directory. Any IO failure is swallowed, so logging never throws into Start,
                // the cadence or a per-frame pass.
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashcombatcore.log"),
                    DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine);
            }
            catch { }
        }
    }
}
