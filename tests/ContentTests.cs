namespace InfinityStones.Tests;

// Jobs 3 to 7: the content, the shop, the stones in a level, their values and the Space Stone's shell.
public sealed class ContentTests : IDisposable
{
    private readonly GameRun game = new();
    public void Dispose() => game.Dispose();

    [Fact]
    public void StartingARunRegistersTheContentOnce()
    {
        string output = game.Run("run", "run", "list registered");
        Assert.Equal(1, output.Split("Registered the Infinity Gauntlet and six Infinity Stones.").Length - 1);
        foreach (string path in new[] { "Items/Item Infinity Gauntlet", "Valuables/Valuable Power Stone", "Valuables/Valuable Space Stone",
                     "Valuables/Valuable Reality Stone", "Valuables/Valuable Soul Stone", "Valuables/Valuable Time Stone",
                     "Valuables/Valuable Mind Stone", "Valuables/Valuable Encased Space Stone", "InfinityStones/Soul Chamber",
                     "InfinityStones/Modules/Soul Chamber" })
            Assert.Contains("registered " + path + "\n", output);
    }

    [Fact]
    public void TheShopStocksTheGauntletOnItsShelfAtTheConfiguredPrice()
    {
        string output = game.Run("run", "config Spawns.GauntletShopChancePercent 100", "shop", "list Item",
            "value Gauntlet 95", "config Gauntlet.Price 200000", "list Gauntlet");
        string[] gauntlet = Listing.Lines(output, "Item Infinity Gauntlet");
        // The first small shelf stands at x -1; 100,000 is 25,000 base value × 4 in the shop: $100K.
        Assert.Equal("1 Item Infinity Gauntlet at (-1, 1, 4) price $100K lit sockets: none", gauntlet[0]);
        // Repriced to $200K, keeping the $5K taken off it since.
        Assert.Equal("1 Item Infinity Gauntlet at (-1, 1, 4) price $195K lit sockets: none", gauntlet[1]);
    }

    [Fact]
    public void TheGauntletIsNotStockedWhenItsChanceFailsOrItWasBought()
    {
        string output = game.Run("run", "config Spawns.GauntletShopChancePercent 0", "shop", "list Gauntlet",
            "config Spawns.GauntletShopChancePercent 100", "spawn Item Infinity Gauntlet", "shop", "list Gauntlet");
        // Neither shop lists it: the first failed its chance, the second follows the purchase.
        Assert.Empty(Listing.Lines(output, "Gauntlet"));
        Assert.Matches(@"Spawned \d+ Item Infinity Gauntlet", output);
    }

    [Fact]
    public void EveryPlannedStoneIsPlacedAtItsValue()
    {
        string output = game.Run("run", "config Spawns.StoneSpawnChancePercent 600", "config Soul Stone.ChamberSpawnChancePercent 0",
            "config Power Stone.ExtractValue 5000", "level Manor", "list Stone");
        Assert.Contains("Placed 5 of 5 planned Infinity Stone drops.", output);
        string[] stones = Listing.Lines(output, "Stone");
        Assert.Equal(5, stones.Length);
        // The Soul Stone waits for the Soul Chamber on a supported level; the Space Stone is encased.
        Assert.DoesNotContain(stones, s => s.Contains("Soul"));
        Assert.Equal(5000, Listing.Value(stones.Single(s => s.Contains("Power Stone"))));
        Assert.Equal(7200, Listing.Value(stones.Single(s => s.Contains("Encased Space Stone"))));
        Assert.Equal(2300, Listing.Value(stones.Single(s => s.Contains("Time Stone"))));
    }

    [Theory]
    [InlineData("Quantity", 250, 2, 3)]
    [InlineData("PerStone", 100, 6, 6)]
    [InlineData("PerStone", 0, 0, 0)]
    public void TheSpawnModeSetsHowManyStonesArePlanned(string mode, int chance, int fewest, int most)
    {
        string output = game.Run("run", $"config Spawns.StoneSpawnMode {mode}", $"config Spawns.StoneSpawnChancePercent {chance}",
            "level Lab", "list");
        // On a level without a chamber, a planned Soul Stone waits behind the portal.
        int count = Listing.Lines(output, "Stone").Length + Listing.Lines(output, "Soul Chamber").Length;
        Assert.InRange(count, fewest, most);
        if (count > 0) Assert.Contains($"Placed {count} of {count} planned Infinity Stone drops.", output);
    }

    [Fact]
    public void AStoneTheGameRollsOutsideThePlanBecomesAnotherValuable()
    {
        // With no stone planned, the tiny and small rolls that pick one of the six registered
        // stones are swapped, so the level holds none.
        string output = game.Run("run", "config Spawns.StoneSpawnChancePercent 0", "level Lab", "list Valuable");
        Assert.True(Listing.Lines(output, "Valuable").Length >= 14);
        Assert.Empty(Listing.Lines(output, "Stone"));
    }

    [Fact]
    public void BreakingTheShellLowersTheValueToTheBareStone()
    {
        string output = game.Run("run", "config Spawns.StoneSpawnChancePercent 600", "level Lab",
            "impact Encased 300", "list Space", "impact Space 300", "list Space");
        string[] space = Listing.Lines(output, "Space Stone");
        Assert.Equal(1800, Listing.Value(space[0]));
        Assert.Contains("[value lost] -$5400", output);
        // The second impact breaks the bare stone as any valuable.
        Assert.Equal(1500, Listing.Value(space[1]));
    }
}
