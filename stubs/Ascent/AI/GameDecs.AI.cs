// Stand-in for the game: the game's own AI and animation decs. The pawn tree every agent decides by:
// a group member works at its group's objective, a drafted colonist does as ordered, a free colonist
// tends a wounded friend, and anyone else stands about. The humanoid animation set, whose actions are
// the action types that name it.
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Entities;

namespace Ascent.Worlds
{
    public static partial class GameDecs
    {
        static partial void LoadAI()
        {
            Add(new BehaviorTreeDec
            {
                DecName = "Pawn",
                Nodes = new List<DecisionNode> { new DecisionNode_Group(), new DecisionNode_Drafted(), new DecisionNode_Tend(), new DecisionNode_Idle() },
            });
            Add(new AnimTreeDec { DecName = "Humanoid" });
        }
    }
}
