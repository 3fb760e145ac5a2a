// Stand-in for the game: controls shown in the 3D world beside what they belong to. The one the mod
// touches is the overwatch indicator: an icon over each colonist on overwatch and a line from it to
// the watched tile, kept up to date every frame.
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.UI
{
    public static class SpatialUI
    {
        private static readonly Dictionary<(System.Type, object), Node3D> controls = new Dictionary<(System.Type, object), Node3D>();

        private static bool TryGetSpatialControlFor<T, TOwner>(TOwner owner, out T control) where T : Node3D
        {
            control = controls.TryGetValue((typeof(T), owner), out Node3D c) ? c as T : null;
            return control != null;
        }

        /// <summary>The frame's pass: an indicator for each colonist on overwatch, none for the rest.</summary>
        internal static void Update(Map map)
        {
            var watching = map.GetSpawnedEntities<Agent>()
                .Where(a => a.Faction == FactionDecOf.Player && !a.IsDeadOrDowned && a.Combat != null && a.Combat.HasOverwatchTarget).ToList();
            foreach (var key in controls.Keys.Where(k => k.Item1 == typeof(OverwatchIndicator) && !watching.Contains(k.Item2)).ToList())
            {
                controls[key].QueueFree();
                controls.Remove(key);
            }
            foreach (Agent a in watching)
            {
                if (!TryGetSpatialControlFor(a, out OverwatchIndicator w))
                    controls[(typeof(OverwatchIndicator), a)] = w = new OverwatchIndicator();
                w.Point(a.PositionWorld, a.Combat.OverwatchTarget.ToWorldSpace());
            }
        }
    }

    /// <summary>The overwatch icon over a colonist, with the line to the tile it watches.</summary>
    public class OverwatchIndicator : Sprite3D
    {
        private readonly Line3D line;

        public OverwatchIndicator()
        {
            Texture = GD.Load<Texture2D>("res://UI/Combat/OverwatchIcon.png");
            line = new Line3D { Texture = GD.Load<Texture2D>("res://UI/Combat/LineIndicator.png"), Width = 0.25f };
            AddChild(line);
        }

        internal void Point(Vector3 from, Vector3 to)
        {
            Position = from + new Vector3(0, 2.2f, 0);
            line.From = from + new Vector3(0, 0.1f, 0);
            line.To = to + new Vector3(0, 0.1f, 0);
        }
    }

    /// <summary>A textured line laid along the ground between two points.</summary>
    public class Line3D : Sprite3D
    {
        public float Width;
        public Vector3 From, To;
    }
}
