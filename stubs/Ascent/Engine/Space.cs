// Stand-in for the game: how world space (metres) and map space (tiles) relate, and the small
// geometry the game offers. A tile is 1 m square and a level 3 m high; north is -Z, west is -X.
// A yaw of 0 faces north (-Z), as a Godot node looks along its -Z axis.
using System;
using Godot;

namespace Ascent.Engine
{
    public enum Direction { North, East, South, West }

    public static class VectorExtensions
    {
        public const float LevelHeight = 3f;

        /// <summary>The tile a world point lies in.</summary>
        public static Vector3I ToMapSpace(this Vector3 v) =>
            new Vector3I((int)MathF.Floor(v.X), (int)MathF.Floor(v.Y / LevelHeight + 0.01f), (int)MathF.Floor(v.Z));

        /// <summary>The middle of a tile's floor in world space.</summary>
        public static Vector3 ToWorldSpace(this Vector3I v) => new Vector3(v.X + 0.5f, v.Y * LevelHeight, v.Z + 0.5f);

        /// <summary>The rotation (Euler angles) of something that faces this way.</summary>
        public static Vector3 ToEuler(this Direction d) => new Vector3(0f, d switch
        {
            Direction.North => 0f,
            Direction.West => MathF.PI / 2f,
            Direction.South => MathF.PI,
            _ => -MathF.PI / 2f,
        }, 0f);
    }

    public static class MathUtility
    {
        /// <summary>The yaw that turns something at <paramref name="from"/> to face <paramref name="to"/>.</summary>
        public static float CalculateFacingTo(Vector3 from, Vector3 to) => MathF.Atan2(-(to.X - from.X), -(to.Z - from.Z));

        /// <summary>Whether two tiles of a level touch by a side or a corner.</summary>
        public static bool IsAdjacent8Way(Vector3I a, Vector3I b) =>
            a.Y == b.Y && a != b && Math.Abs(a.X - b.X) <= 1 && Math.Abs(a.Z - b.Z) <= 1;
    }
}
