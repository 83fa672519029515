namespace InfinityStones.Tests;

// Job 22: a second player's requests go to the host, which checks them and answers that player.
public sealed class MultiplayerTests : IDisposable
{
    private readonly GameRun game = new();
    public void Dispose() => game.Dispose();

    // Two players, the first hosting; the second holds a bought gauntlet.
    private static readonly string[] Room = { "players 2", "run", "config Spawns.StoneSpawnChancePercent 0",
        "config Soul Stone.ChamberSpawnChancePercent 100", "level Arctic", "spawn Item Infinity Gauntlet", "as 2 grab Gauntlet" };

    private string Play(params string[] commands) => game.Run(Room.Concat(commands).ToArray());

    [Fact]
    public void TheSecondPlayersRequestsRunOnTheHost()
    {
        string output = Play("config Power Stone.BaseDamage 200", "config Reality Stone.Enabled false",
            "spawn Valuable Reality Stone -1.5 0.2 -1", "as 2 press G", "spawn Valuable Power Stone -1.5 0.2 -1", "as 2 press G",
            "as 2 hold R", "as 2 up R", "as 2 move 0 0 10", "as 2 look 0 1 18", "as 2 interact", "wait 2", "list Enemy",
            "spawn Valuable Encased Space Stone 20 0 0", "impact Encased 300", "as 2 list Space",
            "as 2 drop", "as 2 move Soul Chamber", "as 2 interact", "list Player 2");
        // The host installs and answers player 2, whose copy shows the host's mask, enabled abilities and damage.
        Assert.Contains("[player 2 focus] Reality Stone installed.", output);
        Assert.Contains("[player 2 prompt] No ability enabled  |  [G] Insert", output);
        Assert.Contains("[player 2 gui] Power Stone 200 damage |", output);
        // Player 2's cast: the beam shows for both, and only the host's copy hurts.
        Assert.Contains("[player 2 focus] Power Stone beam fired.", output);
        Assert.Contains("[beam] the host's Power Stone beam, 200 damage", output);
        Assert.Contains("[beam] another client's copy of the Power Stone beam, no damage", output);
        Assert.Contains("Enemy - Sentinel at (0, 0, 18) health 300", output);
        // The shell the host broke is broken on player 2's copy too.
        Assert.Contains("[player 2 value lost] -$5400", output);
        Assert.Contains("Valuable Encased Space Stone at (20, 0, 0) value $1800", output);
        // The host carries out player 2's portal request.
        Assert.Contains("[player 2 gui] [E] Enter Soul Chamber", output);
        Assert.Contains(", 180.35, ", Listing.Lines(output, "Player 2")[0]);
    }

    [Fact]
    public void TheHostRefusesARequestFromAPlayerNotHoldingTheGauntlet()
    {
        string output = Play("as 2 drop", "spawn Valuable Time Stone -1.5 0.2 -1", "as 2 rpc master Gauntlet InsertStoneRPC Time",
            "list Gauntlet", "as 2 grab Gauntlet", "as 2 rpc master Gauntlet InsertStoneRPC Time");
        Assert.Contains("lit sockets: none", output);
        // The same request from the holder is carried out.
        Assert.Single(output.Split('\n'), l => l.Contains("installed"));
        Assert.Contains("[player 2 focus] Time Stone installed.", output);
    }

    [Fact]
    public void TheHostRefusesAnIndexOutOfRangeAndAnAimFarFromTheSender()
    {
        string output = Play("spawn Valuable Power Stone -1.5 0.2 -1", "as 2 press G",
            "as 2 rpc master Gauntlet CastStoneRPC 9 0 1.6 -2 0 0 1", "as 2 rpc master Gauntlet CastStoneRPC -1 0 1.6 -2 0 0 1",
            "as 2 rpc master Gauntlet CastStoneRPC 0 0 1.6 30 0 0 1", "as 2 rpc master Gauntlet CastStoneRPC 0 0 1.6 -2 0 0 1");
        Assert.Equal(1, output.Split("[beam] the host's Power Stone beam").Length - 1);
        Assert.Equal(1, output.Split("Power Stone beam fired.").Length - 1);
    }

    [Fact]
    public void AClientIgnoresAnRpcThatDidNotComeFromTheMaster()
    {
        // Player 3 sends what only the host may send; player 2 and the host both receive it.
        string output = game.Run(Room.Select(c => c == "players 2" ? "players 3" : c).Concat(new[] {
            "spawn Valuable Power Stone -1.5 0.2 -1", "as 2 press G",
            "as 3 rpc others Gauntlet SyncSocketsRPC 63 127 999 999", "as 3 rpc others Gauntlet ShowFeedbackRPC Forged -1",
            "list Gauntlet", "as 2 hold R" }).ToArray());
        Assert.DoesNotContain("Forged", output);
        Assert.Contains("lit sockets: Power Stone\n", output);
        Assert.Contains("[player 2 gui] Power Stone 140 damage | Space Stone |", output);
        Assert.DoesNotContain("999 damage", output);
    }
}
