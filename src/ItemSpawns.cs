/*
 * Plans and places the stone drops for each generated level, on the host or in singleplayer only.
 * A LevelLoot plan is created lazily per LevelGenerator through a weak table, so the shop patches
 * and the valuable-spawn patches read the same dice rolls for one level. While the level
 * generates, tiny and small valuable volumes are taken over one at a time for queued stones, and
 * any stone prefab the game picks on its own is swapped for an ordinary valuable. Once generation
 * completes, leftover stones go to free volumes or mission floor points, the soul room is tried,
 * and the placed count is logged.
 */
using HarmonyLib;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace InfinityStones {
    /// <summary>
    /// Fixed look data for the six stone kinds: a colour, a side count and a width for each.
    /// </summary>
    internal sealed class StoneDefinition {
        internal static readonly StoneDefinition[] All = {
            new(StoneKind.Power, new Color32(188, 65, 255, 255), 6, .79f),
            new(StoneKind.Space, new Color32(40, 153, 255, 255), 5, .97f),
            new(StoneKind.Reality, new Color32(255, 58, 68, 255), 6, .71f),
            new(StoneKind.Soul, new Color32(255, 141, 37, 255), 7, .77f),
            new(StoneKind.Time, new Color32(63, 232, 100, 255), 6, .9f),
            new(StoneKind.Mind, new Color32(255, 226, 57, 255), 5, .81f),
        };
        internal StoneDefinition(StoneKind kind, Color color, int sides, float width) {
            Kind = kind; Color = color; Sides = sides; Width = width;
        }
        internal StoneKind Kind { get; }
        internal Color Color { get; }
        internal int Sides { get; }
        internal float Width { get; }
        internal string Name => Kind + " Stone";
        /// <summary>
        /// One flag bit per kind, so a set of kinds fits in one int; a kind whose enum value is 3
        /// gives 1 &lt;&lt; 3 = 8.
        /// </summary>
        internal int Bit => 1 << (int)Kind;
    }
    [HarmonyPatch]
    internal static class LootSpawns {
        [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
        [HarmonyPostfix] private static void SetGauntletStock(ShopManager __instance) {
            var gauntlet = Content.ShopItem; var level = LevelGenerator.Instance;
            if (!gauntlet || !level || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The gauntlet is removed first and added back only when allowed, so it never reaches
            // the shop through the game's own list. The stock roll comes from the level's plan, so
            // repeated calls on one level agree.
            __instance.potentialItems.RemoveAll(item => item == gauntlet);
            if (StatsManager.instance.GetItemPurchased(gauntlet) < gauntlet.maxAmountInShop
                && LootByLevel.GetValue(level, CreateLootPlan).StockGauntlet)
                __instance.potentialItems.Add(gauntlet);
        }
        [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemVolumesInScene))]
        [HarmonyPostfix] private static void ReserveGauntletShelf(ShopManager __instance) {
            var gauntlet = Content.ShopItem;
            if (!gauntlet || !SemiFunc.IsMasterClientOrSingleplayer()
                || !__instance.potentialItems.Contains(gauntlet)) return;
            int index = __instance.itemVolumes.FindIndex(volume =>
                volume && volume.itemVolume == gauntlet.itemVolume);
            // -1 means no shelf has the gauntlet's volume type and 0 means that shelf already
            // comes first; in both cases nothing moves.
            if (index <= 0) return;
            var shelf = __instance.itemVolumes[index]; __instance.itemVolumes.RemoveAt(index);
            __instance.itemVolumes.Insert(0, shelf);
        }
        [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.SpawnValuable))]
        [HarmonyPrefix] private static void SelectValuable(ref PrefabRef _valuable,
            ValuableVolume _volume, List<PrefabRef> ___tinyValuables,
            List<PrefabRef> ___smallValuables, out PrefabRef __state) {
            // Stays null unless a stone is substituted, which tells the postfix whether this spawn
            // should count.
            __state = null;
            var level = LevelGenerator.Instance;
            if (!level || Content.StonePrefabs.Count == 0
                || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Stones only take tiny or small volumes, and only while the level is still
            // generating; once FinishStoneDrops sets Finished, no more substitution happens here.
            if (_volume.VolumeType is ValuableVolume.Type.Tiny or ValuableVolume.Type.Small
                && !level.Generated && SemiFunc.RunIsLevel(level.Level)) {
                var loot = LootByLevel.GetValue(level, CreateLootPlan);
                if (!loot.Finished) {
                    // Peek rather than Dequeue: the stone leaves the queue only in
                    // MarkStoneSpawned once the spawn is confirmed, so a failed spawn keeps it for
                    // the next volume or the fallback spots.
                    if (loot.PendingStones.TryPeek(out var stone)) {
                        __state = stone;
                        _valuable = loot.WorldPrefab(stone);
                        return;
                    }
                }
            }
            // If the game itself picked a stone prefab, it is replaced by a random non-stone from
            // the list matching the volume size, or by the ordinary gem when that list has none,
            // so stones appear only where the plan puts them.
            if (!IsStone(_valuable)) return;
            var pool = (_volume.VolumeType == ValuableVolume.Type.Small
                ? ___smallValuables : ___tinyValuables)
                .Where(prefab => prefab != null && prefab.IsValid() && !IsStone(prefab)).ToArray();
            _valuable = pool.Length > 0 ? pool[Rolls.Next(pool.Length)] : Content.OrdinaryGemPrefab;
        }
        [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.SpawnValuable))]
        [HarmonyPostfix] private static void MarkStoneSpawned(ValuableObject __result,
            PrefabRef __state, ValuableVolume _volume) {
            // Dequeues only when the result carries an InfinityStone and the queue head is still
            // the prefab the prefix chose, so one spawn is never counted twice.
            if (__state != null && __result
                && __result.GetComponent<InfinityStone>()
                && LevelGenerator.Instance && LootByLevel.TryGetValue(
                    LevelGenerator.Instance, out var loot)
                && loot.PendingStones.TryPeek(out var next) && next == __state) {
                loot.PendingStones.Dequeue(); loot.RecordSpawn(_volume.transform.position);
            }
        }
        [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.GenerateDoneApply))]
        [HarmonyPostfix] private static void FinishStoneDrops(LevelGenerator __instance) {
            if (!__instance.Generated || !SemiFunc.IsMasterClientOrSingleplayer()
                || !SemiFunc.RunIsLevel(__instance.Level)) return;
            var loot = LootByLevel.GetValue(__instance, CreateLootPlan);
            // Finished is set before anything else, so this runs once per level and SelectValuable
            // stops substituting from here on.
            if (loot.Finished) return;
            loot.Finished = true;
            bool needsPortalFallback = SoulChamberModule.NeedsPortalFallback(__instance);
            // Three planned stones plus the portal fallback give a total of 4 for the final log.
            int total = loot.PlannedCount + (needsPortalFallback ? 1 : 0);
            if (total == 0) return;
            using var spots = ExtraDropSpots(__instance).GetEnumerator();
            // Stones are dequeued only as spots are found; if the spots run out first, the rest
            // stay queued and the log reports the shortfall.
            while (loot.PendingStones.Count > 0 && spots.MoveNext()) {
                var (position, rotation) = spots.Current;
                var spawned = Valuables.SpawnValuable(
                    loot.WorldPrefab(loot.PendingStones.Dequeue()), position, rotation);
                if (spawned) loot.RecordSpawn(position);
            }
            // StoneLocation is the first recorded stone position, or null when none spawned; a
            // successful soul room counts as one spawn.
            if ((loot.SoulRoomPlanned || needsPortalFallback)
                && SoulRoom.TrySpawn(loot.StoneLocation)) loot.SpawnedCount++;
            string message = $"Placed {loot.SpawnedCount} of {total} planned Infinity Stone drops.";
            if (loot.SpawnedCount < total) InfinityStonesPlugin.Log.LogWarning(message);
            else InfinityStonesPlugin.Log.LogInfo(message);
        }
        /// <summary>
        /// Lazily yields free drop spots: first the free valuable volumes up to Big in random
        /// order, then the mission floor points in random order. A spot closer than 1 unit to one
        /// already yielded (squared distance below 1) is skipped.
        /// </summary>
        private static IEnumerable<(Vector3 Position, Quaternion Rotation)>
            ExtraDropSpots(LevelGenerator level) {
            HashSet<Vector3> used = new();
            int physicalLayers = (int)SemiFunc.LayerMaskGetPhysGrabObject();
            int blockingLayers = physicalLayers | LayerMask.GetMask("Default", "PlayerOnlyCollision");
            // Syncs transforms so the overlap and sphere checks below see current collider
            // positions.
            Physics.SyncTransforms();
            foreach (var slot in Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None)
                .Where(slot => slot.isActiveAndEnabled && slot.VolumeType <= ValuableVolume.Type.Big)
                .OrderBy(_ => Rolls.Next())) {
                var position = slot.transform.position;
                // A volume already occupied by a grabbable object is skipped.
                if (slot.OverlapBoxCheck((LayerMask)physicalLayers).Length != 0
                    || used.Any(spot => (spot - position).sqrMagnitude < 1f)) continue;
                used.Add(position); yield return (position, slot.transform.rotation);
            }
            foreach (var point in MissionFloor.Points(level).OrderBy(_ => Rolls.Next())) {
                Vector3 floor;
                // A floor point is skipped when it has no position, lies near a used spot, or a
                // 0.24-radius sphere 0.3 above it touches Default, PlayerOnlyCollision or
                // grabbable colliders. The drop is raised 0.12 and keeps only the point's yaw.
                if (!MissionFloor.TryGetPosition(point, out floor) || used.Any(
                    spot => (spot - floor).sqrMagnitude < 1f) || Physics.CheckSphere(
                    floor + Vector3.up * .3f, .24f, blockingLayers, QueryTriggerInteraction.Ignore)) continue;
                used.Add(floor); yield return (floor + Vector3.up * .12f,
                    Quaternion.Euler(0f, point.transform.eulerAngles.y, 0f));
            }
        }
        /// <summary>
        /// Compares resource paths rather than references, so separate PrefabRef objects for the
        /// same asset still match.
        /// </summary>
        private static bool IsStone(PrefabRef prefab) => Content.StonePrefabs.Any(
            stone => stone.ResourcePath == prefab.ResourcePath);
        /// <summary>
        /// A shared generator; OrderBy with a fresh Next() per element serves as a shuffle
        /// throughout.
        /// </summary>
        private static readonly Random Rolls = new Random();
        /// <summary>
        /// Plans are keyed weakly by generator, so a plan lives only as long as its LevelGenerator
        /// object, and a new generator gets a fresh plan.
        /// </summary>
        private static readonly ConditionalWeakTable<LevelGenerator, LevelLoot> LootByLevel = new();
        private static LevelLoot CreateLootPlan(LevelGenerator level) => new LevelLoot(level);
        /// <summary>
        /// One level's stone plan: which stones to place, how many have spawned and where the first
        /// one landed.
        /// </summary>
        private sealed class LevelLoot {
            /// <summary>
            /// Read once, so every stone in this level gets the same world prefab choice even if
            /// the setting changes mid-level.
            /// </summary>
            private readonly bool spaceShellEnabled = ModSettings.Current.SpaceShellEnabled.Value;
            internal readonly Queue<PrefabRef> PendingStones;
            internal readonly int PlannedCount;
            internal readonly bool SoulRoomPlanned;
            /// <summary>
            /// Next(100) returns 0 to 99, so a chance of 25 passes on 25 of the 100 values. Field
            /// initialisers run before the constructor body, so this roll comes before the stone
            /// rolls.
            /// </summary>
            internal readonly bool StockGauntlet = Rolls.Next(100)
                < ModSettings.Current.GauntletChance.Value;
            internal int SpawnedCount;
            internal Vector3? StoneLocation;
            internal bool Finished;
            internal LevelLoot(LevelGenerator level) {
                var settings = ModSettings.Current;
                int chance = settings.StoneChance.Value;
                bool useSoulRoom = settings.SoulRoomEnabled.Value;
                // When the soul chamber supports this level, the Soul Stone is left out of the
                // candidates entirely.
                bool usesConnectedRoom = useSoulRoom && SoulChamberModule.Supports(level.Level);
                var stones = Content.StonePrefabs
                    .Where(stone => !usesConnectedRoom
                        || stone != Content.SoulStonePrefab);
                // In per-stone mode each candidate passes its own roll and rollCount stays at the
                // full stone count, so Take keeps every stone that passed. Otherwise one roll
                // decides how many shuffled candidates to take.
                int rollCount = Content.StonePrefabs.Count;
                if (settings.SpawnMode.Value == StoneSpawnMode.PerStone)
                    stones = stones.Where(_ => StoneSpawnChance.PerStone(chance, Rolls.Next(100)));
                else rollCount = StoneSpawnChance.Count(chance, Rolls.Next(100));
                var selected = stones.OrderBy(_ => Rolls.Next()).Take(rollCount).ToList();
                // PlannedCount includes a selected Soul Stone even though the next step removes it
                // from the queue; the soul room places it instead, and FinishStoneDrops counts
                // that separately.
                PlannedCount = selected.Count;
                SoulRoomPlanned = useSoulRoom && Content.SoulStonePrefab is { } soulStone
                    && selected.Remove(soulStone);
                PendingStones = new Queue<PrefabRef>(selected);
            }
            internal PrefabRef WorldPrefab(PrefabRef stone)
                => Content.WorldStonePrefab(stone, spaceShellEnabled);
            internal void RecordSpawn(Vector3 position) {
                SpawnedCount++;
                // Only the first spawn position is kept.
                StoneLocation ??= position;
            }
        }
    }
}
