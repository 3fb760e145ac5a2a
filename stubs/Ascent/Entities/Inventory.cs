// Stand-in for the game: what an agent carries: its equipped weapons and its stored stacks, up to a
// mass it can carry.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Ascent.Entities
{
    public class Inventory
    {
        /// <summary>Mass an agent can carry besides its weapons, in kg.</summary>
        public const float MaxMass = 35f;

        private readonly Agent owner;
        private readonly List<Item> stored = new List<Item>();

        public Inventory(Agent owner) { this.owner = owner; }

        public Weapon PrimaryWeapon { get; private set; }
        public Weapon SecondaryWeapon { get; private set; }

        public IReadOnlyList<Item> StoredItems => stored;

        public int GetStoredQuantity(ItemDec dec) => dec == null ? 0 : stored.Where(i => i.ItemDec == dec).Sum(i => i.StackCount);

        /// <summary>How many more of this the agent can carry.</summary>
        public int GetStorableQuantity(ItemDec dec)
        {
            float free = MaxMass - stored.Sum(i => i.StackCount * i.ItemDec.Mass);
            return dec == null || free <= 0f ? 0 : dec.Mass <= 0f ? int.MaxValue : (int)(free / dec.Mass);
        }

        /// <summary>Stores this many of a kind, onto the stack of that kind; with <paramref name="partial"/>
        /// as many as fit, else all or none.</summary>
        public bool TryAddToInventory(ItemDec dec, int quantity, bool partial)
        {
            int q = Math.Min(quantity, GetStorableQuantity(dec));
            if (q <= 0 || q < quantity && !partial) return false;
            Item stack = stored.FirstOrDefault(i => i.ItemDec == dec);
            if (stack == null) { stack = (Item)dec.MakeEntity(); stack.StackCount = 0; stored.Add(stack); }
            stack.StackCount += q;
            return true;
        }

        /// <summary>Stores this many out of an item (off the ground, or made for the purpose); what is stored
        /// leaves the item, and an emptied item is gone.</summary>
        public bool TryAddToInventory(Item item, int quantity, bool partial)
        {
            int before = GetStoredQuantity(item.ItemDec);
            if (!TryAddToInventory(item.ItemDec, Math.Min(quantity, item.StackCount), partial)) return false;
            item.StackCount -= GetStoredQuantity(item.ItemDec) - before;
            if (item.StackCount <= 0) item.Destroy();
            return true;
        }

        /// <summary>Takes a stored stack out; it lands at the agent's feet (or <paramref name="at"/>) unless
        /// <paramref name="noSpawn"/>, when it is handed on (used up, given).</summary>
        public bool TryDropItem(Item item, bool noSpawn, Vector3? at)
        {
            if (!stored.Remove(item)) return false;
            if (!noSpawn && owner.Map != null) item.Spawn(owner.Map, at ?? owner.PositionWorld, true);
            return true;
        }

        /// <summary>Equips the weapon in a slot; the one there before is dropped, or stored when
        /// <paramref name="dropOld"/> is false and it fits.</summary>
        public bool TryEquipWeapon(Weapon w, WeaponSlot slot, bool dropOld)
        {
            Weapon old = slot == WeaponSlot.Primary ? PrimaryWeapon : SecondaryWeapon;
            if (old != null)
            {
                old.Wielder = null;
                if (dropOld || GetStorableQuantity(old.ItemDec) < 1) { if (owner.Map != null) old.Spawn(owner.Map, owner.PositionWorld, true); }
                else stored.Add(old);
            }
            if (w.IsSpawned) w.Despawn();
            w.Wielder = owner;
            if (slot == WeaponSlot.Primary) PrimaryWeapon = w; else SecondaryWeapon = w;
            return true;
        }

        /// <summary>Takes up to n of a kind out of the stacks; returns how many it took.</summary>
        internal int TakeStored(ItemDec dec, int n)
        {
            int took = 0;
            foreach (Item i in stored.Where(i => i.ItemDec == dec).ToList())
            {
                int t = Math.Min(n - took, i.StackCount);
                i.StackCount -= t;
                took += t;
                if (i.StackCount <= 0) stored.Remove(i);
                if (took >= n) break;
            }
            return took;
        }
    }
}
