// Stand-in for the game: the map's data layers as the walking code reads them: per tile whether it can
// be walked on, and per tile edge whether a wall stands on it.
using System;
using Ascent.Engine;
using Godot;

namespace Ascent.Maps
{
    public class TraversableTypeDec : global::Dec.Dec { }

    public static class TraversableTypeDecOf
    {
        public static TraversableTypeDec Walkable => global::Dec.Database<TraversableTypeDec>.Get("Walkable");
        public static TraversableTypeDec Impassable => global::Dec.Database<TraversableTypeDec>.Get("Impassable");
    }

    public class MapDataCache
    {
        private readonly Map map;

        public MapDataCache(Map map) { this.map = map; }

        /// <summary>Per tile: every tile of the map's flat ground is Walkable.</summary>
        public Layer<TraversableTypeDec> GetTraversableTileTypeLayer() =>
            new Layer<TraversableTypeDec>(map, v => TraversableTypeDecOf.Walkable);

        /// <summary>Per tile edge: whether no wall stands on it (a wall with a door in it counts as a wall).</summary>
        public TraversableLayer GetTraversableWallLayer() => new TraversableLayer(map);

        /// <summary>A layer of per-tile data.</summary>
        public readonly struct Layer<T>
        {
            private readonly Map map;
            private readonly Func<Vector3I, T> get;

            /// <summary>The number of levels the layer covers.</summary>
            public readonly int yMax;

            public Layer(Map map, Func<Vector3I, T> get) { this.map = map; this.get = get; yMax = map.Data.Bounds.Y; }

            /// <summary>The tile's data; `fallback` off the map.</summary>
            public T GetData(Vector3I v, T fallback = default) => map.PositionInBounds(v) ? get(v) : fallback;
        }

        public class TraversableLayer
        {
            private readonly Map map;

            public TraversableLayer(Map map) { this.map = map; }

            public bool IsTraversable(Vector3I v, Direction d) => map.EdgeOpen(v, d, false);
        }
    }
}
