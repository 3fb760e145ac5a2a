// Stand-in for the game: the running world (World.Active), its maps, its clock and its factions.
//
// Set-up API (tests, the example, the start code), all stand-in-only:
//   GameDecs.Load();                                   // the game's own decs, once per process
//   World w = World.Create(40, 30);                    // a world with a flat 40 x 30 tile map; World.Active = w
//   Map m = w.ActiveMap;
//   m.SetWall(x, z, Direction.North);                  // a WoodenWall on tile (x, z)'s north edge (or West/South/East)
//   m.SetWall(x, z, Direction.West, "SandbagWall");    // low cover: stepped over; hides a crouching or prone man
//   m.AddDoor(x, z, Direction.West);                   // a WoodenDoor in the wall there (a wall is raised if none)
//   Human h = m.SpawnHuman("Ann", FactionDecOf.Player, new Vector3I(5, 0, 5),
//       weapon: "HuntingRifle", rounds: 5, reserve: 20, medicine: 3, skill: 8);
//   h.Health.Damage(new DamageData { Amount = 12, Type = Database<DamageTypeDec>.Get("Ballistic"), HitPart = "Torso" });
//   m.SpawnItem("RifleAmmo", 30, new Vector3I(9, 0, 9));  // a stack on the ground
//   w.FactionManager.SetRelationship(a, b, -100);      // settled relationship, both ways (factions: Player,
//                                                      // Raiders (hostile to all), Traders (neutral), Allies)
//   World.Close();                                     // World.Active becomes null
// Decs made by GameDecs: weapons HuntingRifle, AssaultRifle, WLLauncher, WLR760, Knife; ammo RifleAmmo,
// LauncherRocket; Medicine; walls WoodenWall, SandbagWall; door WoodenDoor; damage Ballistic, Blunt.
using System;
using Ascent.Engine;
using Ascent.Maps;
using Godot;

namespace Ascent.Worlds
{
    public class World
    {
        public static World Active { get; private set; }

        public Map HomeMap { get; private set; }
        public Map ActiveMap { get; set; }
        public GameTime Time { get; } = new GameTime();
        public FactionManager FactionManager { get; } = new FactionManager();
        public ExpeditionManager ExpeditionManager { get; } = new ExpeditionManager();

        /// <summary>Makes a world with one flat home map of the given size in tiles and makes it the active
        /// world; the random numbers start again from the seed, so a scenario runs the same each time.</summary>
        public static World Create(int sizeX, int sizeZ, int seed = 1)
        {
            Close();
            RngUtility.Reseed(seed);
            var world = new World();
            Active = world;
            GameRoot.EnsureInTree();
            world.HomeMap = new Map(new Vector3I(sizeX, 1, sizeZ));
            world.ActiveMap = world.HomeMap;
            return world;
        }

        /// <summary>Ends the world: its walls leave the physics world, nothing stays selected, and World.Active
        /// becomes null.</summary>
        public static void Close()
        {
            if (Active == null) return;
            Active.HomeMap?.Clear();
            if (Active.ActiveMap != Active.HomeMap) Active.ActiveMap?.Clear();
            Ascent.UI.Selection.Clear();
            Active = null;
        }
    }

    /// <summary>The game clock, in game seconds.</summary>
    public class GameTime
    {
        private double seconds;

        public TimeSpan CurrentTime => TimeSpan.FromSeconds(seconds);

        /// <summary>The player's game speed (1 = normal, 0 = paused); the frame scales its step by it.</summary>
        public float TimeScale { get; } = 1f;

        public void Advance(double gameSeconds) => seconds += gameSeconds;

        public void SetSeconds(double value) => seconds = value;
    }

    /// <summary>Expeditions away from the home map; the one under way, if any.</summary>
    public class ExpeditionManager
    {
        public Expedition Current { get; }
    }

    public class Expedition
    {
        public ExpeditionDestination Destination { get; }
    }

    public class ExpeditionDestination
    {
        public Map ExpeditionMap { get; }
    }
}
