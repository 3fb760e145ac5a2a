// Stand-in for the game: items (stacks of one kind, on the ground or carried), ammunition and
// weapons. A weapon knows its magazine (rounds loaded, reload from the wielder's inventory), its range
// and its shot data, and how far recoil and sway throw its aim off right now. EntitySelector picks
// the nearest item of a kind.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Audio;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    public class ItemDec : EntityDec
    {
        /// <summary>Mass of one unit, in kg.</summary>
        public float Mass = 0.1f;
        /// <summary>How well it treats a wound (0 to 1); 0 for anything that is not medicine.</summary>
        public float TreatmentQuality;

        public override Entity MakeEntity() => new Item { Dec = this, StackCount = 1 };
    }

    public class Item : Entity
    {
        public ItemDec ItemDec => Dec as ItemDec;

        public int StackCount { get; set; }

        public bool IsMedicine => ItemDec.TreatmentQuality > 0f;

        /// <summary>Splits this many off the stack into a new, unspawned item.</summary>
        public Item TakeQuantity(int n)
        {
            n = Math.Clamp(n, 0, StackCount);
            StackCount -= n;
            var part = (Item)ItemDec.MakeEntity();
            part.StackCount = n;
            return part;
        }
    }

    public class AmmoDec : ItemDec
    {
        public ProjectileDec ProjectileDec;
        /// <summary>Projectiles a round sends out (shot pellets).</summary>
        public int ProjectileCount = 1;
    }

    public enum WeaponHolsterType { Hip, Back, Shoulder }

    public enum WeaponSlot { Primary }

    /// <summary>How a ranged weapon fires: spread (degrees), recoil per shot, burst and timing (seconds).</summary>
    public class RangedAttackProps
    {
        public float BaseSpread = 1f;
        public float BaseRecoil = 1f;
        public int BurstCount = 1;
        public float DelayBetweenShots = 0.1f;
        public float CycleTime = 1f;
        public SoundDec FiringSound;
        public SoundDec TailSound;
    }

    public class WeaponDec : ItemDec
    {
        public bool IsRanged;
        /// <summary>Reach in metres.</summary>
        public float Range = 1.5f;
        public AmmoDec Ammo;
        public int MagazineSize;
        public float ReloadSeconds = 2f;
        public WeaponHolsterType HolsterType;
        public RangedAttackProps RangedAttack;

        public override Entity MakeEntity() => new Weapon { Dec = this, StackCount = 1 };
    }

    public class Weapon : Item
    {
        private const float RecoilFadeS = 0.5f;   // real seconds for recoil to fall to a third
        private float recoil;
        private double recoilAt;

        public WeaponDec WeaponDec => Dec as WeaponDec;

        /// <summary>The agent who has it equipped.</summary>
        public Agent Wielder { get; internal set; }

        public int CurrentAmmo { get; internal set; }

        public bool UsesAmmo => WeaponDec.Ammo != null && WeaponDec.MagazineSize > 0;

        /// <summary>The magazine is empty and must be reloaded before the next shot.</summary>
        public bool RequiresReload => UsesAmmo && CurrentAmmo <= 0;

        /// <summary>A round loaded, or one in the wielder's inventory to load.</summary>
        public bool HasAmmoAvailable => !UsesAmmo || CurrentAmmo > 0 || (Wielder?.Inventory.GetStoredQuantity(WeaponDec.Ammo) ?? 0) > 0;

        public void FillAmmo() => CurrentAmmo = WeaponDec.MagazineSize;

        public void ConsumeAmmo() { if (CurrentAmmo > 0) CurrentAmmo--; }

        /// <summary>The upward kick left from the last shots, in degrees.</summary>
        public Vector2 RecoilAngles => new Vector2(0f, recoil * (float)Math.Exp(-(Seconds() - recoilAt) / RecoilFadeS));

        /// <summary>How the aim wanders in the wielder's hands now, in degrees: less crouching, least lying.</summary>
        public Vector2 SwayAngles
        {
            get
            {
                PostureType p = Wielder?.Posture.GetCurrentPosture();
                float amp = p == null ? 0f : p == PostureTypeOf.Prone ? 0.1f : p == PostureTypeOf.Crouching ? 0.3f : 0.6f;
                double t = Seconds();
                return new Vector2(amp * (float)Math.Sin(1.3 * t), amp * (float)Math.Cos(0.9 * t));
            }
        }

        public void IncreaseRecoil(float degrees)
        {
            recoil = RecoilAngles.Y + degrees;
            recoilAt = Seconds();
        }

        // Real seconds of game time (100 game seconds to one).
        private static double Seconds() => (World.Active?.Time.CurrentTime.TotalSeconds ?? 0) / Ascent.Engine.GameRoot.TimeScale;
    }

    public static class EntitySelector
    {
        /// <summary>The items on the ground of the active map that pass the test. (The stand-in has no
        /// stockpiles, so nothing is stored apart from what agents carry.)</summary>
        public static List<Item> GetSpawnedOrStoredItems(Func<Item, bool> where) =>
            World.Active?.ActiveMap?.GetSpawnedEntities<Item>().Where(where).ToList() ?? new List<Item>();

        /// <summary>The nearest to `from` within `maxDistance` that passes the check, else null.</summary>
        public static T Closest<T>(IEnumerable<T> candidates, Vector3 from, float maxDistance, Func<T, bool> validator = null) where T : Entity =>
            candidates.Where(c => c.PositionWorld.DistanceTo(from) <= maxDistance)
                .OrderBy(c => c.PositionWorld.DistanceSquaredTo(from))
                .FirstOrDefault(c => validator == null || validator(c));
    }
}

namespace Ascent.Audio
{
    /// <summary>A sound. Nothing is heard here; where each was played is kept, last 100, for a test to read.</summary>
    public class SoundDec : global::Dec.Dec
    {
        public static readonly System.Collections.Generic.List<(string sound, Vector3 at)> Played = new System.Collections.Generic.List<(string, Vector3)>();

        public void PlayAt(Vector3 at)
        {
            Played.Add((DecName, at));
            if (Played.Count > 100) Played.RemoveAt(0);
        }
    }
}
