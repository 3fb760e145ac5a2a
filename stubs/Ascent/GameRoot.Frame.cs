// Stand-in for the game: the world's frame, run by the game's root node once per frame of the engine.
// In order: the clock (100 game seconds to a second of frames), what each group's members see, each
// agent's attack order (dropped once its target is dead or gone), posture, decision and task, its
// attack, the rounds in flight, health (bleeding, falling, dying), the drawing pass (rig renderers and
// animation trees), the spatial controls, the selected human's action buttons, and the alerts.
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace Ascent.Engine
{
    public partial class GameRoot
    {
        /// <summary>Game seconds per second of frames.</summary>
        public const double TimeScale = 100.0;

        private Node actionBar;
        private Human buttonsFor;

        public override void _Process(double delta)
        {
            World world = World.Active;
            Map map = world?.ActiveMap;
            if (map == null) return;
            float dt = (float)delta * world.Time.TimeScale;
            if (dt > 0f) Simulate(world, map, dt);
            foreach (Agent a in map.GetSpawnedEntities<Agent>().ToList())
                (a.Renderer ??= new RigRenderer(a)).Update();
            SpatialUI.Update(map);
            ShowButtons();
            AlertDec.PollAll();
        }

        // The world moves on by dt seconds of frames (the clock by 100 times that).
        private static void Simulate(World world, Map map, float dt)
        {
            world.Time.Advance(dt * TimeScale);
            foreach (AgentGroup g in map.AgentGroupManager.Groups.ToList())
            {
                g.Agents.RemoveAll(a => !a.IsSpawned);
                g.Look(map);
            }
            var agents = map.GetSpawnedEntities<Agent>().ToList();
            foreach (Agent a in agents)
            {
                if (a.Combat.AttackTarget is Entity t && (!t.IsSpawned || t is Agent { Health.IsDead: true })) a.Combat.AttackTarget = null;
                a.Posture.Tick(dt, a.ActiveTask?.CurrentToil?.RequiredPosture ?? a.Combat.DesiredPosture);
                a.ThinkAndAct(dt);
                a.Attack.Tick(dt);
            }
            foreach (Projectile p in map.GetSpawnedEntities<Projectile>().ToList()) p.Fly(dt);
            foreach (Agent a in agents) a.Health.Tick(dt);
        }

        // The selected human's action buttons, built anew when the selection changes.
        private void ShowButtons()
        {
            Human h = Selection.Selected.OfType<Human>().FirstOrDefault();
            if (h == buttonsFor && actionBar != null) return;
            buttonsFor = h;
            actionBar?.QueueFree();
            actionBar = new Node { Name = "ActionBar" };
            AddChild(actionBar);
            h?.MakeActionButtons(actionBar);
        }
    }
}
