// Stand-in for the game: a box of map tiles (a corner and a size, in tiles and levels).
using System.Collections.Generic;
using Godot;

namespace Ascent.Engine
{
    public struct AabbI
    {
        public Vector3I Position;
        public Vector3I Size;

        public AabbI(Vector3I position, Vector3I size) { Position = position; Size = size; }

        /// <summary>The corner one past the last tile.</summary>
        public Vector3I End => Position + Size;

        /// <summary>The tile in the middle.</summary>
        public Vector3I Center => Position + Size / 2;

        /// <summary>Every tile in the box.</summary>
        public IEnumerable<Vector3I> PositionsCovered()
        {
            for (int y = Position.Y; y < End.Y; y++)
                for (int z = Position.Z; z < End.Z; z++)
                    for (int x = Position.X; x < End.X; x++)
                        yield return new Vector3I(x, y, z);
        }

        public bool HasPoint(Vector3I p) =>
            p.X >= Position.X && p.Y >= Position.Y && p.Z >= Position.Z && p.X < End.X && p.Y < End.Y && p.Z < End.Z;
    }
}
