/*
 * Finds and holds a chokepoint. Throat reads a line of crossings either side of one crossing and
 * says whether that crossing sits in a narrow opening, and how wide; Score rates a spot behind the
 * opening for a holder. An opening is the run of crossable pairs through the centre of the line;
 * a run wider than MaxWidthTiles, or one that reaches an end of the line, is open ground, and one
 * between stubs of blocking shorter than ShoulderTiles can be stepped round. A spot is counted in
 * tiles back from the opening (back) and to its side (off, 0 on the opening's line).
 */
namespace AshCombatCore;

/// <summary>
/// The rules of holding a chokepoint. Pure: only numbers in, a decision out.
/// </summary>
public static class ChokeRules
{
    /// <summary>The widest opening that is still a choke, in tiles.</summary>
    public const int MaxWidthTiles = 3;
    /// <summary>How many blocked tiles must stand either side of the opening.</summary>
    public const int ShoulderTiles = 2;
    /// <summary>How far back from the opening a holder likes to stand, in tiles.</summary>
    public const int BackTiles = 3;
    /// <summary>How far off the opening's line a holder likes to stand, in tiles.</summary>
    public const int OffTiles = 2;
    /// <summary>What standing on one's own side of the line is worth.</summary>
    public const double SideBonus = 2;

    /// <summary>
    /// Whether the crossing at the centre of the line sits in a narrow opening. The width is the
    /// run of open entries through the centre. False when the run reaches either end of the line
    /// or is wider than MaxWidthTiles (open ground), or when fewer than ShoulderTiles blocked
    /// entries stand on either side of it (a lone post: it can be stepped round).
    /// </summary>
    public static bool Throat(bool[] opening, out int width)
    {
        width = 0;
        if (opening == null || opening.Length == 0) return false;
        int c = opening.Length / 2, lo = c, hi = c;
        while (lo > 0 && opening[lo - 1]) lo--;
        while (hi < opening.Length - 1 && opening[hi + 1]) hi++;
        width = hi - lo + 1;
        if (lo == 0 || hi == opening.Length - 1 || width > MaxWidthTiles) return false;
        for (int k = 1; k <= ShoulderTiles; k++)
        {
            if (lo - k >= 0 && opening[lo - k]) return false;
            if (hi + k < opening.Length && opening[hi + k]) return false;
        }
        return true;
    }

    /// <summary>
    /// The score of a spot for the slot-th holder, NaN when it will not do: it must see the
    /// opening and stand off its line. Nearest BackTiles back and OffTiles to the side is best,
    /// and slot 0 is drawn to one side (off below 0), slot 1 to the other.
    /// </summary>
    public static double Score(int back, int off, bool clearLine, int slot)
    {
        if (!clearLine || off == 0) return double.NaN;
        int side = slot % 2 == 0 ? -1 : 1;
        return -Math.Abs(back - BackTiles) - Math.Abs(Math.Abs(off) - OffTiles)
            + (Math.Sign(off) == side ? SideBonus : 0);
    }
}
