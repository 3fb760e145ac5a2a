// Stand-in for the game: a map. Its tiles are 1 m squares on one flat level of ground (no terrain
// blocks stand on it), bounded by its size; walls stand on the edges between tiles. It holds what is
// spawned on it, answers where walls and doors are and where one may step, and builds the parts of a
// world a test or scenario sets up (see World.cs for the set-up API).
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace Ascent.Maps
{
    public class MapData
    {
        public MapData(Vector3I bounds) { Bounds = bounds; }

        /// <summary>Size in tiles (X, Z) and levels (Y).</summary>
        public Vector3I Bounds { get; }
    }

    /// <summary>One tile's block of the world; on these flat maps every tile on the map is open air to walk in.</summary>
    public class Tile
    {
        public bool IsEmpty => true;
    }

    public partial class Map
    {
        private static readonly Tile Open = new Tile();
        private readonly List<Entity> entities = new List<Entity>();
        private readonly Dictionary<(int x, int y, int z, Direction d), Wall> walls = new Dictionary<(int, int, int, Direction), Wall>();

        /// <summary>Counts changes to walls and doors, so what is worked out from them is worked out again.</summary>
        internal int WallsVersion { get; private set; }

        public Map(Vector3I bounds)
        {
            Data = new MapData(bounds);
            MapDataCache = new MapDataCache(this);
            Pathfinder = new Pathfinder(this);
            RoomManager = new RoomManager(this);
        }

        public MapData Data { get; }
        public MapDataCache MapDataCache { get; }
        public Pathfinder Pathfinder { get; }
        public RoomManager RoomManager { get; }
        public VFXSpawnManager VFXSpawnManager { get; } = new VFXSpawnManager();

        /// <summary>What is spawned here now, of a type (a copy: spawning and despawning while going through it is safe).</summary>
        public List<T> GetSpawnedEntities<T>() where T : Entity => entities.OfType<T>().ToList();

        public bool PositionInBounds(Vector3I v) =>
            v.X >= 0 && v.Y >= 0 && v.Z >= 0 && v.X < Data.Bounds.X && v.Y < Data.Bounds.Y && v.Z < Data.Bounds.Z;

        public Tile GetTileAt(Vector3I v) => PositionInBounds(v) ? Open : null;

        /// <summary>The level a body stands on at a column: the ground, level 0.</summary>
        public int GetTerrainHeightAtPosition(int x, int z) => 0;

        /// <summary>The wall on an edge of a tile, if any.</summary>
        public bool TryGetWallAt(Vector3I v, Direction d, ref Wall wall)
        {
            wall = walls.GetValueOrDefault(EdgeKey(v, d));
            return wall != null;
        }

        /// <summary>The agents the agent sees now (in its sight radius and line of sight) that stand with its
        /// faction so.</summary>
        public List<Agent> GetVisibleAgents(Agent a, FactionRelationship relationship)
        {
            float r = a.TryGetComponent(out SightComponent eye) ? eye.SightProps.Radius : 0f;
            var fm = World.Active?.FactionManager;
            return GetSpawnedEntities<Agent>().Where(o => o != a && o.Faction != null && a.Faction != null
                    && fm != null && fm.GetRelationship(a.Faction, o.Faction) == relationship
                    && o.PositionWorld.DistanceTo(a.PositionWorld) <= r
                    && LineOfSight.IsVisibleTo(a, o, this, ref Unused, false))
                .ToList();
        }
        private static Vector3 Unused;

        internal void Register(Entity e) { if (!entities.Contains(e)) entities.Add(e); }

        internal void Unregister(Entity e) => entities.Remove(e);

        internal void AddWall(Wall w) { walls[EdgeKey(w.Tile, w.Edge)] = w; WallsChanged(); }

        internal void RemoveWall(Wall w)
        {
            var key = EdgeKey(w.Tile, w.Edge);
            if (walls.GetValueOrDefault(key) == w) walls.Remove(key);
            WallsChanged();
        }

        internal void WallsChanged() => WallsVersion++;

        /// <summary>Whether the edge on side d of tile v can be crossed: no wall on it, only low cover (stepped
        /// over), or a door in the wall (when doors pass).</summary>
        internal bool EdgeOpen(Vector3I v, Direction d, bool doorsPass)
        {
            Wall w = walls.GetValueOrDefault(EdgeKey(v, d));
            return w == null || w.WallDec.Height < 2f || doorsPass && w.HasDoor;
        }

        /// <summary>The wall on the edge (same keys as TryGetWallAt), for the line-of-sight test.</summary>
        internal Wall WallAt(int x, int y, int z, Direction d) => walls.GetValueOrDefault((x, y, z, d));

        /// <summary>Whether a body can step from tile a to the touching tile b on the same level: b on the map,
        /// the edge between open; a diagonal step needs both ways round the corner open. Walls count unless
        /// <paramref name="wallsPass"/> (a walker that breaks through them).</summary>
        internal bool CanStep(Vector3I a, Vector3I b, bool wallsPass)
        {
            if (!PositionInBounds(b) || a.Y != b.Y) return false;
            int dx = b.X - a.X, dz = b.Z - a.Z;
            if (Math.Abs(dx) > 1 || Math.Abs(dz) > 1 || dx == 0 && dz == 0) return false;
            if (wallsPass) return true;
            if (dx == 0 || dz == 0) return EdgeOpen(a, Step(dx, dz), true);
            var side1 = new Vector3I(b.X, a.Y, a.Z);
            var side2 = new Vector3I(a.X, a.Y, b.Z);
            return EdgeOpen(a, Step(dx, 0), true) && EdgeOpen(side1, Step(0, dz), true)
                && EdgeOpen(a, Step(0, dz), true) && EdgeOpen(side2, Step(dx, 0), true);
        }

        private static Direction Step(int dx, int dz) =>
            dx > 0 ? Direction.East : dx < 0 ? Direction.West : dz > 0 ? Direction.South : Direction.North;

        // Walls are kept by the tile whose north or west edge they stand on.
        private static (int, int, int, Direction) EdgeKey(Vector3I v, Direction d) => d switch
        {
            Direction.South => (v.X, v.Y, v.Z + 1, Direction.North),
            Direction.East => (v.X + 1, v.Y, v.Z, Direction.West),
            _ => (v.X, v.Y, v.Z, d),
        };

        /// <summary>Despawns everything on the map (the world is closing).</summary>
        internal void Clear()
        {
            foreach (Entity e in entities.ToList()) e.Despawn();
        }

        // ---- set-up (tests, the example) ----

        /// <summary>Puts a wall of the dec on an edge of tile (x, z).</summary>
        public Wall SetWall(int x, int z, Direction edge, string wallDec = "WoodenWall")
        {
            var (tx, _, tz, d) = EdgeKey(new Vector3I(x, 0, z), edge);
            var wall = (Wall)global::Dec.Database<WallDec>.Get(wallDec).MakeEntity();
            wall.Orientation = d == Direction.North ? Wall.WallOrientation.Horizontal : Wall.WallOrientation.Vertical;
            wall.Spawn(this, new Vector3I(tx, 0, tz).ToWorldSpace(), d.ToEuler(), true);
            return wall;
        }

        /// <summary>Puts a door in the wall on an edge of tile (x, z), raising a wall there first if none stands.</summary>
        public Door AddDoor(int x, int z, Direction edge, string doorDec = "WoodenDoor")
        {
            Wall wall = null;
            if (!TryGetWallAt(new Vector3I(x, 0, z), edge, ref wall)) wall = SetWall(x, z, edge);
            var door = (Door)global::Dec.Database<DoorDec>.Get(doorDec).MakeEntity();
            wall.AttachAttachment(door);
            door.Spawn(this, wall.PositionWorld, wall.Rotation, true);
            return door;
        }

        /// <summary>Spawns a human of the faction on tile `at`: the weapon (by dec name) with `rounds` loaded
        /// (-1: a full magazine) and `reserve` rounds of its ammo carried, `medicine` units of
        /// medicine, and every skill at `skill`.</summary>
        public Human SpawnHuman(string name, FactionDec faction, Vector3I at, string weapon = null, int rounds = -1,
            int reserve = 0, int medicine = 0, int skill = 0)
        {
            var h = (Human)global::Dec.Database<AgentDec>.Get("Human").MakeEntity();
            h.Name = name;
            h.Faction = faction;
            foreach (SkillDec s in global::Dec.Database<SkillDec>.List) h.Skills.SetLevel(s, skill);
            if (weapon != null)
            {
                var w = (Weapon)global::Dec.Database<WeaponDec>.Get(weapon).MakeEntity();
                h.Inventory.TryEquipWeapon(w, WeaponSlot.Primary, false);
                if (rounds < 0) w.FillAmmo(); else w.CurrentAmmo = Math.Min(rounds, w.WeaponDec.MagazineSize);
                if (reserve > 0 && w.WeaponDec.Ammo != null) h.Inventory.TryAddToInventory(w.WeaponDec.Ammo, reserve, true);
            }
            if (medicine > 0) h.Inventory.TryAddToInventory(global::Dec.Database<ItemDec>.Get("Medicine"), medicine, true);
            h.Spawn(this, at.ToWorldSpace(), Vector3.Zero, true);
            return h;
        }

        /// <summary>Puts a stack of an item (by dec name) on the ground at tile `at`.</summary>
        public Item SpawnItem(string itemDec, int count, Vector3I at)
        {
            var item = (Item)global::Dec.Database<ItemDec>.Get(itemDec).MakeEntity();
            item.StackCount = count;
            item.Spawn(this, at.ToWorldSpace(), Vector3.Zero, true);
            return item;
        }
    }

    /// <summary>Visual effects. None are drawn here; each spawned one is kept (name and where, last 100) for a
    /// test to read.</summary>
    public class VFXSpawnManager
    {
        public readonly List<(string vfx, Transform3D at)> Spawned = new List<(string, Transform3D)>();

        public void SpawnVFX(string vfx, Transform3D at)
        {
            Spawned.Add((vfx, at));
            if (Spawned.Count > 100) Spawned.RemoveAt(0);
        }
    }
}
