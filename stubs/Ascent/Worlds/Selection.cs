// Stand-in for the game: what the player has selected.
using System.Collections.Generic;
using Ascent.Entities;

namespace Ascent.UI
{
    public static class Selection
    {
        private static readonly List<Entity> selected = new List<Entity>();

        public static IReadOnlyList<Entity> Selected => selected;

        public static void Select(Entity e)
        {
            if (e != null && !selected.Contains(e)) selected.Add(e);
        }

        public static void Clear() => selected.Clear();
    }
}
