/*
 * Runs the example host against a prepared temporary folder, then checks the config file it writes
 * under the game root and the lines it prints while loading. Files seeded with GameRun.Write
 * before Run let the tests check three things: old values migrated, extra copies removed and files
 * elsewhere left alone, and a file under the legacy GUID taken over.
 */
namespace InfinityStones.Tests;

// Jobs 1 and 2: loading the plug-in, and cleaning old configuration on the way.
public sealed class LoadingTests : IDisposable
{
    private readonly GameRun game = new();
    public void Dispose() => game.Dispose();

    [Fact]
    public void LoadingWritesTheConfigAndAppliesThePatches()
    {
        string output = game.Run("patches");
        string[] lines = File.ReadAllLines(game.ConfigPath);
        Assert.Equal("## Settings file was created by plugin infinitystones v0.7.2", lines[0]);
        Assert.Equal("## Plugin GUID: infinitystones", lines[1]);
        // Every setting of ModSettings, under its section.
        Assert.Equal(53, lines.Count(l => l.Contains(" = ")));
        Assert.Contains("StoneSpawnChancePercent = 10", lines);
        // The main plug-in must load before its upgrade compatibility part.
        Assert.True(output.IndexOf("Loading [infinitystones 0.7.2]") < output.IndexOf("Loading [infinitystones (upgrade compatibility) 0.7.2]"));
        Assert.Contains("patched RunManager.Awake by infinitystones", output);
        Assert.Contains("patched PhysGrabObjectImpactDetector.Break by infinitystones", output);
    }

    [Fact]
    public void OldConfigurationIsMigratedAndCopiesRemoved()
    {
        // The old file swaps the two controls, holds an old default cooldown and a 9 m range, has
        // a chosen Mind cooldown of 21, and keeps a section that is no longer written.
        const string Old = "## Settings file was created by plugin infinitystones v0.6.5\n## Plugin GUID: infinitystones\n\n"
            + "[Controls]\nInsertStone = R\nCycleStone = G\n\n[Power Stone]\nCooldownSeconds = 16\nRangeMeters = 9\n\n"
            + "[Mind Stone]\nCooldownSeconds = 21\n\n[Truck Stone Forge]\nEnabled = true\n";
        game.Write("game/BepInEx/config/infinitystones.cfg", Old);
        string stray = game.Write("other/BepInEx/config/infinitystones.cfg", Old);
        // This copy in the mod manager's profile folder is one of the two files removed.
        string profile = game.Write("roaming/r2modmanPlus-local/REPO/profiles/Default/BepInEx/config/infinitystones.cfg",
            Old.Replace("v0.6.5", "v0.6.0"));
        // The empty example file in the plugins folder is the other removed file.
        string example = game.Write("game/BepInEx/plugins/Stones/InfinityStones.example.cfg", "");
        // Another plug-in's config must survive the cleanup.
        game.Write("game/BepInEx/config/other.cfg", "## Settings file was created by plugin other v1.0\n## Plugin GUID: other\n");

        string output = game.Run();
        string[] lines = File.ReadAllLines(game.ConfigPath);
        Assert.Contains("InsertStone = G", lines);
        Assert.Contains("CycleStone = R", lines);
        // The old default cooldown and the 9 m range are raised; a value the user chose stays.
        Assert.Contains("CooldownSeconds = 40", lines);
        Assert.Contains("RangeMeters = 24", lines);
        Assert.Contains("CooldownSeconds = 21", lines);
        Assert.DoesNotContain("[Truck Stone Forge]", lines);
        Assert.False(File.Exists(profile) || File.Exists(example));
        Assert.True(File.Exists(stray)); // another game root is not searched
        Assert.True(File.Exists(Path.Combine(game.Root, "BepInEx/config/other.cfg")));
        Assert.Contains("Cleaned old Infinity Stones configuration. Removed 2 extra file(s).", output);
    }

    [Fact]
    public void ALegacyFileIsTakenOver()
    {
        // The file under the legacy GUID supplies its Price and is then deleted, which counts as
        // one removed file.
        string legacy = game.Write("game/BepInEx/config/syvetor.repo.infinitystones.cfg",
            "## Settings file was created by plugin Infinity Stones v0.6.2\n## Plugin GUID: syvetor.repo.infinitystones\n\n[Gauntlet]\nPrice = 5000\n");
        string output = game.Run();
        Assert.Contains("Price = 5000", File.ReadAllLines(game.ConfigPath));
        Assert.False(File.Exists(legacy));
        Assert.Contains("Cleaned old Infinity Stones configuration. Removed 1 extra file(s).", output);
    }
}
