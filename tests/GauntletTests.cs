/*
 * Scripts the example host through GameRun and checks the lines it prints for the gauntlet's
 * behaviour. Holding builds a shared setup: a run on the Lab with stone spawning at zero chance, a
 * spawned and grabbed gauntlet, then a spawn and "press G" for each named stone. Play appends a
 * test's own commands to such a setup and sends them all to one process. A test that needs a
 * second starting setup uses a fresh GameRun with its own temporary folder. Output is read by
 * substring or through Listing.Lines, which keeps only `list` lines that start with a count.
 */
namespace InfinityStones.Tests;

// Jobs 8 to 19: inserting stones, the prompt, the wheel, every cast, cooldowns and cast effects,
// each played from the example as a player would.
public sealed class GauntletTests : IDisposable
{
    private readonly GameRun game = new();
    public void Dispose() => game.Dispose();

    // A level with no stones of its own, the gauntlet bought and held, and these stones inserted.
    private static string[] Holding(params string[] stones) =>
        new[] { "run", "config Spawns.StoneSpawnChancePercent 0", "level Lab", "spawn Item Infinity Gauntlet", "grab Gauntlet" }
            .Concat(stones.SelectMany(stone => new[] { $"spawn Valuable {stone} Stone", "press G" })).ToArray();

    /// <summary>
    /// The setup goes first, so the level, gauntlet and stones exist before the test's commands
    /// run. Concat builds a new array, so a shared setup such as AllSix is never changed.
    /// </summary>
    private string Play(string[] setup, params string[] commands) => game.Run(setup.Concat(commands).ToArray());

    /// <summary>
    /// Inserts the stones in wheel order, Power at index 0 through Mind at index 5, as RulesTests
    /// maps the sectors.
    /// </summary>
    private static readonly string[] AllSix = Holding("Power", "Space", "Reality", "Soul", "Time", "Mind");

    [Fact]
    public void InsertingAStoneLightsItsSocketAndChangesThePrompt()
    {
        // Holding() with no stones gives a bare gauntlet, so the first prompt printed is the
        // insert-only one checked next.
        string output = Play(Holding(), "spawn Valuable Power Stone", "press G", "list Gauntlet");
        Assert.Contains("[prompt] Infinity Gauntlet  |  [G] Insert", output);
        Assert.Contains("[focus] Power Stone installed.", output);
        Assert.Contains("lit sockets: Power Stone\n", output);
        // The markup is compared exactly, so a change to the stone's colour, spacing or control
        // hints breaks this line.
        Assert.Contains("[prompt] <color=#BC41FF>Power Stone</color>  |  [<u><b>E</b></u>] Cast  [Hold R] Wheel  [G] Insert", output);
    }

    [Fact]
    public void AStoneHeldNextToTheGauntletIsInsertedToo()
    {
        // Dropping the gauntlet frees the hand to grab the Mind Stone, and G still inserts it into
        // the gauntlet lying nearby.
        string output = Play(Holding(), "drop", "spawn Valuable Mind Stone", "grab Mind", "press G", "list Gauntlet");
        Assert.Contains("[focus] Mind Stone installed.", output);
        Assert.Contains("lit sockets: Mind Stone\n", output);
    }

    [Fact]
    public void InsertingIsRefusedWithTheReason()
    {
        // Each refusal has its own move. At 20 0 20 no stone is near. Back at the origin, a second
        // Power Stone is a duplicate. At 6 0 0 the stone is still encased. At 0 0 27 the stone is
        // beside the extraction point, which the Space Stone test places near z 28.
        string output = Play(Holding("Power"), "move 20 0 20", "press G", "move 0 0 0",
            "spawn Valuable Power Stone", "press G", "move 6 0 0", "spawn Valuable Encased Space Stone", "press G",
            "move 0 0 27", "spawn Valuable Time Stone", "press G", "list Gauntlet");
        Assert.Contains("[focus] Bring an Infinity Stone next to the gauntlet.", output);
        Assert.Contains("[focus] Power Stone is already installed.", output);
        Assert.Contains("[focus] Break the Space Stone's shell before installing it.", output);
        Assert.Contains("[focus] Move the stone away from extraction first.", output);
        // Only the first Power Stone is lit, so none of the four refused attempts inserted
        // anything.
        Assert.Contains("lit sockets: Power Stone\n", output);
    }

