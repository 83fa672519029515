/*
 * Runs scripted game sessions through GameRun and checks the printed output and the built scene
 * for the Soul Chamber. The tests cover where the chamber is planned, how the room's horizon bands
 * are placed, the portal used when a level has no dead end, and the sacrifice rules for a lone
 * player and for a team. Commands run in the given order. The Chamber prefix sets the spawn chance
 * to 100 percent before the level loads, so the chamber is always placed.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace InfinityStones.Tests;

// Jobs 20 and 21: where the Soul Chamber stands, and the sacrifice for the Soul Stone.
public sealed class SoulChamberTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so no two tests share a
    /// game run.
    /// </summary>
    private readonly GameRun game = new();
    public void Dispose() => game.Dispose();

    // The Manor's chamber takes the dead end at (0, 0, 56): its ledge is at z 59, its pit beyond.
    private static readonly string[] Chamber = { "run", "config Soul Stone.ChamberSpawnChancePercent 100", "level Manor" };
    /// <summary>
    /// Falling at z 60.5 lands past the ledge at z 59, which is over the pit.
    /// </summary>
    private const string Jump = "fall 0 -1 60.5";

    [Fact]
    public void TheChamberTakesADeadEndOfASupportedLevel()
    {
        string output = game.Run(Chamber.Append("list Soul").ToArray());
        Assert.Contains("Planned the Soul Chamber in a Manor dead end.", output);
        Assert.Contains("Module - Soul Chamber at (0, 0, 56)", output);
    }

    [Fact]
    public void TheHorizonBandsHangFlatBetweenTheFloorAndTheSkyBehindTheEclipse()
    {
        Transform room = SoulRoomModel.BuildConnected(new GameObject("Dead end").transform);
        // The true argument makes inactive children count too; exactly three objects may carry
        // either name.
        Transform[] bands = room.GetComponentsInChildren<Transform>(true).Where(t => t.name is "Copper horizon" or "Horizon side").ToArray();
        Assert.Equal(3, bands.Length);
        foreach (Transform band in bands)
        {
            Bounds mesh = band.GetComponent<MeshFilter>().sharedMesh.bounds;
            // The bits of corner choose min or max on each axis: corner 5 (binary 101) gives max
            // x, min y and max z.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 at = band.TransformPoint(new Vector3(corner % 2 == 0 ? mesh.min.x : mesh.max.x,
                    corner / 2 % 2 == 0 ? mesh.min.y : mesh.max.y, corner / 4 == 0 ? mesh.min.z : mesh.max.z));
                // The floor's top is at -.06 and the sealed sky's underside at 4.35; the eclipse discs stand at z 7.06.
                Assert.InRange(at.y, -.06f, 4.35f);
                // Only the copper band must lie wholly behind the eclipse discs; the side bands
                // are checked for height alone.
                if (band.name == "Copper horizon") Assert.True(at.z >= 7.06f, $"{band.name} reaches z {at.z}");
            }
        }
    }

    [Fact]
    public void WithoutADeadEndThePortalLeadsInAndOut()
    {
        string output = game.Run("run", "config Soul Stone.ChamberSpawnChancePercent 100", "config Spawns.StoneSpawnChancePercent 100",
            "level Arctic", "list Soul", "move Soul Chamber", "interact", "list Player", "move ~ ~ ~-1.6", "interact", "list Player");
        // Captures the portal's x and z so the player's positions can be compared against them
        // below.
        Match at = Regex.Match(output, @"Soul Chamber at \((\S+), 0, (\S+)\)");
        Assert.True(at.Success, output);
        Assert.Contains("Placed 2 of 2 planned Infinity Stone drops.", output);
        Assert.Contains("[gui] [E] Enter Soul Chamber", output);
        Assert.Contains("[gui] [E] Return to the level", output);
        // Into the chamber 180 m above the portal, then back at the portal.
        string[] player = Listing.Lines(output, "Player 1");
        // The first listing after entering keeps the portal's x and adds 180 to the 0.35 standing
        // height; z is not checked here.
        Assert.Contains($"at ({at.Groups[1].Value}, 180.35, ", player[0]);
        Assert.Contains($"at ({at.Groups[1].Value}, 0.35, {at.Groups[2].Value})", player[1]);
    }

    [Fact]
    public void AloneTheVoidTakesAValuableWorthTheOfferingForTheStone()
    {
        // First with a valuable worth less than the offering, then with one worth more.
        string output = game.Run(Chamber.Concat(new[] { "spawn Valuable Power Stone 0 0 58", "grab Power", "move 0 0 59", Jump, "list Player",
            "spawn Valuable Encased Space Stone 0 0 58", "wait 1", "grab Encased", "move 0 0 59", Jump, "wait 1.5", "list", "move 0 0 59", Jump }).ToArray());
        Assert.Contains("[gui] Carry a valuable worth $3,000 and jump into the void.", output);
        Assert.Contains("[focus] Carry a valuable worth at least $3,000 into the void.", output);
        // The first Player listing comes after the Power Stone jump and shows the player at z
        // 55.4, short of the ledge at z 59.
        Assert.Contains("Player 1 at (-0.69, 0.35, 55.4)", Listing.Lines(output, "Player 1")[0]);
        Assert.Contains("[focus] The void accepted your offering.", output);
        // The offering is gone and the Soul Stone has landed on the ledge.
        Assert.Empty(Listing.Lines(output, "Encased"));
        Assert.Contains("Valuable Soul Stone at (0, 0.24, 57.42)", output);
        // The third jump, made after the stone has landed, only gets the claimed message.
        Assert.Contains("[focus] The Soul Stone has already been claimed.", output);
        Assert.Contains("[gui] The Soul Stone has already been claimed.", output);
    }

    [Fact]
    public void WithOthersALivingTeammateMustStayInTheChamber()
    {
        string output = game.Run(new[] { "players 2" }.Concat(Chamber).Concat(new[] { "move 0 0 59", Jump,
            "as 2 move 0 0 52", "move 0 0 59", Jump, "list" }).ToArray());
        Assert.Contains("[gui] Jump into the void to sacrifice your character. Leave a teammate on the ledge.", output);
        Assert.Contains("[focus] A living teammate must stay on the ledge to receive the Soul Stone.", output);
        // The first Player 1 listing comes after the accepted jump, so the sacrifice leaves that
        // character at zero health.
        Assert.Contains("health 0/100", Listing.Lines(output, "Player 1")[0]);
        Assert.Contains("Valuable Soul Stone at", output);
    }
}
