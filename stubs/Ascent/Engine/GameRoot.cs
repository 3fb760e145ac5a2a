// Stand-in for the game: the game's root node. It sits in the engine's scene tree, so its 3D world
// (the physics world) is the one walls are put in as box colliders; the world's frame is in
// GameRoot.Frame.cs.
using Godot;

namespace Ascent.Engine
{
    public partial class GameRoot : Node3D
    {
        public static GameRoot MainNode { get; private set; }

        /// <summary>Makes the root node and puts it in the engine's scene tree, once.</summary>
        internal static void EnsureInTree()
        {
            if (MainNode != null && MainNode.IsInsideTree()) return;
            MainNode = new GameRoot { Name = "GameRoot" };
            ((SceneTree)Godot.Engine.GetMainLoop()).Root.AddChild(MainNode);
        }
    }
}
