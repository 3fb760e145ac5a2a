// Stand-in for the game's dev menu: debug actions listed under a heading, which the player runs
// from the menu; here the example and the tests run them by label.
using System;
using System.Collections.Generic;

namespace Ascent.DevTools
{
    public static class DevMenu
    {
        public static readonly List<(string Heading, string Label, Action Run)> Entries = new List<(string, string, Action)>();

        public static void Add(string heading, string label, Action run) => Entries.Add((heading, label, run));

        /// <summary>Runs the first command with this label; false when the menu has none.</summary>
        public static bool Run(string label)
        {
            var entry = Entries.Find(e => e.Label == label);
            if (entry.Run == null) return false;
            entry.Run();
            return true;
        }
    }
}
