// Stand-in for the game: rooms. A room is a stretch of tiles of one level that walls and doors close
// off; one that reaches the map's border is the outdoors. Rooms are worked out again when walls or
// doors change.
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Godot;

namespace Ascent.Maps
{
    public class Room
    {
        internal readonly HashSet<Vector3I> tiles = new HashSet<Vector3I>();

        public bool IsOutdoors { get; internal set; }

        public IEnumerable<Vector3I> Tiles() => tiles;

        public bool ContainsTile(Vector3I v) => tiles.Contains(v);
    }

    /// <summary>What the room manager knows of a tile: the room it is in.</summary>
    public class RoomData
    {
        public Room parentRoom;
    }

    public class RoomManager
    {
        private static readonly Direction[] Sides = { Direction.North, Direction.East, Direction.South, Direction.West };

        private readonly Map map;
        private readonly Dictionary<Vector3I, RoomData> byTile = new Dictionary<Vector3I, RoomData>();
        private readonly List<Room> rooms = new List<Room>();
        private int version = -1;

        public RoomManager(Map map) { this.map = map; }

        public List<Room> Rooms(int level)
        {
            Refresh();
            return rooms.Where(r => r.tiles.First().Y == level).ToList();
        }

        public bool TryGetRoomData(Vector3I v, out RoomData data)
        {
            Refresh();
            return byTile.TryGetValue(v, out data);
        }

        /// <summary>Works the rooms out now where walls changed, rather than when next asked.</summary>
        public void UpdateDirtyPositions(bool force) => Refresh();

        private void Refresh()
        {
            if (version == map.WallsVersion) return;
            version = map.WallsVersion;
            rooms.Clear();
            byTile.Clear();
            Vector3I b = map.Data.Bounds;
            var queue = new Queue<Vector3I>();
            for (int y = 0; y < b.Y; y++)
                for (int z = 0; z < b.Z; z++)
                    for (int x = 0; x < b.X; x++)
                    {
                        var start = new Vector3I(x, y, z);
                        if (byTile.ContainsKey(start)) continue;
                        var room = new Room();
                        rooms.Add(room);
                        var data = new RoomData { parentRoom = room };
                        byTile[start] = data;
                        queue.Enqueue(start);
                        while (queue.Count > 0)
                        {
                            Vector3I cur = queue.Dequeue();
                            room.tiles.Add(cur);
                            if (cur.X == 0 || cur.Z == 0 || cur.X == b.X - 1 || cur.Z == b.Z - 1) room.IsOutdoors = true;
                            foreach (Direction d in Sides)
                            {
                                Vector3I n = cur + Offset(d);
                                if (!map.PositionInBounds(n) || byTile.ContainsKey(n) || !map.EdgeOpen(cur, d, false)) continue;
                                byTile[n] = data;
                                queue.Enqueue(n);
                            }
                        }
                    }
        }

        private static Vector3I Offset(Direction d) => d switch
        {
            Direction.North => new Vector3I(0, 0, -1),
            Direction.South => new Vector3I(0, 0, 1),
            Direction.East => new Vector3I(1, 0, 0),
            _ => new Vector3I(-1, 0, 0),
        };
    }
}
