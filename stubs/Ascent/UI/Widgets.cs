// Stand-in for the game: the action bar's widgets. A toggle action button shows an on/off state read
// each frame and calls back when pressed; a visibility control shows or hides a control each frame by
// a condition; a tooltip action is the hover text a button carries. A human's action buttons are its
// Draft toggle, built when it is selected.
using System;
using System.Runtime.CompilerServices;
using Ascent.Worlds;
using Godot;

namespace Ascent.UI
{
    public static class WidgetMaker
    {
        /// <summary>A toggle button under the parent, pressed while isOn holds. (No keyboard comes to the
        /// stand-in, so the hotkey is not bound.)</summary>
        public static Button MakeToggleActionButton(string name, Texture2D icon, Node parent, Action<bool> onToggle,
            string label, Key hotkey, Func<bool> isOn)
        {
            var b = new Button { Name = name, Text = label ?? name, Icon = icon, ToggleMode = true };
            Action<bool> pressed = on => onToggle(on);
            // The state shown follows isOn without calling back, as a pressed state set without its signal.
            void Show()
            {
                b.Toggled -= pressed;
                b.ButtonPressed = isOn();
                b.Toggled += pressed;
            }
            Show();
            b.AddChild(new EachFrame(Show));
            parent.AddChild(b);
            return b;
        }

        /// <summary>Shows the control only while the condition holds, checked each frame.</summary>
        public static void AddVisibilityControl(Control control, Func<bool> visible)
        {
            control.Visible = visible();
            control.AddChild(new EachFrame(() => control.Visible = visible()));
        }

        private class EachFrame : Node
        {
            private readonly Action act;

            internal EachFrame(Action act) { this.act = act; }

            public override void _Process(double delta) => act();
        }
    }

    /// <summary>The hover text of the control it is added to.</summary>
    public class TooltipAction : Control
    {
        public string Header;
        public string Description;
    }
}

namespace Ascent.Entities
{
    public partial class Human
    {
        /// <summary>The selected human's action buttons: Draft, for a colonist that takes orders.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeActionButtons(Node parent)
        {
            Button draft = Ascent.UI.WidgetMaker.MakeToggleActionButton("Draft", null, parent,
                on => { Combat.IsDrafted = on; RefreshActiveTask(); }, "Draft", Key.R, () => Combat.IsDrafted);
            Ascent.UI.WidgetMaker.AddVisibilityControl(draft, () => Faction == FactionDecOf.Player && CanAcceptOrders && !IsDeadOrDowned);
        }
    }
}
