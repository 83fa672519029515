/*
 * The small value types shared by the settings, the stone definitions and the level plan, and the
 * spawn-chance rules that StoneSpawnChancePercent describes.
 */
namespace InfinityStones;

// The order of StoneDefinition.All: each kind's value is its index there and its socket bit.
internal enum StoneKind { Power, Space, Reality, Soul, Time, Mind }

internal enum CooldownMode { Shared, PerAbility }

internal enum StoneSpawnMode { Quantity, PerStone }

internal static class StoneSpawnChance
{
    // Quantity mode: one stone for each full 100 percent, and one more when the roll (0 to 99)
    // falls under the remainder. Example: 250 gives two, and a third for a roll under 50.
    internal static int Count(int chance, int roll) => chance / 100 + (roll < chance % 100 ? 1 : 0);

    // PerStone mode: each stone is kept when its own roll falls under the chance, so 100 to 600
    // always keep it.
    internal static bool PerStone(int chance, int roll) => roll < chance;
}
