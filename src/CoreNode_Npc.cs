/*
 * Serves every agent that belongs to a group, whatever its faction.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshCombatCore;

public sealed class CoreNode_Npc : CoreNode
{
    protected override Anchor Anchor => Anchor.Npc;
    protected override bool IsSubject(Agent a) => a.Group != null;
}
