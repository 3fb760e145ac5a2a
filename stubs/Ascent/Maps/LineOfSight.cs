// Stand-in for the game: who sees whom. The line runs from the first agent's eyes (at its posture's
// height) to the other's eyes (or, for a shot, its body's middle); every wall it crosses lower than the
// wall's top blocks it. So a full wall hides anyone, a shut door too, and low cover hides the one who
// crouches or lies behind it but not the one who stands. Walls only stop the eye here: there is no range.
using System;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps
{
    public static class LineOfSight
    {
        private const float ThingHeight = 0.5f;   // what is not an agent: its middle

        /// <summary>Whether `a`, where it stands and as it holds itself, and `b` see each other. The point
        /// looked at on `b` comes back in `point`: its body's middle when `body` (a shot), else its eyes.</summary>
        public static bool IsVisibleTo(Agent a, Entity b, Map map, ref Vector3 point, bool body = false) =>
            IsVisibleTo(a, b, map, a.PositionWorld, a.Posture.GetCurrentPosture(), ref point, body);

        /// <summary>The same, with `a` standing at `at` in `posture`.</summary>
        public static bool IsVisibleTo(Agent a, Entity b, Map map, Vector3 at, PostureType posture, ref Vector3 point, bool body = false)
        {
            Vector3 from = at + new Vector3(0f, GetLoSHeightFor(a, posture), 0f);
            float h = b is Agent other ? GetLoSHeightFor(other, other.Posture.GetCurrentPosture()) : ThingHeight;
            Vector3 to = b.PositionWorld + new Vector3(0f, body ? h * 0.6f : h, 0f);
            point = to;
            return Clear(map, from, to);
        }

        /// <summary>Eye height in a posture, in metres above the floor.</summary>
        public static float GetLoSHeightFor(Agent a, PostureType posture) => (posture ?? PostureTypeOf.Standing).LoSHeight;

        // No wall on the line stands higher than the line where it crosses.
        private static bool Clear(Map map, Vector3 p0, Vector3 p1)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                float a0 = axis == 0 ? p0.X : p0.Z, a1 = axis == 0 ? p1.X : p1.Z;
                if (a0 == a1) continue;
                int lo = (int)MathF.Floor(Math.Min(a0, a1)) + 1, hi = (int)MathF.Floor(Math.Max(a0, a1));
                for (int k = lo; k <= hi; k++)
                {
                    float t = (k - a0) / (a1 - a0);
                    Vector3 c = p0 + (p1 - p0) * t;
                    int level = (int)MathF.Floor(c.Y / VectorExtensions.LevelHeight + 0.01f);
                    Wall w = axis == 0
                        ? map.WallAt(k, level, (int)MathF.Floor(c.Z), Direction.West)
                        : map.WallAt((int)MathF.Floor(c.X), level, k, Direction.North);
                    if (w != null && c.Y - level * VectorExtensions.LevelHeight < w.WallDec.Height) return false;
                }
            }
            return true;
        }
    }
}