    [Fact]
    public void TheWheelSelectsThePointedStoneAndBlocksTheExpressionWheel()
    {
        // Pointing the mouse right lands in the Reality sector, index 2, and releasing R selects
        // it.
        string output = Play(Holding("Power", "Reality"), "hold R", "mouse 150 0", "up R");
        Assert.Contains("[expression wheel] blocked", output);
        // Burst's 420 is three times the Power Stone's 140, matching the burst test below.
        Assert.Contains("[gui] Power Stone 140 damage | Space Stone | > Reality Stone < | Soul Stone | Time Stone | Mind Stone | Infinity Burst 420 damage | Release R to select", output);
        // EndsWith makes the Reality prompt the last thing printed, so the selection takes effect
        // when R is released.
        Assert.EndsWith("[prompt] <color=#FF3A44>Reality Stone</color>  |  [<u><b>E</b></u>] Cast  [Hold R] Wheel  [G] Insert\n", output);
    }

    [Fact]
    public void ThePowerBeamHurtsTheEnemyItIsAimedAtButNotThroughAWall()
    {
        // A cooldown of 0 lets the second cast through. The first beam takes the sentinel at z 18
        // from 500 to 360. The second, fired from 4 0 12, leaves it at 360.
        string output = Play(Holding("Power"), "config Power Stone.CooldownSeconds 0", "move 0 0 10", "look 0 1 18", "interact", "wait 2",
            "list Enemy", "move 4 0 12", "look 0 1 18", "interact", "wait 2", "list Enemy");
        Assert.Contains("[focus] Power Stone beam fired.", output);
        Assert.Contains("[sound] beam", output);
        // The name and position together pick this sentinel out of the others the level holds.
        string[] enemy = Listing.Lines(output, "Enemy - Sentinel at (0, 0, 18)");
        Assert.EndsWith("health 360", enemy[0]);
        Assert.EndsWith("health 360", enemy[1]);
    }

    [Fact]
    public void TheSpaceStoneTakesPlayerAndGauntletToTheExtractionPointThenTheTruck()
    {
        // Without a zero cooldown, the second cast after "complete" would be refused.
        string[] space = Holding("Space").Append("config Space Stone.CooldownSeconds 0").ToArray();
        string output = Play(space, "interact", "list", "complete", "wait 1", "grab Gauntlet", "interact", "list");
        // Beside the button, past the extraction ring; then at the truck once extractions are done.
        Assert.Contains("Player 1 at (2.75, 0.35, 28)", Listing.Lines(output, "Player 1")[0]);
        // The gauntlet arrives 0.6 above the player's height at the same spot.
        Assert.Contains("Item Infinity Gauntlet at (2.75, 0.95, 28)", Listing.Lines(output, "Gauntlet")[0]);
        Assert.Contains("Player 1 at (0, 0.35, 2)", Listing.Lines(output, "Player 1")[1]);
        // With the extraction point gone and the round not complete, there is nowhere to go.
        using var other = new GameRun();
        // A fresh run with the extraction point removed before the first cast reaches the
        // no-destination refusal.
        Assert.Contains("[focus] No safe teleport destination is available.", other.Run(space.Append("remove Extraction").Append("interact").ToArray()));
    }

    [Fact]
    public void TheRealityStoneProtectsAndRestoresValuablesInRange()
    {
        // Each stone takes a 1000 impact. The Time Stone, 2 m away, goes from 2300 to 1300, then
        // gets 30% of 2300 back: 1300 + 690 = 1990.
        string output = Play(Holding("Reality"), "spawn Valuable Time Stone 2 0 0", "spawn Valuable Mind Stone 30 0 0",
            "impact Time 1000", "impact Mind 1000", "interact", "list Stone");
        // 30 percent of the original 2,300 comes back; the one 30 m away keeps its loss.
        Assert.EndsWith("Valuable Time Stone at (2, 0, 0) value $1990 protected 25 s", Listing.Lines(output, "Time Stone")[0]);
        Assert.EndsWith("Valuable Mind Stone at (30, 0, 0) value $1000", Listing.Lines(output, "Mind Stone")[0]);
    }

    [Fact]
    public void TheSoulStoneHealsWoundedPlayersInRange()
    {
        // "players 2" must come before the run starts. Both players lose 30, then player 2 moves
        // 40 m off before the cast.
        string output = game.Run(new[] { "players 2" }.Concat(Holding("Soul")).Concat(new[]
            { "hurt Player 1 30", "hurt Player 2 30", "as 2 move 40 0 0", "interact", "list Player" }).ToArray());
        Assert.EndsWith("health 100/100", Listing.Lines(output, "Player 1")[0]);
        Assert.EndsWith("health 70/100", Listing.Lines(output, "Player 2")[0]);
    }

