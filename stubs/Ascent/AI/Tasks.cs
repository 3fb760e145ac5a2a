// Stand-in for the game: the tasks the game gives its agents, each a row of toils.
using System;
using System.Collections.Generic;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace Ascent.AI
{
    /// <summary>Walks (or runs, sprinting) along a tile path to a spot: onto its very tile, or as near as the path
    /// allows; a hauler walks slower; with magazineAutofill the magazine is topped up on arrival.</summary>
    public class TaskMove : Task
    {
        private readonly Vector3 destination;
        private readonly Pathfinder.PathEndBehavior end;
        private readonly bool isHauling, sprint, magazineAutofill;

        public TaskMove(Agent agent, Vector3 destination, bool moveExactTile = false, bool isHauling = false,
            bool sprint = false, bool magazineAutofill = false) : base(agent)
        {
            this.destination = destination;
            end = moveExactTile ? Pathfinder.PathEndBehavior.Exact : Pathfinder.PathEndBehavior.Default;
            this.isHauling = isHauling;
            this.sprint = sprint;
            this.magazineAutofill = magazineAutofill;
        }

        public override bool CanComplete() => StillValid() && agent.PathFinder.IsPathReachable(destination, end);

        public override bool IsEquivalent(Task other) => other is TaskMove m && m.destination.ToMapSpace() == destination.ToMapSpace();

        protected override IEnumerable<Toil> MakeToils()
        {
            yield return new ToilMove(destination, end, !sprint, isHauling);
            if (magazineAutofill) yield return new ToilDo(() => agent.Posture.StartManualReload(agent.Inventory.PrimaryWeapon));
        }
    }

    /// <summary>Closes in on a target and attacks it until it falls.</summary>
    public class TaskFight : Task
    {
        private readonly Entity target;

        public TaskFight(Agent agent, Entity target) : base(agent) { this.target = target; }

        public override Entity AttackTarget => base.AttackTarget ?? target;

        protected override bool StillValid() => base.StillValid() && target != null && target.IsSpawned
            && !(target is Agent foe && foe.IsDeadOrDowned);

        public override bool IsEquivalent(Task other) => other is TaskFight f && f.target == target;

        protected override IEnumerable<Toil> MakeToils()
        {
            yield return new ToilMoveToContact(target, AllowRangedAttacks);
            yield return new ToilFight(target, AllowRangedAttacks);
        }

        public override string InfoReadoutString => "fighting " + (target as Agent)?.ShortNameOrLabel;
    }

    /// <summary>Goes up to a downed agent and kills it; the stand-in never gives it (the mod only tests a task's type against it).</summary>
    public abstract class TaskExecute : Task
    {
        private TaskExecute() : base(null) { }
    }

    /// <summary>A drafted agent holding its spot, fighting what comes into reach.</summary>
    public class TaskCombatIdle : Task
    {
        public TaskCombatIdle(Agent agent) : base(agent) { }

        protected override IEnumerable<Toil> MakeToils()
        {
            yield return new ToilCombatIdle(() => AllowRangedAttacks);
        }
    }

    /// <summary>Looks out each way in turn (or where it faces, with none given), fighting what comes into reach.</summary>
    public class TaskWatch : Task
    {
        private readonly List<Direction> directions;

        public TaskWatch(Agent agent, List<Direction> directions) : base(agent) { this.directions = directions ?? new List<Direction>(); }

        protected override IEnumerable<Toil> MakeToils()
        {
            if (directions.Count == 0) yield return new ToilWait(3f, null, true);
            foreach (Direction d in directions) yield return new ToilWait(2f, d, true);
        }
    }

    /// <summary>Stands about for a moment.</summary>
    public class TaskIdle : Task
    {
        public TaskIdle(Agent agent) : base(agent) { }

        protected override IEnumerable<Toil> MakeToils()
        {
            yield return new ToilWait(2f, null, false);
        }
    }

    /// <summary>Keeps low and quiet where it is, without shooting.</summary>
    public class TaskHide : Task
    {
        public TaskHide(Agent agent) : base(agent) { }

        public override bool AllowRangedAttacks => false;

        protected override IEnumerable<Toil> MakeToils()
        {
            yield return new ToilWait(3f, null, false) { RequiredPosture = PostureTypeOf.Crouching };
        }
    }

    /// <summary>Lies down and sleeps where it is; the stand-in never gives it (the mod only tests a task's type against it).</summary>
    public abstract class TaskSleep : Task
    {
        private TaskSleep() : base(null) { }
    }

    /// <summary>Runs from a threat to a reachable spot some distance away from it.</summary>
    public class TaskFlee : Task
    {
        private readonly Entity from;
        private readonly Vector3? spot;

        public TaskFlee(Agent agent, Entity from, float distance) : base(agent)
        {
            this.from = from;
            spot = FleeSpot(agent, from, distance);
        }

        public override bool CanComplete() => StillValid() && spot.HasValue;

        public override bool IsEquivalent(Task other) => other is TaskFlee f && f.from == from;

        protected override IEnumerable<Toil> MakeToils()
        {
            if (spot.HasValue) yield return new ToilMove(spot.Value, Pathfinder.PathEndBehavior.Default, false, false);
        }

        // Straight away from the threat, else turning by steps of 30 degrees either way, the first
        // spot the agent can reach.
        private static Vector3? FleeSpot(Agent a, Entity from, float distance)
        {
            if (a == null || from == null) return null;
            Vector3 away = a.PositionWorld - from.PositionWorld;
            away.Y = 0;
            away = away.LengthSquared() < 1e-4f ? new Vector3(1, 0, 0) : away.Normalized();
            for (int i = 0; i < 12; i++)
            {
                float turn = Mathf.DegToRad(30f * ((i + 1) / 2) * (i % 2 == 0 ? 1 : -1));
                Vector3 spot = a.PositionWorld + away.Rotated(Vector3.Up, turn) * distance;
                if (a.PathFinder.IsPathReachable(spot)) return spot;
            }
            return null;
        }
    }

    /// <summary>Walks to an item on the ground and puts some of it in the inventory.</summary>
    public class TaskPickUp : Task
    {
        private readonly Item item;
        private readonly int quantity;

        public TaskPickUp(Agent agent, Item item, int quantity) : base(agent) { this.item = item; this.quantity = quantity; }

        public override bool CanComplete() => StillValid() && agent.Inventory != null
            && agent.PathFinder.IsPathReachable(item.PositionWorld, Pathfinder.PathEndBehavior.Touches);

        protected override bool StillValid() => base.StillValid() && item != null && item.IsSpawned && quantity > 0
            && !ReservationManager.IsReservedBySomeoneElse(item, agent);

        public override bool IsEquivalent(Task other) => other is TaskPickUp p && p.item == item;

        protected override IEnumerable<Toil> MakeToils()
        {
            ReservationManager.Reserve(item, agent);
            yield return new ToilMove(item.PositionWorld, Pathfinder.PathEndBehavior.Touches, true, false);
            yield return new ToilDo(() => Carrying.Take(agent, item, quantity));
        }

        protected override void OnEnd() => ReservationManager.Release(item, agent);
    }

    /// <summary>Walks to a body or corpse and moves an item from its inventory into the looter's.</summary>
    public class TaskLootToInventory : Task
    {
        private readonly Entity where;
        private readonly Human owner;
        private readonly Item item;
        private readonly int quantity;

        public TaskLootToInventory(Human looter, Entity where, Human owner, Item item, int quantity) : base(looter)
        {
            this.where = where;
            this.owner = owner;
            this.item = item;
            this.quantity = quantity;
        }

        public override bool CanComplete() => StillValid() && agent.Inventory != null
            && agent.PathFinder.IsPathReachable(where.PositionWorld, Pathfinder.PathEndBehavior.Touches);

        protected override bool StillValid() => base.StillValid() && where != null && where.IsSpawned && owner?.Inventory != null
            && item != null && quantity > 0 && !ReservationManager.IsReservedBySomeoneElse(where, agent);

        public override bool IsEquivalent(Task other) => other is TaskLootToInventory l && l.where == where && l.item == item;

        protected override IEnumerable<Toil> MakeToils()
        {
            ReservationManager.Reserve(where, agent);
            yield return new ToilMove(where.PositionWorld, Pathfinder.PathEndBehavior.Touches, true, false);
            yield return new ToilDo(() => Carrying.Loot(agent, owner, item, quantity));
        }

        protected override void OnEnd() => ReservationManager.Release(where, agent);
    }

    /// <summary>Goes to a wounded agent and treats its wounds.</summary>
    public class TaskTendInjuries : Task
    {
        public TaskTendInjuries(Agent medic, Agent patient) : base(medic) { Patient = patient; }

        public Agent Patient { get; }

        protected override bool StillValid() => base.StillValid() && Patient != null && Patient.IsSpawned && !Patient.Health.IsDead;

        public override bool CanComplete() => StillValid() && Medicine.WorstUntreated(Patient) != null
            && agent.PathFinder.IsPathReachable(Patient.PositionWorld, Pathfinder.PathEndBehavior.Adjacent);

        public override bool AllowRangedAttacks => false;

        public override bool IsEquivalent(Task other) => other is TaskTendInjuries t && t.Patient == Patient;

        protected override IEnumerable<Toil> MakeToils()
        {
            ReservationManager.Reserve(Patient, agent);
            yield return new ToilMove(Patient.PositionWorld, Pathfinder.PathEndBehavior.Adjacent, false, false);
            yield return new ToilTend(agent, Patient, null, null) { RequiredPosture = PostureTypeOf.Crouching };
        }

        protected override void OnEnd() => ReservationManager.Release(Patient, agent);
    }

    /// <summary>A toil that does one thing at once and is done.</summary>
    internal class ToilDo : Toil
    {
        private readonly Action act;

        internal ToilDo(Action act) { this.act = act; }

        protected internal override bool Tick(float dt) { act(); return true; }
    }
}
