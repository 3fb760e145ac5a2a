// Stand-in for the game: moving items into an agent's inventory, off the ground or out of another's.
using System;
using System.Linq;

namespace Ascent.Entities
{
    internal static class Carrying
    {
        /// <summary>Up to the quantity of a ground item, as much as the inventory can store.</summary>
        internal static void Take(Agent a, Item item, int quantity)
        {
            int q = Math.Min(quantity, Math.Min(item.StackCount, a.Inventory.GetStorableQuantity(item.ItemDec)));
            if (q <= 0) return;
            Item part = q < item.StackCount ? item.TakeQuantity(q) : item;
            if (a.Inventory.TryAddToInventory(part.ItemDec, q, false)) part.Destroy();
        }

        /// <summary>Up to the quantity of an item out of the owner's inventory into the looter's.</summary>
        internal static void Loot(Agent looter, Human owner, Item item, int quantity)
        {
            if (!owner.Inventory.StoredItems.Contains(item)) return;
            int q = Math.Min(quantity, Math.Min(item.StackCount, looter.Inventory.GetStorableQuantity(item.ItemDec)));
            if (q <= 0) return;
            Item part = q < item.StackCount ? item.TakeQuantity(q) : item;
            if (part == item && !owner.Inventory.TryDropItem(item, false, null)) return;
            if (looter.Inventory.TryAddToInventory(part.ItemDec, q, false)) part.Destroy();
        }
    }
}
