// Stand-in for the game: the game's own decs (the data the game ships), made in code. Stand-in-only
// entry point: GameDecs.Load(), once per process, before a world is made; each dec goes into the
// database of its own type and of every base type, as the dec loader does. The AI and combat part
// adds its decs (behaviour trees, animation, alerts) in LoadAI, in its own file.
using System;
using System.Collections.Generic;
using Ascent.Audio;
using Ascent.Entities;
using Ascent.Maps;

namespace Ascent.Worlds
{
    public static partial class GameDecs
    {
        private static bool loaded;

        public static void Load()
        {
            if (loaded) return;
            loaded = true;

            Add(new FactionDec { DecName = "Player", Goodwill = 100f });
            Add(new FactionDec { DecName = "Raiders", Goodwill = -100f });
            Add(new FactionDec { DecName = "Traders", Goodwill = 30f });
            Add(new FactionDec { DecName = "Allies", Goodwill = 80f });

            Add(new TraversableTypeDec { DecName = "Walkable" });
            Add(new TraversableTypeDec { DecName = "Impassable" });

            Add(new PostureType { DecName = "Standing", LoSHeight = 1.6f, BlendValue = 1f });
            Add(new PostureType { DecName = "Crouching", LoSHeight = 0.9f, BlendValue = 0.5f });
            Add(new PostureType { DecName = "Prone", LoSHeight = 0.3f, BlendValue = 0f });

            var medical = Add(new SkillDec { DecName = "Medical" });
            var shooting = Add(new SkillDec { DecName = "Shooting" });
            Add(new StatDec { DecName = "MoveSpeed", BaseValue = 1f, ScalesWithHealth = true });
            Add(new StatDec { DecName = "RotationSpeed", BaseValue = 30f });
            Add(new StatDec { DecName = "GlobalWorkSpeed", BaseValue = 1f, ScalesWithHealth = true });
            Add(new StatDec { DecName = "TreatmentQuality", BaseValue = 0.3f, Skill = medical, PerSkillLevel = 0.05f, ScalesWithHealth = true });
            Add(new StatDec { DecName = "RecoilControl", BaseValue = 1f, Skill = shooting, PerSkillLevel = 0.1f });
            Add(new MentalStateDec { DecName = "Fleeing", DurationSeconds = 6000f });

            Add(new DamageTypeDec { DecName = "Ballistic", InjuryLabel = "gunshot", BleedPerDamage = 0.0125f, PainPerDamage = 0.01f });
            Add(new DamageTypeDec { DecName = "Blunt", InjuryLabel = "bruise", BleedPerDamage = 0f, PainPerDamage = 0.015f });
            var body = Add(new BodyDec
            {
                DecName = "Humanoid",
                AllParts = new Dictionary<string, float> { ["Head"] = 20f, ["Torso"] = 40f, ["LeftArm"] = 20f, ["RightArm"] = 20f, ["LeftLeg"] = 25f, ["RightLeg"] = 25f },
                VitalParts = new List<string> { "Head", "Torso" },
            });
            Add(new AgentDec { DecName = "Human", Label = "human", SightRadius = 40f, Body = body });

            Add(new ItemDec { DecName = "Medicine", Label = "medicine", Mass = 0.5f, TreatmentQuality = 0.6f });
            var shot = Add(new SoundDec { DecName = "RifleShot" });
            var rifleAmmo = Add(new AmmoDec { DecName = "RifleAmmo", Label = "rifle rounds", Mass = 0.02f, ProjectileDec = Add(new ProjectileDec { DecName = "RifleBullet", Damage = 12f }) });
            var rocket = Add(new AmmoDec { DecName = "LauncherRocket", Label = "rockets", Mass = 2f, ProjectileDec = Add(new ProjectileDec { DecName = "Rocket", Damage = 40f }) });
            Add(new WeaponDec
            {
                DecName = "HuntingRifle", Label = "hunting rifle", Mass = 4f, IsRanged = true, Range = 45f, Ammo = rifleAmmo, MagazineSize = 5,
                ReloadSeconds = 3f, HolsterType = WeaponHolsterType.Back,
                RangedAttack = new RangedAttackProps { BaseSpread = 1.5f, BaseRecoil = 2f, BurstCount = 1, CycleTime = 1.2f, FiringSound = shot },
            });
            Add(new WeaponDec
            {
                DecName = "AssaultRifle", Label = "assault rifle", Mass = 3.5f, IsRanged = true, Range = 35f, Ammo = rifleAmmo, MagazineSize = 30,
                ReloadSeconds = 2.5f, HolsterType = WeaponHolsterType.Back,
                RangedAttack = new RangedAttackProps { BaseSpread = 3f, BaseRecoil = 1f, BurstCount = 3, DelayBetweenShots = 0.1f, CycleTime = 0.8f, FiringSound = shot },
            });
            foreach (string launcher in new[] { "WLLauncher", "WLR760" })
                Add(new WeaponDec
                {
                    DecName = launcher, Label = "launcher", Mass = 6f, IsRanged = true, Range = 40f, Ammo = rocket, MagazineSize = 1,
                    ReloadSeconds = 4f, HolsterType = WeaponHolsterType.Shoulder,
                    RangedAttack = new RangedAttackProps { BaseSpread = 2f, BaseRecoil = 4f, BurstCount = 1, CycleTime = 2f },
                });
            Add(new WeaponDec { DecName = "Knife", Label = "knife", Mass = 0.3f, IsRanged = false, Range = 1.5f, HolsterType = WeaponHolsterType.Hip });

            Add(new WallDec { DecName = "WoodenWall", Label = "wooden wall", Height = 3f });
            Add(new WallDec { DecName = "SandbagWall", Label = "sandbags", Height = 1f });
            Add(new DoorDec { DecName = "WoodenDoor", Label = "wooden door" });

            LoadAI();
        }

        static partial void LoadAI();

        /// <summary>Puts the dec into the database of its type and of each base type.</summary>
        internal static T Add<T>(T dec) where T : global::Dec.Dec
        {
            global::Dec.DecLoader.Register(dec);
            return dec;
        }
    }
}
