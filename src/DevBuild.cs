using System.Linq;
using Ascent.Entities;
using Ascent.Engine;
using Dec;
using Godot;

namespace AshCombatCore;

/// <summary>
/// Dev hook: stamps a small two-room wooden house so wall/room/door wiring can
/// be checked in actual gameplay.
///
/// Watches a trigger file in the temp folder ("ashcombatcore.builddev").
/// <c>house &lt;pawn&gt; &lt;dx&gt; &lt;dz&gt;</c> builds relative to the named pawn;
/// <c>house@x,z</c> builds at an absolute x,z. Each wall tile sits at the
/// terrain level under it.
/// </summary>
internal static class DevBuild
{
    private static readonly string DevFile = System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "ashcombatcore.builddev");

    internal static void FrameTick()
    {
        try
        {
            if (!DevFiles.Exists(DevFile)) return;
            var raw = System.IO.File.ReadAllText(DevFile).Trim();
            System.IO.File.Delete(DevFile); // one-shot
            var args = raw.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // Absolute form: one x,z anchor, ground re-read from the terrain.
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            if (map != null && args.Length == 1 && args[0].StartsWith("house@"))
            {
                var xz = args[0].Substring(6).Split(',');
                if (xz.Length == 2 && int.TryParse(xz[0], out int px)
                    && int.TryParse(xz[1], out int pz))
                {
                    CombatCoreMod.Log("DEV build: "
                        + House(map, new Vector3I(px, map.GetTerrainHeightAtPosition(px, pz), pz)));
                    return;
                }
            }
            if (map == null || args.Length < 4 || args[0] != "house"
                || !int.TryParse(args[2], out int dx) || !int.TryParse(args[3], out int dz))
            {
                CombatCoreMod.Log($"DEV build: want \"house <pawn> <dx> <dz>\" (got '{raw}')");
                return;
            }
            var pawn = map.GetSpawnedEntities<Ascent.Entities.Agent>()
                .FirstOrDefault(a => string.Equals(a.ShortNameOrLabel, args[1],
                    System.StringComparison.OrdinalIgnoreCase));
            if (pawn == null)
            {
                CombatCoreMod.Log($"DEV build: no pawn {args[1]}");
                return;
            }
            var p = pawn.PositionWorld.ToMapSpace();
            CombatCoreMod.Log("DEV build: " + House(map, new Vector3I(p.X + dx, p.Y, p.Z + dz)));
        }
        catch (System.Exception ex)
        {
            CombatCoreMod.Log("DEV build failed: " + ex.Message);
        }
    }

    private static string House(Ascent.Maps.Map map, Vector3I nw)
    {
        var wallDec = Database<WallDec>.Get("WoodenWall");
        var doorDec = Database<DoorDec>.Get("WoodenDoor");
        if (wallDec == null || doorDec == null) return "no WoodenWall / WoodenDoor dec";

        const int wIn = 10, hIn = 6;
        int x0 = nw.X, z0 = nw.Z;
        int xM = x0 + wIn / 2;    // interior wall line (north->south), rooms either side
        int zM = z0 + hIn;        // south wall line
        int walls = 0, doors = 0, failed = 0;

        // The door tiles, as wall spans: one on the interior wall between the
        // rooms, and the front door in the south wall.
        var doorAt = new System.Collections.Generic.HashSet<(int x, int z, bool horizontal)>
        {
            (xM, z0 + hIn / 2, false),   // interior wall, vertical span
            (x0 + 2, zM, true),          // south wall, horizontal span
        };

        void Put(int x, int z, bool horizontal)
        {
            var g = new Vector3I(x, map.GetTerrainHeightAtPosition(x, z), z);
            var pos = g.ToWorldSpace();
            var rot = (horizontal ? Direction.North : Direction.West).ToEuler();
            try
            {
                var wall = (Wall)wallDec.MakeEntity();
                wall.Orientation = horizontal
                    ? Wall.WallOrientation.Horizontal : Wall.WallOrientation.Vertical;
                wall.Spawn(map, pos, rot, fresh: true);
                walls++;
                if (doorAt.Contains((x, z, horizontal)))
                {
                    var door = (WallAttachment)doorDec.MakeEntity();
                    door.ParentWall = wall;
                    wall.AttachAttachment(door);
                    door.Spawn(map, pos, rot, fresh: true);
                    doors++;
                }
            }
            catch (System.Exception ex)
            {
                failed++;
                if (failed <= 3) CombatCoreMod.Log($"DEV build: wall at {g} {(horizontal ? "H" : "V")} failed: {ex.Message}");
            }
        }

        for (int x = x0; x < x0 + wIn; x++) { Put(x, z0, true); Put(x, zM, true); }
        for (int z = z0; z < z0 + hIn; z++) { Put(x0, z, false); Put(x0 + wIn, z, false); Put(xM, z, false); }

        // So the rooms attach to the walls now rather than on the next tick.
        try { map.RoomManager?.UpdateDirtyPositions(false); } catch { }
        return $"house at {nw}: {walls} wall(s), {doors} door(s), {failed} failed — " +
               $"rooms x{x0}-{xM - 1} and x{xM}-{x0 + wIn - 1}, z{z0}-{z0 + hIn - 1}; " +
               $"inner door on x{xM} z{z0 + hIn / 2}, outside door south of x{x0 + 2}";
    }
}
