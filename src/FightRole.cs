namespace AshCombatCore
{
    /// <summary>The part a pawn plays in a fight, as another mod orders it (RoleRules.Parse).</summary>
    public enum FightRole { None, Support, Assault, Marksman }
}
