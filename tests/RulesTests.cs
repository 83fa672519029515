namespace InfinityStones.Tests;

// The rules the casts, the wheel and the stone plan rest on.
public sealed class RulesTests
{
    [Theory]
    [InlineData(0f, 1f, 0)]      // straight up: the Power Stone
    [InlineData(1f, 0f, 2)]      // right: the Reality Stone
    [InlineData(0f, -1f, 3)]     // down: the Soul Stone
    [InlineData(-1f, 0f, 5)]     // left: the Mind Stone
    [InlineData(0.5f, 0.8f, 1)]  // up and right: the Space Stone
    [InlineData(0.2f, 0.2f, GauntletAbilities.Burst)] // within the centre
    public void TheWheelSectorsRunClockwiseFromTheTop(float x, float y, int index) =>
        Assert.Equal(index, GauntletAbilities.WheelIndex(x, y));

    [Fact]
    public void AnAbilityNeedsItsStoneAndTheBurstNeedsAllSix()
    {
        Assert.True(GauntletAbilities.IsInstalled(0b000100, 2));
        Assert.False(GauntletAbilities.IsInstalled(0b000100, 3));
        Assert.False(GauntletAbilities.IsInstalled(0b011111, GauntletAbilities.Burst));
        Assert.True(GauntletAbilities.IsInstalled(GauntletAbilities.FullMask, GauntletAbilities.Burst));
        // An index from the wire outside the seven abilities is never installed.
        Assert.False(GauntletAbilities.IsInstalled(-1, 31));
        Assert.False(GauntletAbilities.IsInstalled(-1, -1));
    }

    [Theory]
    [InlineData(3, 100, 20, 1.5f, 240)]
    [InlineData(-2, 100, 20, 1f, 100)]      // a negative level count counts as none
    [InlineData(0, 5, 0, 0.5f, 3)]          // 2.5 rounds away from zero
    [InlineData(1000, 1_000_000, 1_000_000, 25f, 1_000_000_000)] // capped
    public void DamageGrowsWithTheLevelsCompleted(int levels, int baseDamage, int perLevel, float multiplier, int damage) =>
        Assert.Equal(damage, GauntletAbilities.Damage(levels, baseDamage, perLevel, multiplier));

    [Fact]
    public void SharedModeWaitsForTheLatestCastAndPerAbilityForItsOwn()
    {
        var cooldowns = new AbilityCooldowns();
        cooldowns.Start(5, 140);
        cooldowns.Start(2, 120);
        Assert.Equal(140, cooldowns.ReadyAt(2, CooldownMode.Shared));
        Assert.Equal(120, cooldowns.ReadyAt(2, CooldownMode.PerAbility));
        Assert.Equal(0, cooldowns.ReadyAt(GauntletAbilities.Burst, CooldownMode.PerAbility));
    }

    [Theory]
    [InlineData(250, 49, 3)]
    [InlineData(250, 50, 2)]
    [InlineData(10, 9, 1)]
    [InlineData(10, 10, 0)]
    [InlineData(600, 99, 6)]
    public void QuantityModeTakesAStoneForEachFullHundredAndRollsTheRest(int chance, int roll, int count) =>
        Assert.Equal(count, StoneSpawnChance.Count(chance, roll));

    [Theory]
    [InlineData(50, 49, true)]
    [InlineData(50, 50, false)]
    [InlineData(100, 99, true)]
    [InlineData(0, 0, false)]
    public void PerStoneModeKeepsAStoneWhenItsRollIsUnderTheChance(int chance, int roll, bool kept) =>
        Assert.Equal(kept, StoneSpawnChance.PerStone(chance, roll));
}
