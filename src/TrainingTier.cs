/*
 * Four training tiers, declared in order from Recruit to Elite.
 */
namespace AshCombatCore
{
    public enum TrainingTier { Recruit, Trained, Veteran, Elite }
}
