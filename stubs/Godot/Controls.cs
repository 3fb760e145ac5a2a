// Stand-in for Godot's 2D UI nodes as far as the mod's action button goes (GodotSharp CanvasItem,
// Control, BaseButton, Button, Key): visibility through the tree, and a toggle button whose pressed
// state raises Toggled when it changes, as Godot's does.
using System;

namespace Godot
{
    public enum Key : long
    {
        None = 0,
        R = 82
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;

        /// <summary>Visible, inside the tree, and every CanvasItem above it visible too.</summary>
        public bool IsVisibleInTree()
        {
            if (!IsInsideTree()) return false;
            for (Node n = this; n is CanvasItem c; n = n.GetParent())
                if (!c.Visible) return false;
            return true;
        }
    }

    public class Control : CanvasItem
    {
    }

    public class BaseButton : Control
    {
        bool pressed;

        public bool ToggleMode { get; set; }

        /// <summary>Godot's toggled signal: the new pressed state of a toggle button.</summary>
        public event Action<bool> Toggled;

        /// <summary>Only a toggle button takes it; a change raises Toggled.</summary>
        public bool ButtonPressed
        {
            get => pressed;
            set
            {
                if (!ToggleMode || pressed == value) return;
                pressed = value;
                Toggled?.Invoke(value);
            }
        }
    }

    public class Button : BaseButton
    {
        public string Text { get; set; } = "";
    }
}
