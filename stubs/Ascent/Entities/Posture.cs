// Stand-in for the game: how an agent holds itself (standing, crouching, prone) and its weapon. The
// posture turns to the one wanted over a short change; a fallen agent lies. The weapon is drawn while
// the agent is drafted or attacking, else holstered; a manual reload takes the weapon's reload time
// and moves rounds from the inventory into the magazine.
using System;

namespace Ascent.Entities
{
    public class PostureType : global::Dec.Dec
    {
        /// <summary>Eye height above the floor in this posture, in metres.</summary>
        public float LoSHeight = 1.6f;
        /// <summary>How upright the body is, for the body's animation: 1 standing, 0 lying.</summary>
        public float BlendValue = 1f;
    }

    public static class PostureTypeOf
    {
        public static PostureType Standing => global::Dec.Database<PostureType>.Get("Standing");
        public static PostureType Crouching => global::Dec.Database<PostureType>.Get("Crouching");
        public static PostureType Prone => global::Dec.Database<PostureType>.Get("Prone");
    }

    public class PostureController
    {
        private const float ChangeS = 0.4f, DrawS = 0.5f;

        private enum WeaponState { Holstered, Drawing, Ready, Reloading }

        private readonly Agent owner;
        private PostureType current, changingTo;
        private float changeLeft, weaponLeft;
        private WeaponState curWeaponState;
        private Weapon reloading;

        public PostureController(Agent owner) { this.owner = owner; }

        public PostureType GetCurrentPosture() => owner.IsDeadOrDowned ? PostureTypeOf.Prone : current ?? PostureTypeOf.Standing;

        public bool IsChangingPosture => changeLeft > 0f;

        public bool IsManualReloading => reloading != null;

        /// <summary>The weapon in the agent's hands; null while holstered.</summary>
        public Weapon HeldWeapon => curWeaponState == WeaponState.Holstered ? null : owner.Inventory.PrimaryWeapon;

        public bool CanAttack => !IsChangingPosture && curWeaponState != WeaponState.Drawing && curWeaponState != WeaponState.Reloading;

        public void StartManualReload(Weapon w)
        {
            if (w == null || !w.UsesAmmo || w.CurrentAmmo >= w.WeaponDec.MagazineSize) return;
            if (owner.Inventory.GetStoredQuantity(w.WeaponDec.Ammo) <= 0) return;
            reloading = w;
            weaponLeft = w.WeaponDec.ReloadSeconds;
            curWeaponState = WeaponState.Reloading;
        }

        /// <summary>One frame: the posture toward the one wanted (standing when none), the weapon drawn or
        /// holstered, the reload under way.</summary>
        internal void Tick(float dt, PostureType want)
        {
            want ??= PostureTypeOf.Standing;
            if (owner.IsDeadOrDowned) { changeLeft = 0f; changingTo = null; current = PostureTypeOf.Prone; reloading = null; curWeaponState = WeaponState.Holstered; return; }
            if (want != (changingTo ?? current ?? PostureTypeOf.Standing)) { changingTo = want; changeLeft = ChangeS; }
            if (changeLeft > 0f && (changeLeft -= dt) <= 0f) { current = changingTo; changingTo = null; changeLeft = 0f; }

            bool wantDrawn = owner.Combat.IsDrafted || owner.Attack.IsAttacking;
            switch (curWeaponState)
            {
                case WeaponState.Holstered:
                    if (wantDrawn && owner.Inventory.PrimaryWeapon != null) { curWeaponState = WeaponState.Drawing; weaponLeft = DrawS; }
                    break;
                case WeaponState.Drawing:
                    if ((weaponLeft -= dt) <= 0f) curWeaponState = WeaponState.Ready;
                    break;
                case WeaponState.Ready:
                    if (!wantDrawn || owner.Inventory.PrimaryWeapon == null) curWeaponState = WeaponState.Holstered;
                    break;
                case WeaponState.Reloading:
                    if ((weaponLeft -= dt) > 0f) break;
                    Weapon w = reloading;
                    int n = Math.Min(w.WeaponDec.MagazineSize - w.CurrentAmmo, owner.Inventory.GetStoredQuantity(w.WeaponDec.Ammo));
                    w.CurrentAmmo += owner.Inventory.TakeStored(w.WeaponDec.Ammo, n);
                    reloading = null;
                    curWeaponState = WeaponState.Ready;
                    break;
            }
        }
    }
}
