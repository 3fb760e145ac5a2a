// Stand-in for the game: an agent (a person, an animal) on a map: its faction and group, its body
// (health, posture, inventory, stats, mind), its combat state (drafted, ordered target, overwatch)
// and how it finds its way. Human adds skills and mood.
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    public class AgentDec : EntityDec
    {
        /// <summary>How far the agent sees, in metres.</summary>
        public float SightRadius = 40f;
        public BodyDec Body;
        /// <summary>How much health each body part has, as a share of the body's own.</summary>
        public float HealthScale = 1f;

        public override Entity MakeEntity() => new Human(this);
    }

    public partial class Agent : Entity
    {
        public Agent(AgentDec dec)
        {
            Dec = dec;
            Health = new ComplexHealthTracker(this);
            Inventory = new Inventory(this);
            Posture = new PostureController(this);
            Combat = new CombatController(this);
            Mental = new MentalStateHandler();
            Stats = new StatsHandler(this);
            PathFinder = new AgentPathFinder(this);
            AddComponent(new SightComponent(dec.SightRadius));
        }

        public AgentDec AgentDec => Dec as AgentDec;

        public FactionDec Faction { get; set; }
        public AgentGroup Group { get; set; }

        public Inventory Inventory { get; }
        public PostureController Posture { get; }
        public CombatController Combat { get; }
        public MentalStateHandler Mental { get; }
        public StatsHandler Stats { get; }
        public AgentPathFinder PathFinder { get; }

        public bool IsDeadOrDowned => Health.IsDead || Health.IsDowned;

        /// <summary>Whether the player can give it orders: a colonist, up, and in its right mind.</summary>
        public bool CanAcceptOrders => Faction == FactionDecOf.Player && !IsDeadOrDowned && !Mental.InMentalState;
    }

    public partial class Human : Agent
    {
        public Human(AgentDec dec) : base(dec) { }

        public Skills Skills { get; } = new Skills();
        public Mood Mood { get; } = new Mood();
        public Needs Needs { get; } = new Needs();
    }

    /// <summary>What the agent does in a fight: drafted or not, the posture it is told to take, the target
    /// the player ordered, and the tile it watches on overwatch.</summary>
    public class CombatController
    {
        private readonly Agent owner;

        public CombatController(Agent owner) { this.owner = owner; }

        public bool IsDrafted { get; set; }
        public PostureType DesiredPosture { get; set; }
        public Entity AttackTarget { get; set; }

        public Weapon ActiveWeapon => owner.Posture.HeldWeapon ?? owner.Inventory.PrimaryWeapon;

        public bool HasOverwatchTarget { get; private set; }
        public Vector3I OverwatchTarget { get; private set; }

        public void SetOverwatchTarget(Vector3I cell) { OverwatchTarget = cell; HasOverwatchTarget = true; }

        public void ClearOverwatchTarget() => HasOverwatchTarget = false;
    }

    /// <summary>What an agent can see: how far.</summary>
    public class SightComponent
    {
        public SightComponent(float radius) { SightProps = new SightProps { Radius = radius }; }

        public SightProps SightProps { get; }
    }

    public class SightProps
    {
        public float Radius;
    }
}
