using System;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace InfinityStones
{
    /// <summary>
    /// Current is replaced as a whole by Initialize. Code that read an earlier instance keeps its
    /// old entries.
    /// </summary>
    internal sealed class ModSettings
    {
        private const string GauntletSection = "Gauntlet";
        private const string SpawnSection = "Spawns";
        private const string AnimationSection = "Animations";
        private const string BurstSection = "Infinity Burst";

        /// <summary>
        /// Slots 0 to 5 are indexed by (int)StoneKind, and slot 6 holds Infinity Burst. Bit i of
        /// EnabledAbilityMask follows this same index.
        /// </summary>
        private readonly AbilitySettings[] abilities = new AbilitySettings[7];
        private readonly ConfigEntry<int>[] stonePrices = new ConfigEntry<int>[6];

        internal static ModSettings Current { get; private set; }

        internal ConfigEntry<Key> InsertKey { get; }
        internal ConfigEntry<Key> WheelKey { get; }
        internal ConfigEntry<int> GauntletPrice { get; }
        internal ConfigEntry<CooldownMode> CooldownMode { get; }
        internal ConfigEntry<int> GauntletChance { get; }
        internal ConfigEntry<int> StoneChance { get; }
        internal ConfigEntry<StoneSpawnMode> SpawnMode { get; }
        internal ConfigEntry<int> BaseDamage { get; }
        internal ConfigEntry<int> DamagePerLevel { get; }
        internal ConfigEntry<float> PowerBeamDuration { get; }
        internal ConfigEntry<float> PowerBeamWidth { get; }
        internal ConfigEntry<float> ProtectionDuration { get; }
        internal ConfigEntry<float> RestoreValuePercent { get; }
        internal ConfigEntry<int> Healing { get; }
        internal ConfigEntry<float> FreezeDuration { get; }
        internal ConfigEntry<float> ConcealDuration { get; }
        internal ConfigEntry<float> BurstDamageMultiplier { get; }
        internal ConfigEntry<bool> SoulRoomEnabled { get; }
        internal ConfigEntry<int> SoulChamberChance { get; }
        internal ConfigEntry<int> SoulSoloOfferingValue { get; }
        internal ConfigEntry<float> SoulRewardProtection { get; }
        internal ConfigEntry<bool> SpaceShellEnabled { get; }
        internal ConfigEntry<int> SpaceShellValueBonus { get; }
        internal ConfigEntry<bool> AnimationsEnabled { get; }
        internal ConfigEntry<float> AnimationDurationScale { get; }
        internal ConfigEntry<bool> AnimationLights { get; }

        /// <summary>
        /// The flags migrate values stored by older config layouts. Each one touches only values
        /// that still match an old default.
        /// </summary>
        internal static void Initialize(ConfigFile config, bool swapOldControls = false, bool upgradeAbilityDefaults = false, bool lowerCooldownDefaults = false)
        {
            Current = new ModSettings(config, swapOldControls, upgradeAbilityDefaults, lowerCooldownDefaults);
        }

        private ModSettings(ConfigFile config, bool swapOldControls, bool upgradeAbilityDefaults, bool lowerCooldownDefaults)
        {
            InsertKey = config.Bind("Controls", "InsertStone", Key.G, "Insert the nearby Infinity Stone.");
            WheelKey = config.Bind("Controls", "CycleStone", Key.R, "Hold to open the Infinity Gauntlet stone wheel.");
            // The keys are swapped back only when both match the exact old pairing. Any other user
            // choice is kept.
            if (swapOldControls && InsertKey.Value == Key.R && WheelKey.Value == Key.G)
            {
                InsertKey.Value = Key.G;
                WheelKey.Value = Key.R;
            }
            GauntletPrice = Integer(config, GauntletSection, "Price", 100000, 1000, 100000000, "Shop price in dollars. The game rounds up to the nearest thousand dollars.");
            this.CooldownMode = config.Bind(GauntletSection, "CooldownMode", InfinityStones.CooldownMode.Shared, "Shared recharges the entire gauntlet after a cast. PerAbility gives each stone and Infinity Burst its own recharge timer.");
            GauntletChance = Integer(config, SpawnSection, "GauntletShopChancePercent", 50, 0, 100, "Chance per eligible shop visit to stock the gauntlet.");
            SpawnMode = config.Bind(SpawnSection, "StoneSpawnMode", StoneSpawnMode.Quantity, "Quantity adds a different stone for each full 100 percent and rolls the remainder. PerStone rolls each stone independently.");
            StoneChance = Integer(config, SpawnSection, "StoneSpawnChancePercent", 10, 0, 600, "In Quantity mode, 250 gives two stones and a 50 percent chance for a third. In PerStone mode, 50 gives each stone a separate 50 percent chance and values from 100 through 600 count as 100 percent per stone.");
            // Binding and then removing drops these retired keys as entries of this config file.
            config.Remove(config.Bind("Truck Stone Forge", "Enabled", true, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Truck Stone Forge", "EnergyCostPercent", 100, (ConfigDescription)null).Definition);
            config.Remove(config.Bind(SpawnSection, "FullSetChancePercent", 0, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Space Stone", "RangeMeters", 12f, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Space Stone", "MaximumValuables", 5, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Space Stone", "PullDurationSeconds", 2.7f, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Space Stone", "MaximumPullSpeed", 6f, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Space Stone", "StopDistanceMeters", 1.5f, (ConfigDescription)null).Definition);
            AnimationsEnabled = config.Bind(AnimationSection, "Enabled", true, "Show the cast animations on this client.");
            AnimationDurationScale = Float(config, AnimationSection, "DurationMultiplier", 1f, 0.25f, 3f, "Length of cast animations on this client. Does not change gameplay durations.");
            AnimationLights = config.Bind(AnimationSection, "DynamicLights", true, "Add a colored light during cast animations on this client. The game's photosensitivity setting takes priority.");
            Stone(config, StoneKind.Power, 2200, 24f, 40f);
            Stone(config, StoneKind.Space, 1800, 2.8f, 40f);
            Stone(config, StoneKind.Reality, 1900, 10f, 50f);
            Stone(config, StoneKind.Soul, 2400, 9f, 50f);
            Stone(config, StoneKind.Time, 2300, 9f, 50f);
            Stone(config, StoneKind.Mind, 2000, 8f, 40f);
            abilities[6] = new AbilitySettings(config, BurstSection, 18f, 50f, false);
            // Arrays follow the abilities index, with burst last. A stored cooldown that equals an
            // old default moves to the new default. When both flags are set, the upgrade table is
            // used.
            if (upgradeAbilityDefaults | lowerCooldownDefaults)
            {
                float[] previousCooldowns = upgradeAbilityDefaults
                    ? new float[] { 16f, 15f, 24f, 30f, 23f, 20f, 45f }
                    : new float[] { 60f, 75f, 90f, 120f, 100f, 90f, 180f };
                for (int i = 0; i < previousCooldowns.Length; i++)
                {
                    UpdateDefault(abilities[i].Cooldown, previousCooldowns[i]);
                }
            }
            if (upgradeAbilityDefaults)
            {
                // An old Power Stone range of 9 m that was left at default becomes the current 24
                // m.
                UpdateDefault(abilities[0].Range, 9f);
            }
            BaseDamage = Integer(config, "Power Stone", "BaseDamage", 140, 1, 1000000, "Total beam damage on the first level if all ticks hit.");
            DamagePerLevel = Integer(config, "Power Stone", "DamagePerCompletedLevel", 14, 0, 1000000, "Extra total beam damage for each level already completed.");
            PowerBeamDuration = Float(config, "Power Stone", "BeamDurationSeconds", 1.8f, 0.15f, 10f, "Time the Power Stone beam fires in seconds.");
            PowerBeamWidth = Float(config, "Power Stone", "BeamWidthMeters", 0.32f, 0.08f, 1.2f, "Diameter of the Power Stone beam in meters.");
            ProtectionDuration = Float(config, "Reality Stone", "ProtectionDurationSeconds", 25f, 0f, 300f, "Time affected valuables are protected from impacts. Zero disables protection.");
            RestoreValuePercent = Float(config, "Reality Stone", "RestoreValuePercent", 30f, 0f, 100f, "Percentage of the original value restored to damaged valuables, capped at their original value.");
            Healing = Integer(config, "Soul Stone", "HealingAmount", 60, 1, 100000, "Maximum health restored to each wounded player in range.");
            FreezeDuration = Float(config, "Time Stone", "FreezeDurationSeconds", 8f, 0.1f, 120f, "Duration of the freeze and stun on affected enemies.");
            ConcealDuration = Float(config, "Mind Stone", "ConcealDurationSeconds", 16f, 0.1f, 300f, "Duration of concealment and reduced noise for affected players.");
            BurstDamageMultiplier = Float(config, BurstSection, "PowerDamageMultiplier", 3f, 0.1f, 25f, "Damage as a multiple of current Power Stone damage.");
            SoulRoomEnabled = config.Bind("Soul Stone", "VoidRoomEnabled", true, "Require a sacrifice to obtain the Soul Stone. Standard maps can generate a connected chamber. A portal is used when a chamber rolls without a suitable dead end.");
            SoulChamberChance = Integer(config, "Soul Stone", "ChamberSpawnChancePercent", 20, 0, 100, "Chance to roll the Soul Chamber on a supported map in Quantity mode. In PerStone mode, the chamber uses StoneSpawnChancePercent.");
            SoulSoloOfferingValue = Integer(config, "Soul Stone", "SoloOfferingMinimumValue", 3000, 1, 100000000, "Minimum value of the valuable carried into the void when only one player is alive.");
            SoulRewardProtection = Float(config, "Soul Stone", "RewardProtectionSeconds", 5f, 1f, 30f, "Seconds the Soul Stone resists impact damage after it launches from the void.");
            SpaceShellEnabled = config.Bind("Space Stone", "FragileShellEnabled", true, "Spawn the Space Stone in a fragile shell. Break it before installing the stone.");
            SpaceShellValueBonus = Integer(config, "Space Stone", "ShellValueBonusPercent", 300, 0, 1000, "Extra extraction value while the shell is intact. 300 adds 300 percent, for four times the bare stone's value.");
        }

        internal AbilitySettings Ability(int index)
        {
            return abilities[index];
        }

        /// <summary>
        /// The roll is from 0 to 99. In Quantity mode, 20 passes on 20 of 100 values, 0 never
        /// passes, and 100 always passes.
        /// </summary>
        internal bool RollSoulChamber(int roll)
        {
            if (SpawnMode.Value != StoneSpawnMode.PerStone)
            {
                return roll < SoulChamberChance.Value;
            }
            return StoneSpawnChance.PerStone(StoneChance.Value, roll);
        }

        internal int StonePrice(StoneKind kind)
        {
            return stonePrices[(int)kind].Value;
        }

        internal int EncasedSpaceStonePrice()
        {
            // Long arithmetic avoids overflow, and the division truncates. For 1800 with a 300 %
            // bonus, the result is 1800 × 400 / 100 = 7200.
            return (int)((long)StonePrice(StoneKind.Space) * (100 + SpaceShellValueBonus.Value) / 100L);
        }

        internal int Damage(int levelsCompleted, bool burst)
        {
            return GauntletAbilities.Damage(levelsCompleted, BaseDamage.Value, DamagePerLevel.Value, burst ? BurstDamageMultiplier.Value : 1f);
        }

        /// <summary>
        /// With every ability enabled the mask is 127, and bit 6 is Infinity Burst.
        /// </summary>
        internal int EnabledAbilityMask()
        {
            int mask = 0;
            for (int i = 0; i < abilities.Length; i++)
            {
                if (abilities[i].Enabled.Value)
                {
                    mask |= 1 << i;
                }
            }
            return mask;
        }

        /// <summary>
        /// The section name is built from the enum name, so renaming a StoneKind moves its settings
        /// to a new section.
        /// </summary>
        private void Stone(ConfigFile config, StoneKind kind, int price, float radius, float cooldown)
        {
            string section = kind.ToString() + " Stone";
            stonePrices[(int)kind] = Integer(config, section, "ExtractValue", price, 1, 50000, "Base value in dollars before damage, when sold at extraction.");
            abilities[(int)kind] = new AbilitySettings(config, section, radius, cooldown, kind == StoneKind.Space);
        }

        private static ConfigEntry<int> Integer(ConfigFile config, string section, string key, int value, int minimum, int maximum, string description)
        {
            return config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(minimum, maximum), Array.Empty<object>()));
        }

        private static ConfigEntry<float> Float(ConfigFile config, string section, string key, float value, float minimum, float maximum, string description)
        {
            return config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum), Array.Empty<object>()));
        }

        private static void UpdateDefault(ConfigEntry<float> entry, float previous)
        {
            // Exact comparison with the old default, so any customized value, even a close one, is
            // left alone.
            if (entry.Value == previous)
            {
                entry.Value = (float)entry.DefaultValue;
            }
        }

        internal sealed class AbilitySettings
        {
            internal ConfigEntry<bool> Enabled { get; }
            internal ConfigEntry<float> Range { get; }
            internal ConfigEntry<float> Cooldown { get; }

            internal AbilitySettings(ConfigFile config, string section, float radius, float cooldown, bool teleport = false)
            {
                Enabled = config.Bind(section, "Enabled", true, "Allow this ability to be selected and cast.");
                // The Space Stone teleports map-wide, so its radius only sizes the effect. It uses
                // a different key with a 12 m cap.
                Range = teleport
                    ? Float(config, section, "AnimationRadiusMeters", radius, 0.5f, 12f, "Size of the teleport effect in meters. Teleport distance is map-wide.")
                    : Float(config, section, "RangeMeters", radius, 0.5f, 100f, "Maximum distance from the gauntlet to affected targets, in meters.");
                Cooldown = Float(config, section, "CooldownSeconds", cooldown, 0f, 600f, "Recharge time after casting, in seconds. Zero disables the cooldown for this cast.");
            }
        }
    }
}
