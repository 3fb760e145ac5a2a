/*
 * Serves ungrouped player-faction agents that are undrafted or have no combat component; the
 * drafted node takes the rest.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshCombatCore;
public sealed class CoreNode_Civil : CoreNode
{
    protected override Anchor Anchor => Anchor.Civil;
    protected override bool IsSubject(Agent a) => a.Group == null && a.Faction == FactionDecOf.Player && (a.Combat == null || !a.Combat.IsDrafted);
}
