using System;

namespace InfinityStones;

internal static class GauntletAbilities
{
    internal const int StoneCount = 6;
    internal const int FullMask = 0b111111;
    internal const int Burst = StoneCount;
    internal const string BurstName = "Infinity Burst";
    internal const float WheelCenterRadius = 0.37f;
    private const float SectorAngle = 2f * MathF.PI / StoneCount;

    internal static int Damage(int levelsCompleted, int baseDamage, int damagePerLevel, float multiplier)
    {
        // long avoids overflow. Negative levels count as 0, and the result is capped at 1e9. For
        // example, base 10, 5 per level, 3 levels and ×1.5 give 37.5, which rounds to 38.
        long raw = baseDamage + (long)damagePerLevel * Math.Max(0, levelsCompleted);
        return (int)Math.Min(1000000000, Math.Round((double)raw * multiplier,
            MidpointRounding.AwayFromZero));
    }

    internal static bool IsIndex(int index) => index is >= 0 and <= Burst;
    internal static bool IsInstalled(int mask, int index) =>
        index == Burst ? mask == FullMask : index is >= 0 and < StoneCount && (mask & 1 << index) != 0;

    internal static int WheelIndex(float x, float y)
    {
        if (x * x + y * y < WheelCenterRadius * WheelCenterRadius)
            return Burst;
        // Each sector spans 60° and sector 0 is centred on +y. Adding StoneCount keeps negative
        // angles in 0..5.
        return ((int)MathF.Floor(MathF.Atan2(x, y) / SectorAngle + 0.5f) + StoneCount)
            % StoneCount;
    }
}
