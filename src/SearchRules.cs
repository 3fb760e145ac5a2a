/*
 * Runs a clear room by room. Order lists the rooms so that each comes after one it opens from,
 * StackScore places the first two men beside the doorway, one each side, EntryScore sends each
 * man in along the wall, the odd and even ones to opposite sides, StackReady says when to go in,
 * Cleared when a room is done and Abort when the whole clear is given up. Cells are counted from
 * the doorway: p is the depth (1 is the row of the doorway itself) and q the step sideways, 0
 * being the doorway's own lane.
 */
namespace AshCombatCore;

/// <summary>
/// The rules of searching and clearing a building. Pure: only numbers in, a decision out.
/// </summary>
public static class SearchRules
{
    /// <summary>A clear is given up after this long.</summary>
    public const double MaxS = 180;
    /// <summary>How many must stand stacked before the team goes in.</summary>
    public const int StackNeed = 2;
    /// <summary>The team goes in after this long on the stack, however many stand there.</summary>
    public const double StackWaitS = 15;
    /// <summary>A room is clear after this long with no enemy the side knows of in it.</summary>
    public const double ClearS = 3;
    /// <summary>What standing on one's own side of the doorway is worth.</summary>
    public const double SideBonus = 2;
    /// <summary>What an entry spot on one's own side of the room is worth.</summary>
    public const double EntrySideBonus = 4;

    /// <summary>
    /// The order the rooms are cleared in: breadth first from the first room through the links
    /// between rooms, each room once, so every room comes after a room it opens from. Rooms that
    /// cannot be reached from the first are left out.
    /// </summary>
    public static List<int> Order(int first, IReadOnlyDictionary<int, List<int>> links)
    {
        var order = new List<int> { first };
        var seen = new HashSet<int> { first };
        for (int i = 0; i < order.Count; i++)
        {
            if (links == null || !links.TryGetValue(order[i], out var next) || next == null) continue;
            foreach (var r in next)
                if (seen.Add(r)) order.Add(r);
        }
        return order;
    }

    /// <summary>
    /// The score of a stack spot outside the doorway for the first two men, NaN when it will not
    /// do: it must see the doorway and stand out of its lane. Nearer the doorway is better, and
    /// slot 0 is drawn to one side (q below 0), slot 1 to the other.
    /// </summary>
    public static double StackScore(int p, int q, bool clearLine, int slot)
    {
        if (!clearLine || q == 0) return double.NaN;
        return -p - Math.Abs(q) + (Math.Sign(q) == SideOf(slot) ? SideBonus : 0);
    }

    /// <summary>
    /// The score of a spot inside the room for the man going in as the slot-th, NaN when it will
    /// not do: it must be in the room, seen from the doorway, and out of the doorway's lane. Along
    /// the wall the doorway is in is better, then nearer the doorway, and even slots are drawn to
    /// one side (q below 0), odd slots to the other.
    /// </summary>
    public static double EntryScore(int p, int q, bool inRoomAndClear, int slot)
    {
        if (!inRoomAndClear || q == 0) return double.NaN;
        return -2 * (p - 1) - Math.Abs(q) + (Math.Sign(q) == SideOf(slot) ? EntrySideBonus : 0);
    }

    /// <summary>Whether the clear is given up: fewer than half the team able, or MaxS gone by.</summary>
    public static bool Abort(int ready, int started, double elapsedS) => ready * 2 < started || elapsedS >= MaxS;

    /// <summary>
    /// Whether the team goes in: StackNeed stacked (or all of a smaller team), or StackWaitS on the
    /// stack whatever the count.
    /// </summary>
    public static bool StackReady(int stacked, int team, double onStackS)
        => stacked >= Math.Min(StackNeed, team) || onStackS >= StackWaitS;

    /// <summary>Whether a room is clear: someone able inside, and ClearS with no enemy known in it.</summary>
    public static bool Cleared(int inside, double quietS) => inside > 0 && quietS >= ClearS;

    private static int SideOf(int slot) => slot % 2 == 0 ? -1 : 1;
}
