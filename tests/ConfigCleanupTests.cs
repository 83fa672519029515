/*
 * Tests the rules of ConfigCleanup against config files written into a temporary folder. Each test
 * first writes files whose header names a plugin and a version, in the current or the legacy form.
 * It then checks three things: which active files PrepareActive empties or takes over, which
 * migrations the Needs checks report for a given version, and which copies DeleteDuplicates
 * removes from a game folder and a roaming folder of profiles. xUnit builds a new instance for
 * each test, so every test gets its own root, and Dispose deletes that root with everything under
 * it.
 */
using BepInEx;
using BepInEx.Configuration;
using InfinityStones;

namespace InfinityStones.Tests;

// The rules ConfigCleanup rests on, in a temporary folder of its own.
public sealed class ConfigCleanupTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("cleanup").FullName;
    private string Config => Path.Combine(root, "BepInEx", "config");
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Writes a two-line header naming the plugin, its version and GUID, in the current or the
    /// legacy form, followed by one setting, creating folders first; the path is returned so tests
    /// can check the file afterwards.
    /// </summary>
    private string Write(string path, string version, bool legacy = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, legacy
            ? $"## Settings file was created by plugin Infinity Stones v{version}\n## Plugin GUID: syvetor.repo.infinitystones\n\n[Gauntlet]\nPrice = 5000\n"
            : $"## Settings file was created by plugin infinitystones v{version}\n## Plugin GUID: infinitystones\n\n[Gauntlet]\nPrice = 5000\n");
        return path;
    }

    /// <summary>
    /// Opens the active file through BepInEx with saveOnInit false, so creating the ConfigFile
    /// reads the test's file without first saving over it.
    /// </summary>
    private ConfigFile Active() => new(Path.Combine(Config, "infinitystones.cfg"), false,
        new BepInPlugin("infinitystones", "infinitystones", "0.7.2"));

    [Theory]
    [InlineData("0.6.2", false, true)]   // a current-name header before 0.6.3 is emptied
    [InlineData("0.6.3", false, false)]
    [InlineData("0.6.2", true, false)]   // the legacy header counts from 0.6.2
    [InlineData("0.6.1", true, true)]
    public void ActiveFileIsEmptiedOnlyBelowItsHeadersVersion(string version, bool legacyHeader, bool emptied)
    {
        string active = Write(Path.Combine(Config, "infinitystones.cfg"), version, legacyHeader);
        Assert.Equal(emptied, ConfigCleanup.PrepareActive(Active()));
        Assert.Equal(emptied, File.ReadAllText(active) == "");
    }

    [Theory]
    [InlineData("0.6.2", true)]
    [InlineData("0.6.1", false)]
    public void LegacyFileIsTakenOverFromItsResetVersion(string version, bool taken)
    {
        Write(Path.Combine(Config, "syvetor.repo.infinitystones.cfg"), version, legacy: true);
        Assert.Equal(taken, ConfigCleanup.PrepareActive(Active()));
        Assert.Equal(taken, File.Exists(Path.Combine(Config, "infinitystones.cfg")));
    }

    [Theory]
    [InlineData("0.6.5", true, true, true)]
    [InlineData("0.6.9", false, true, true)]
    [InlineData("0.7.0", false, false, true)]
    [InlineData("0.7.1", false, false, false)]
    public void MigrationsApplyBeforeTheirVersion(string version, bool swap, bool abilities, bool cooldowns)
    {
        Write(Path.Combine(Config, "infinitystones.cfg"), version);
        ConfigFile config = Active();
        Assert.Equal(swap, ConfigCleanup.NeedsControlSwap(config));
        Assert.Equal(abilities, ConfigCleanup.NeedsAbilityUpdate(config));
        Assert.Equal(cooldowns, ConfigCleanup.NeedsCooldownUpdate(config));
    }

    [Fact]
    public void AFileWithoutAHeaderNeedsNoMigration()
    {
        Directory.CreateDirectory(Config);
        File.WriteAllText(Path.Combine(Config, "infinitystones.cfg"), "[Gauntlet]\nPrice = 5000\n");
        // With no header line there is no version to compare, and no control swap is reported.
        Assert.False(ConfigCleanup.NeedsControlSwap(Active()));
    }

    [Fact]
    public void DuplicatesAreDeletedButOtherPluginsAndCurrentProfileCopiesAreKept()
    {
        string game = Path.Combine(root, "game"), roaming = Path.Combine(root, "roaming");
        string active = Write(Path.Combine(game, "BepInEx", "config", "infinitystones.cfg"), "0.7.2");
        string other = Path.Combine(game, "BepInEx", "config", "other.cfg");
        File.WriteAllText(other, "## Settings file was created by plugin other v1.0\n## Plugin GUID: other\n");
        string owned = Write(Path.Combine(game, "BepInEx", "config", "renamed.cfg"), "0.7.2");
        string nested = Write(Path.Combine(game, "Backup", "BepInEx", "config", "infinitystones.cfg"), "0.7.2");
        string profiles = Path.Combine(roaming, "r2modmanPlus-local", "REPO", "profiles");
        string current = Write(Path.Combine(profiles, "Default", "BepInEx", "config", "infinitystones.cfg"), "0.7.2");
        string stale = Write(Path.Combine(profiles, "Old", "BepInEx", "config", "infinitystones.cfg"), "0.6.0");
        string example = Path.Combine(game, "BepInEx", "plugins", "Mod", "InfinityStones.example.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(example));
        File.WriteAllText(example, "");
        var warnings = new List<string>();

        // The four deletions are renamed.cfg, whose header names this plugin, the backup copy, the
        // Old profile's copy and the example file; other.cfg names another plugin and survives, as
        // do the active file and the Default profile's copy.
        Assert.Equal(4, ConfigCleanup.DeleteDuplicates(active, game, roaming, warnings.Add));
        Assert.True(File.Exists(active) && File.Exists(other) && File.Exists(current));
        Assert.False(File.Exists(owned) || File.Exists(nested) || File.Exists(stale) || File.Exists(example));
        Assert.Empty(warnings);
    }

    [Fact]
    public void AFileThatCannotBeRemovedIsReportedAndSkipped()
    {
        string game = Path.Combine(root, "game");
        string active = Write(Path.Combine(game, "BepInEx", "config", "infinitystones.cfg"), "0.7.2");
        string locked = Write(Path.Combine(game, "BepInEx", "config", "syvetor.repo.infinitystones.cfg"), "0.6.2", legacy: true);
        string stale = Write(Path.Combine(game, "Backup", "BepInEx", "config", "infinitystones.cfg"), "0.6.0");
        // An immutable file cannot be deleted, even by root; where the file system has no such flag there is nothing to check.
        if (!Chattr("+i", locked)) return;
        try
        {
            var warnings = new List<string>();
            // No roaming folder is given; the stale backup is still deleted, so the count is 1,
            // and the locked file yields exactly one warning naming its path.
            Assert.Equal(1, ConfigCleanup.DeleteDuplicates(active, game, "", warnings.Add));
            Assert.StartsWith($"Could not check or remove old Infinity Stones configuration at '{locked}'", Assert.Single(warnings));
            Assert.False(File.Exists(stale));
        }
        finally { Chattr("-i", locked); }
    }

    /// <summary>
    /// Returns false when chattr fails or cannot be started, since Process.Start throws
    /// Win32Exception for a missing program, so the test ends early there; stderr is redirected to
    /// keep chattr's messages out of the console.
    /// </summary>
    private static bool Chattr(string flag, string path)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chattr", [flag, path]) { RedirectStandardError = true })!;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    [Fact]
    public void FoldersBehindALinkAreNotSearched()
    {
        string game = Path.Combine(root, "game"), elsewhere = Path.Combine(root, "elsewhere");
        string active = Write(Path.Combine(game, "BepInEx", "config", "infinitystones.cfg"), "0.7.2");
        string hidden = Write(Path.Combine(elsewhere, "BepInEx", "config", "infinitystones.cfg"), "0.6.0");
        // The stale copy is reachable only through a symbolic link inside the game folder; a count
        // of 0 and the file's survival show that the link is not followed.
        Directory.CreateSymbolicLink(Path.Combine(game, "Linked"), elsewhere);
        Assert.Equal(0, ConfigCleanup.DeleteDuplicates(active, game, "", _ => { }));
        Assert.True(File.Exists(hidden));
    }
}