    [Fact]
    public void TheTimeStoneFreezesEnemiesInRange()
    {
        // From z 12, the sentinel at z 18 is 6 m away and the one at z 46 is 34 m away.
        string output = Play(Holding("Time"), "move 0 0 12", "interact", "list Enemy");
        Assert.Contains("Enemy - Sentinel at (0, 0, 18) health 500 frozen 8 s", output);
        // The trailing newline proves that line carries no "frozen" suffix.
        Assert.Contains("Enemy - Sentinel at (0, 0, 46) health 500\n", output);
    }

    [Fact]
    public void TheMindStoneConcealsPlayersInRange()
    {
        string output = game.Run(new[] { "players 2" }.Concat(Holding("Mind")).Concat(new[]
            { "as 2 move 40 0 0", "interact", "list Player" }).ToArray());
        Assert.Contains("concealed 16 s", Listing.Lines(output, "Player 1")[0]);
        Assert.DoesNotContain("concealed", Listing.Lines(output, "Player 2")[0]);
    }

    [Fact]
    public void TheBurstNeedsAllSixAndHurtsEnemiesInRange()
    {
        // Releasing R without moving the mouse leaves the pointer in the centre, which selects the
        // Burst.
        string output = Play(AllSix, "move 0 0 10", "hold R", "up R", "interact", "list Enemy");
        Assert.Contains("[focus] Infinity Burst unlocked.", output);
        Assert.Contains("[focus] Infinity Burst activated.", output);
        // 140 × 3 to the enemy 8 m away; the one 36 m away is out of the 18 m range.
        Assert.Contains("Enemy - Sentinel at (0, 0, 18) health 80", output);
        Assert.Contains("Enemy - Sentinel at (0, 0, 46) health 500\n", output);
    }

    [Fact]
    public void CastingTooSoonIsRefusedByTheCooldownMode()
    {
        // Under the default shared mode, the Mind cast blocks the very next cast, which names the
        // whole gauntlet.
        string shared = Play(Holding("Mind", "Reality"), "interact", "interact");
        Assert.Contains("[focus] Gauntlet recharging (40 s).", shared);
        using var other = new GameRun();
        // Prepend places the mode before "run". The spawned Power Stone gives the Reality cast a
        // valuable in range after the wheel turns to it.
        string perAbility = other.Run(Holding("Mind", "Reality").Prepend("config Gauntlet.CooldownMode PerAbility")
            .Concat(new[] { "spawn Valuable Power Stone 2 0 0", "interact", "interact", "hold R", "mouse 150 0", "up R", "interact" }).ToArray());
        Assert.Contains("[focus] Mind Stone recharging (40 s).", perAbility);
        Assert.Contains("[focus] Reality Stone activated.", perAbility);
    }

    [Fact]
    public void ACastWithNoTargetSpendsNoCooldown()
    {
        // The first cast, at the spawn point, finds no enemy. The cast after moving succeeds, so
        // the refused cast started no cooldown.
        string output = Play(Holding("Time"), "interact", "move 0 0 12", "interact");
        Assert.Contains("[focus] No target in range.", output);
        Assert.Contains("[focus] Time Stone activated.", output);
    }

    [Fact]
    public void ACastShowsThePulseAndPlaysTheDeviceSound()
    {
        // The doubled duration stretches the pulse. The second cast has lights switched off, and
        // the third runs with photosensitivity on and lights back on.
        string output = Play(Holding("Mind"), "config Animations.DurationMultiplier 2", "config Mind Stone.CooldownSeconds 0",
            "interact", "wait 1.5", "list Gauntlet", "wait 0.2", "config Animations.DynamicLights false", "interact",
            "config Animations.DynamicLights true", "photosensitivity on", "wait 2", "interact");
        Assert.Contains("[sound] device", output);
        // Keeps the effect lines and the gauntlet's list lines in their printed order, so each
        // index maps to one event.
        string[] effects = output.Split('\n').Where(l => l.StartsWith("[effect]") || Listing.Lines(l, "Item Infinity Gauntlet").Length > 0).ToArray();
        Assert.Matches(@"^\[effect\] Mind Stone pulse at .*, light FFE239$", effects[0]);
        // Still there after 1.5 s with the duration doubled, gone after 1.6 s.
        Assert.Contains("Item Infinity Gauntlet", effects[1]);
        Assert.Equal("[effect] Mind Stone pulse ended", effects[2]);
        // The cast made with dynamic lights off shows its pulse without a light.
        Assert.EndsWith(", no light", effects[3]);
        // Photosensitivity drops the light even with dynamic lights switched back on.
        Assert.EndsWith(", no light", effects[5]);
    }
}
