/*
 * Serves ungrouped player-faction agents whose combat component exists and is drafted.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshCombatCore;
public sealed class CoreNode_Drafted : CoreNode
{
    protected override Anchor Anchor => Anchor.Drafted;
    protected override bool IsSubject(Agent a) => a.Group == null && a.Faction == FactionDecOf.Player && a.Combat != null && a.Combat.IsDrafted;
}
