/*
 * Defines the stone and Burst index space, the mask tests that gate every ability index, the
 * level-scaled damage formula, and the mapping from a wheel position to an ability.
 */
namespace InfinityStones;

// Runtime validation constants. `Gauntlet` checks these at every cast so a
// hostile wire value cannot widen the ability set.
internal static class GauntletAbilities
{
    internal const int StoneCount = 6;
    /// <summary>
    /// 0b111111, that is 63: all six stones.
    /// </summary>
    internal const int FullMask = (1 << StoneCount) - 1;
    /// <summary>
    /// The Burst takes index 6, the first after the stones, so valid indices run from 0 to 6.
    /// </summary>
    internal const int Burst = StoneCount;
    internal const string BurstName = "Infinity Burst";
    // The wheel geometry shared by the overlay and the selection code.
    internal const float WheelCenterRadius = 0.37f;
    private const float SectorAngle = 2 * System.MathF.PI / StoneCount;

    // The configured value is scaled by run depth, then capped at 10^9.
    internal static int Damage(int levelsCompleted, int baseDamage, int damagePerLevel,
        float multiplier)
    {
        // Example: base 100, 20 per level, 3 levels and multiplier 1.5 give 160 × 1.5 = 240. The
        // long product avoids int overflow, and a negative level count is treated as 0.
        var scaled = baseDamage + (long)damagePerLevel * System.Math.Max(0, levelsCompleted);
        // Midpoints round away from zero, so 2.5 becomes 3.
        return (int)System.Math.Min(1_000_000_000, System.Math.Round(
            scaled * (double)multiplier, System.MidpointRounding.AwayFromZero));
    }
    // A remote peer or a modified client can send any index over an RPC. Every
    // ability reader must pass `int` through this gate first, whether it is
    // reading the list, a shift or the cooldown array.
    internal static bool IsIndex(int index) => index >= 0 && index <= Burst;

    // The single ability test shared by the list, the cooldown and the cast
    // path: a real stone (validated first, so a modified client naming a
    // larger index is refused before the shift) needs its own bit, the Burst
    // needs all of them at once.
    internal static bool IsInstalled(int mask, int index) => index == Burst ? mask == FullMask :
        IsIndex(index) && (mask & (1 << index)) != 0;

    // Maps a wheel position to an ability: the centre is the Burst, the
    // sectors run clockwise from up, starting with stone 0.
    internal static int WheelIndex(float x, float y)
    {
        if (x * x + y * y < WheelCenterRadius * WheelCenterRadius) return Burst;
        // Atan2(x, y) measures clockwise from up, in the range -π to π. Adding 0.5 centres each
        // 60° sector on its direction, and adding StoneCount before the modulo folds negative
        // values. Example: (1, 0) gives 1.5 + 0.5, so index 2; (-1, 0) gives -1, so index 5.
        var angle = System.MathF.Atan2(x, y);
        return ((int)System.MathF.Floor(angle / SectorAngle + 0.5f) + StoneCount) % StoneCount;
    }
}
