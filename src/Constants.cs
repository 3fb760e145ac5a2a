/*
 * Shared enum types for the combat code; Side alone is a bit set.
 */
using System;

namespace AshCombatCore
{
    public enum Band { Neutral, Friendly, Hostile }

    public enum CoverPosture { Stand, Crouch, Prone }

    public enum CoverAction { None, Move, GoProneHere }

    public enum SuppressionLevel { Calm, Shaken, Pinned }

    [Flags]
    public enum Side
    {
        /// <summary>
        /// Each value is its own bit, so sides combine with | and All covers all four.
        /// </summary>
        None = 0, Colony = 1, Ally = 2, Neutral = 4, Hostile = 8,
        All = Colony | Ally | Neutral | Hostile,
    }

    public enum Anchor { Npc, Drafted, Civil }
}
