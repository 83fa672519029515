/*
 * Binds every user-tunable value of the mod into one BepInEx config file and exposes the result
 * through the static Current instance, which Initialize replaces each time it is called. The
 * constructor binds controls, gauntlet, spawn and animation entries first. It then binds one
 * extract price and one AbilitySettings per stone, a seventh ability slot for Infinity Burst, and
 * the per-stone effect values. Optional flags adjust existing files: they swap a stored key pair
 * and reset cooldowns or a range that still equal an earlier default. The query methods read each
 * entry's Value on every call instead of caching it.
 */
using BepInEx.Configuration;
using System;
using UnityEngine.InputSystem;

namespace InfinityStones
{
    internal sealed class ModSettings
    {
        private const string GauntletSection = "Gauntlet";
        private const string SpawnSection = "Spawns";
        private const string AnimationSection = "Animations";
        private const string BurstSection = "Infinity Burst";
        /// <summary>
        /// Null until Initialize runs; PowerBeam and other callers read ModSettings.Current
        /// directly, so Initialize must come first.
        /// </summary>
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
        /// Each call builds a fresh instance and replaces Current, so entries held from an earlier
        /// instance are no longer the ones returned.
        /// </summary>
        internal static void Initialize(ConfigFile config, bool swapOldControls = false, bool upgradeAbilityDefaults = false, bool lowerCooldownDefaults = false)
        { Current = new ModSettings(config, swapOldControls, upgradeAbilityDefaults, lowerCooldownDefaults); }
        /// <summary>
        /// Slots 0 to 5 are written by Stone at the index (int)kind, and slot 6 holds Infinity
        /// Burst; EnabledAbilityMask uses the same index as its bit position.
        /// </summary>
        private readonly AbilitySettings[] abilities = new AbilitySettings[GauntletAbilities.Burst + 1];
        /// <summary>
        /// Indexed by (int)StoneKind, so every StoneKind passed to Stone or StonePrice must convert
        /// to 0 through 5.
        /// </summary>
        private readonly ConfigEntry<int>[] stonePrices = new ConfigEntry<int>[GauntletAbilities.StoneCount];
        private ModSettings(ConfigFile config, bool swapOldControls, bool upgradeAbilityDefaults, bool lowerCooldownDefaults)
        {
            InsertKey = config.Bind("Controls", "InsertStone", Key.G,
                "Insert the nearby Infinity Stone.");
            WheelKey = config.Bind("Controls", "CycleStone", Key.R,
                "Hold to open the Infinity Gauntlet stone wheel.");
            // Swaps only when both keys hold exactly the reversed pair: stored Insert=R and
            // Cycle=G become G and R, while any other custom binding is left alone.
            if (swapOldControls && InsertKey.Value == Key.R && WheelKey.Value == Key.G)
            { InsertKey.Value = Key.G; WheelKey.Value = Key.R; }
            // The range makes BepInEx clamp the stored price to 1,000 through 100,000,000.
            GauntletPrice = Integer(config, GauntletSection, "Price", 100000, 1000, 100000000,
                "Shop price in dollars. The game rounds up to the nearest thousand dollars.");
            CooldownMode = config.Bind(GauntletSection, "CooldownMode", InfinityStones.CooldownMode.Shared,
                "Shared recharges the entire gauntlet after a cast. PerAbility gives each stone and Infinity Burst its own recharge timer.");
            GauntletChance = Integer(config, SpawnSection, "GauntletShopChancePercent", 50, 0, 100,
                "Chance per eligible shop visit to stock the gauntlet.");
            SpawnMode = config.Bind(SpawnSection, "StoneSpawnMode", StoneSpawnMode.Quantity,
                "Quantity adds a different stone for each full 100 percent and rolls the remainder. PerStone rolls each stone independently.");
            // The upper bound of 600 lets Quantity mode reach all six stones, one distinct stone
            // per full 100.
            StoneChance = Integer(config, SpawnSection, "StoneSpawnChancePercent", 10, 0, 600,
                "In Quantity mode, 250 gives two stones and a 50 percent chance for a third. In PerStone mode, 50 gives each stone a separate 50 percent chance and values from 100 through 600 count as 100 percent per stone.");
            // Remove replaced settings from existing config files.
            config.Remove(config.Bind("Truck Stone Forge", "Enabled", true).Definition);
            // Each Bind here exists only to obtain a Definition for Remove; the default values
            // passed only satisfy Bind's signature.
            config.Remove(config.Bind("Truck Stone Forge", "EnergyCostPercent", 100).Definition);
            config.Remove(config.Bind(SpawnSection, "FullSetChancePercent", 0).Definition);
            config.Remove(config.Bind("Space Stone", "RangeMeters", 12f).Definition);
            config.Remove(config.Bind("Space Stone", "MaximumValuables", 5).Definition);
            config.Remove(config.Bind("Space Stone", "PullDurationSeconds", 2.7f).Definition);
            config.Remove(config.Bind("Space Stone", "MaximumPullSpeed", 6f).Definition);
            config.Remove(config.Bind("Space Stone", "StopDistanceMeters", 1.5f).Definition);
            AnimationsEnabled = config.Bind(AnimationSection, "Enabled", true,
                "Show the cast animations on this client.");
            AnimationDurationScale = Float(config, AnimationSection, "DurationMultiplier",
                1f, 0.25f, 3f, "Length of cast animations on this client. Does not change gameplay durations.");
            AnimationLights = config.Bind(AnimationSection, "DynamicLights", true,
                "Add a colored light during cast animations on this client. The game's photosensitivity setting takes priority.");
            // Values are in dollars.
            Stone(config, StoneKind.Power, 2200, 24f, 40f);
            Stone(config, StoneKind.Space, 1800, 2.8f, 40f);
            Stone(config, StoneKind.Reality, 1900, 10f, 50f);
            Stone(config, StoneKind.Soul, 2400, 9f, 50f); Stone(config, StoneKind.Time, 2300, 9f, 50f);
            Stone(config, StoneKind.Mind, 2000, 8f, 40f);
            // Bound after all six stones so it fills the last slot, with an 18 m radius and a 50 s
            // default cooldown.
            abilities[GauntletAbilities.Burst] = new AbilitySettings(config, BurstSection, 18f, 50f);
            // Only cooldowns still equal to a former default are changed, so values the user
            // edited survive.
            if (upgradeAbilityDefaults || lowerCooldownDefaults)
            {
                // Entries follow the abilities indices, with entry 6 for Infinity Burst; when both
                // flags are set, the first array wins.
                float[] defaults = upgradeAbilityDefaults
                    ? new[] { 16f, 15f, 24f, 30f, 23f, 20f, 45f }
                    : new[] { 60f, 75f, 90f, 120f, 100f, 90f, 180f };
                // Example: on the upgrade path, if abilities[6].Cooldown still holds 45 it becomes
                // 50, its current default; a user value of 40 stays 40.
                for (int i = 0; i < defaults.Length; i++) UpdateDefault(abilities[i].Cooldown, defaults[i]);
            }
            // Reruns the same equality check on abilities[0].Range, resetting it only if it still
            // reads 9.
            if (upgradeAbilityDefaults) UpdateDefault(abilities[0].Range, 9f);
            // BaseDamage and DamagePerLevel are combined in Damage below and scaled by the burst
            // multiplier when needed.
            BaseDamage = Integer(config, "Power Stone", "BaseDamage", 140, 1, 1_000_000,
                "Total beam damage on the first level if all ticks hit.");
            DamagePerLevel = Integer(config, "Power Stone", "DamagePerCompletedLevel", 14, 0, 1_000_000,
                "Extra total beam damage for each level already completed.");
            PowerBeamDuration = Float(config, "Power Stone", "BeamDurationSeconds", 1.8f, 0.15f, 10f,
                "Time the Power Stone beam fires in seconds.");
            PowerBeamWidth = Float(config, "Power Stone", "BeamWidthMeters", 0.32f, 0.08f, 1.2f,
                "Width of the Power Stone damage hitbox in meters.");
            ProtectionDuration = Float(config, "Reality Stone", "ProtectionDurationSeconds", 25f, 0f, 300f,
                "Time affected valuables are protected from impacts. Zero disables protection.");
            RestoreValuePercent = Float(config, "Reality Stone", "RestoreValuePercent", 30f, 0f, 100f,
                "Percentage of the original value restored to damaged valuables, capped at their original value.");
            Healing = Integer(config, "Soul Stone", "HealingAmount", 60, 1, 100_000,
                "Maximum health restored to each wounded player in range.");
            FreezeDuration = Float(config, "Time Stone", "FreezeDurationSeconds", 8f, 0.1f, 120f,
                "Duration of the freeze and stun on affected enemies.");
            ConcealDuration = Float(config, "Mind Stone", "ConcealDurationSeconds", 16f, 0.1f, 300f,
                "Duration of concealment and reduced noise for affected players.");
            BurstDamageMultiplier = Float(config, BurstSection, "PowerDamageMultiplier", 3f, 0.1f, 25f,
                "Damage as a multiple of current Power Stone damage.");
            SoulRoomEnabled = config.Bind("Soul Stone", "VoidRoomEnabled", true,
                "Require a sacrifice to obtain the Soul Stone. Standard maps can generate a connected chamber. A portal is used when a chamber rolls without a suitable dead end.");
            SoulChamberChance = Integer(config, "Soul Stone", "ChamberSpawnChancePercent", 20, 0, 100,
                "Chance to roll the Soul Chamber on a supported map in Quantity mode. In PerStone mode, the chamber uses StoneSpawnChancePercent.");
            SoulSoloOfferingValue = Integer(config, "Soul Stone", "SoloOfferingMinimumValue", 3_000, 1, 100_000_000,
                "Minimum value of the valuable carried into the void when only one player is alive.");
            SoulRewardProtection = Float(config, "Soul Stone", "RewardProtectionSeconds", 5f, 1f, 30f,
                "Seconds the Soul Stone resists impact damage after it launches from the void.");
            SpaceShellEnabled = config.Bind("Space Stone", "FragileShellEnabled", true,
                "Spawn the Space Stone in a fragile shell. Break it before installing the stone.");
            SpaceShellValueBonus = Integer(config, "Space Stone", "ShellValueBonusPercent", 300, 0, 1_000,
                "Extra extraction value while the shell is intact. 300 adds 300 percent, for four times the bare stone's value.");
        }
        internal AbilitySettings Ability(int index) => abilities[index];
        /// <summary>
        /// PerStone mode ignores SoulChamberChance and reuses the shared StoneChance roll rule.
        /// Otherwise the chamber spawns when roll is below the chance: with the default 20, a roll
        /// of 19 succeeds and 20 fails.
        /// </summary>
        internal bool RollSoulChamber(int roll)
        { return SpawnMode.Value == StoneSpawnMode.PerStone
                ? StoneSpawnChance.PerStone(StoneChance.Value, roll) : roll < SoulChamberChance.Value; }
        internal int StonePrice(StoneKind kind) => stonePrices[(int)kind].Value;
        /// <summary>
        /// Computed in long and then truncated. Example: the default 1,800 with a 300 percent bonus
        /// gives 1,800 × 400 / 100 = 7,200.
        /// </summary>
        internal int EncasedSpaceStonePrice()
        { return (int)((long)StonePrice(StoneKind.Space) * (100 + SpaceShellValueBonus.Value) / 100); }
        /// <summary>
        /// A normal cast passes a multiplier of 1; Infinity Burst passes BurstDamageMultiplier, so
        /// the default burst is three times the current Power Stone damage.
        /// </summary>
        internal int Damage(int levelsCompleted, bool burst) => GauntletAbilities.Damage(levelsCompleted, BaseDamage.Value, DamagePerLevel.Value, burst ? BurstDamageMultiplier.Value : 1f);
        /// <summary>
        /// Bit i is set when ability i is enabled: all seven enabled gives 127, and disabling only
        /// slot 6 gives 63.
        /// </summary>
        internal int EnabledAbilityMask()
        {
            int mask = 0;
            for (int i = 0; i < abilities.Length; i++) if (abilities[i].Enabled.Value) mask |= 1 << i;
            return mask;
        }
        private void Stone(ConfigFile config, StoneKind kind, int price, float radius, float cooldown)
        {
            // The enum name plus " Stone" yields sections such as "Power Stone", the same names
            // bound by literal string later, so a stone's price, ability and effect entries share
            // one section.
            string section = kind + " Stone";
            stonePrices[(int)kind] = Integer(config, section, "ExtractValue", price, 1, 50_000,
                "Base value in dollars before damage, when sold at extraction.");
            abilities[(int)kind] = new AbilitySettings(config, section, radius, cooldown, kind == StoneKind.Space);
        }
        /// <summary>
        /// The AcceptableValueRange makes BepInEx clamp out-of-range values to the bounds; Float
        /// below does the same for floats.
        /// </summary>
        private static ConfigEntry<int> Integer(ConfigFile config, string section, string key, int value,
            int minimum, int maximum, string description)
        { return config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(minimum, maximum))); }
        private static ConfigEntry<float> Float(ConfigFile config, string section, string key, float value,
            float minimum, float maximum, string description)
        { return config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum))); }
        /// <summary>
        /// Exact float equality with the former default; DefaultValue is typed object and is cast
        /// back to float.
        /// </summary>
        private static void UpdateDefault(ConfigEntry<float> entry, float previous)
        { if (entry.Value == previous) entry.Value = (float)entry.DefaultValue; }
        // Spatial abilities use radius. Teleport uses it only for its on-screen effect.
        internal sealed class AbilitySettings
        {
            internal ConfigEntry<bool> Enabled { get; }
            internal ConfigEntry<float> Range { get; }
            internal ConfigEntry<float> Cooldown { get; }
            /// <summary>
            /// The teleport flag changes both key name and bounds: AnimationRadiusMeters allows 0.5
            /// to 12, RangeMeters 0.5 to 100. Cooldown is 0 to 600 either way.
            /// </summary>
            internal AbilitySettings(ConfigFile config, string section, float radius, float cooldown,
                bool teleport = false)
            {
                Enabled = config.Bind(section, "Enabled", true, "Allow this ability to be selected and cast.");
                Range = teleport
                    ? Float(config, section, "AnimationRadiusMeters", radius, 0.5f, 12f,
                        "Size of the teleport effect in meters. Teleport distance is map-wide.")
                    : Float(config, section, "RangeMeters", radius, 0.5f, 100f,
                        "Maximum distance from the gauntlet to affected targets, in meters.");
                Cooldown = Float(config, section, "CooldownSeconds", cooldown, 0f, 600f,
                    "Recharge time after casting, in seconds. Zero disables the cooldown for this cast.");
            }
        }
    }
}
