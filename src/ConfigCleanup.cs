/*
 * Finds and removes Infinity Stones config files from earlier releases by reading the two header
 * lines BepInEx writes at the top of each config file. Each line has a current and a legacy form.
 * PrepareActive keeps, empties or re-seeds the plugin's own file and then reloads the ConfigFile,
 * and the Needs* checks compare the same header version against fixed thresholds. DeleteDuplicates
 * collects game and profile roots, scans their config and plugin folders, and deletes stray copies
 * and example files. TryAccess turns IO and permission errors into warnings.
 */
namespace InfinityStones;

using System;
using BepInEx.Configuration;

/// <summary>
/// Removes stale configuration left by earlier releases of this plugin. An active file whose header
/// predates the current plugin identity is emptied, or taken over from the legacy file name.
/// </summary>
internal static class ConfigCleanup {
    internal const string PluginId = "infinitystones";
    internal const string PluginName = "infinitystones";
    internal const string LegacyPluginId = "syvetor.repo.infinitystones";
    private const string FileName = "infinitystones.cfg";
    private const string LegacyFileName = "syvetor.repo.infinitystones.cfg";
    private const string ExampleName = "InfinityStones.example.cfg";
    private const string VersionHeader = "## Settings file was created by plugin infinitystones v";
    private const string LegacyVersionHeader = "## Settings file was created by plugin Infinity Stones v";
    private const string GuidHeader = "## Plugin GUID: infinitystones";
    private const string LegacyGuidHeader = "## Plugin GUID: syvetor.repo.infinitystones";
    /// <summary>
    /// Minimum versions that count as current: ResetVersion for files with legacy headers,
    /// RenameVersion for files with current headers; the later three back the Needs* checks.
    /// </summary>
    private static readonly Version ResetVersion = new(0, 6, 2);
    private static readonly Version RenameVersion = new(0, 6, 3);
    private static readonly Version ControlSwapVersion = new(0, 6, 7);
    private static readonly Version BeamVersion = new(0, 7, 0);
    private static readonly Version CooldownVersion = new(0, 7, 1);
    /// <summary>
    /// Used for every path and name comparison and for the path sets, so paths that differ only in
    /// letter case count as the same.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Returns true only when it rewrote the active file and reloaded. A missing active file is
    /// copied from the legacy-named file beside it, but only if that file has legacy headers at
    /// v0.6.2 or later. An existing file is emptied unless it is current under either naming:
    /// current GUID with v0.6.1 fails both checks and is cleared, while v0.6.3 is kept.
    /// </summary>
    internal static bool PrepareActive(ConfigFile config) {
        string active = config.ConfigFilePath;
        if (!File.Exists(active)) {
            string legacy = Path.Combine(Path.GetDirectoryName(active)!, LegacyFileName);
            if (!IsRegularFile(legacy) || !HasCurrentHeader(legacy, legacyName: true)) return false;
            File.Copy(legacy, active);
        } else {
            if (!IsRegularFile(active) || HasCurrentHeader(active, legacyName: false) || HasCurrentHeader(active, legacyName: true)) return false;
            File.WriteAllText(active, string.Empty);
        }
        // Reloading makes the in-memory entries match the file just copied or emptied.
        config.Reload();
        return true;
    }
    internal static bool NeedsControlSwap(ConfigFile config) => IsBeforeVersion(config, ControlSwapVersion);
    internal static bool NeedsAbilityUpdate(ConfigFile config) => IsBeforeVersion(config, BeamVersion);
    internal static bool NeedsCooldownUpdate(ConfigFile config) => IsBeforeVersion(config, CooldownVersion);
    /// <summary>
    /// An unreadable or unrecognised header gives false, so such a file is not treated as old.
    /// Example: v0.6.9 is below BeamVersion 0.7.0 but not below ControlSwapVersion 0.6.7.
    /// </summary>
    private static bool IsBeforeVersion(ConfigFile config, Version minimum) {
        string active = config.ConfigFilePath;
        if (!IsRegularFile(active)) return false;
        Version? version = ReadVersion(active, legacyName: false) ?? ReadVersion(active, legacyName: true);
        return version is not null && version < minimum;
    }
    /// <summary>
    /// Returns the number of deleted files. The roots are the game root, the folder above BepInEx
    /// for the active file, and, when roamingData is set, every profile folder of two mod-manager
    /// data locations. Each root, its subfolders and the subfolders of its BepInEx folder are
    /// inspected, but only the roots themselves mark their BepInEx/config files as standard.
    /// </summary>
    internal static int DeleteDuplicates(string activePath, string gameRoot, string roamingData, Action<string> warn) {
        HashSet<string> roots = new(PathComparer) { Path.GetFullPath(gameRoot) };
        // Expects activePath two levels below a folder: .../BepInEx/config/x.cfg yields BepInEx,
        // and its parent becomes the root; any other folder name is used as the root itself.
        DirectoryInfo pluginFolder = new FileInfo(activePath).Directory!.Parent!;
        roots.Add(PathComparer.Equals(pluginFolder.Name, "BepInEx") && pluginFolder.Parent is not null
            ? pluginFolder.Parent.FullName
            : pluginFolder.FullName);
        if (!string.IsNullOrEmpty(roamingData)) {
            AddProfiles(Path.Combine(roamingData, "Thunderstore Mod Manager", "DataFolder", "REPO", "profiles"));
            AddProfiles(Path.Combine(roamingData, "r2modmanPlus-local", "REPO", "profiles"));
        }

        string activeFolder = Path.GetDirectoryName(activePath)!;
        // The active folder is scanned even if no root leads to it.
        HashSet<string> configFolders = new(PathComparer) { activeFolder };
        HashSet<string> exampleFolders = new(PathComparer);
        HashSet<string> standardConfigs = new(PathComparer);
        foreach (string root in roots) {
            InspectRoot(root, standardRoot: true);
            foreach (string child in Directories(root, warn)) InspectRoot(child, standardRoot: false);
            foreach (string child in Directories(Path.Combine(root, "BepInEx"), warn)) InspectRoot(child, standardRoot: false);
        }
        int deleted = 0;
        foreach (string folder in configFolders) TryAccess(folder, warn, () => {
            if (!IsRegularDirectory(folder)) return;
            foreach (string file in Directory.EnumerateFiles(folder, "*.cfg")) {
                if (PathComparer.Equals(file, activePath)) continue;
                TryAccess(file, warn, () => {
                    if (!IsRegularFile(file)) return;
                    string name = Path.GetFileName(file);
                    bool isLegacyName = PathComparer.Equals(name, LegacyFileName);
                    bool isExample = PathComparer.Equals(name, ExampleName);
                    // A .cfg file is a candidate only by a known name or by a GUID line as its
                    // second line; any other file is left alone.
                    if (!isExample && !isLegacyName && !PathComparer.Equals(name, FileName) && !HasOwnerHeader(file)) return;
                    // Another release already regenerated and owns the standard name in this exact folder.
                    if (!isExample && !PathComparer.Equals(folder, activeFolder)
                        && standardConfigs.Contains(file) && HasCurrentHeader(file, isLegacyName)) return;
                    // Anything reaching here is deleted, including current-name copies in config
                    // folders that are not a standard root's BepInEx/config.
                    File.Delete(file);
                    deleted++;
                });
            }
        });
        // Besides config folders, example files are also removed from each collected plugin folder
        // and its direct subfolders.
        foreach (string plugins in exampleFolders) {
            string example = Path.Combine(plugins, ExampleName);
            TryAccess(example, warn, () => {
                if (!IsRegularFile(example)) return;
                File.Delete(example);
                deleted++;
            });
        }
        return deleted;

        void AddProfiles(string profiles) {
            foreach (string profile in Directories(profiles, warn)) roots.Add(profile);
        }

        void InspectRoot(string root, bool standardRoot) => TryAccess(root, warn, () => {
            if (!IsRegularDirectory(root)) return;
            configFolders.Add(Path.Combine(root, "config"));
            AddPluginFolder(Path.Combine(root, "plugins"));
            string bepInEx = Path.Combine(root, "BepInEx");
            if (!IsRegularDirectory(bepInEx)) return;
            string standard = Path.Combine(bepInEx, "config");
            configFolders.Add(standard);
            if (standardRoot) {
                standardConfigs.Add(Path.Combine(standard, FileName));
                standardConfigs.Add(Path.Combine(standard, LegacyFileName));
            }
            AddPluginFolder(Path.Combine(bepInEx, "plugins"));
        });

        void AddPluginFolder(string plugins) {
            if (!IsRegularDirectory(plugins)) return;
            exampleFolders.Add(plugins);
            foreach (string child in Directories(plugins, warn)) exampleFolders.Add(child);
        }
    }

    /// <summary>
    /// Returns an empty array when the parent is missing, not a regular directory, or cannot be
    /// listed.
    /// </summary>
    private static string[] Directories(string parent, Action<string> warn) {
        string[] children = [];
        TryAccess(parent, warn, () => {
            if (IsRegularDirectory(parent)) children = Directory.GetDirectories(parent);
        });
        return children;
    }
    /// <summary>
    /// Rejects the path if the folder or any ancestor up to the drive root is a reparse point, such
    /// as a symbolic link or junction, so the scan skips folders reached through links.
    /// </summary>
    private static bool IsRegularDirectory(string path) {
        if (!Directory.Exists(path)) return false;
        for (DirectoryInfo? current = new(path); current is not null; current = current.Parent)
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }
    private static bool IsRegularFile(string path) => File.Exists(path)
        && IsRegularDirectory(Path.GetDirectoryName(path)!)
        && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
    private static bool HasOwnerHeader(string file) {
        using StreamReader reader = File.OpenText(file);
        reader.ReadLine();
        string? line = reader.ReadLine();
        return line == GuidHeader || line == LegacyGuidHeader;
    }
    /// <summary>
    /// A null version compares false, so missing or mismatched headers are never current.
    /// </summary>
    private static bool HasCurrentHeader(string file, bool legacyName)
        => ReadVersion(file, legacyName) >= (legacyName ? ResetVersion : RenameVersion);
    /// <summary>
    /// The version header must be on the first line and the matching GUID on the second, in the
    /// same naming form. A first line ending in v0.7.1 followed by the current GUID gives 0.7.1,
    /// and followed by the legacy GUID gives null.
    /// </summary>
    private static Version? ReadVersion(string file, bool legacyName) {
        using StreamReader reader = File.OpenText(file);
        string? version = reader.ReadLine();
        string header = legacyName ? LegacyVersionHeader : VersionHeader;
        string guid = legacyName ? LegacyGuidHeader : GuidHeader;
        return reader.ReadLine() == guid
            && version is not null
            && version.StartsWith(header, StringComparison.Ordinal)
            && Version.TryParse(version[header.Length..], out Version? value) ? value : null;
    }
    /// <summary>
    /// Only IOException and UnauthorizedAccessException become a warning that names the path; other
    /// exceptions reach the caller.
    /// </summary>
    private static void TryAccess(string path, Action<string> warn, Action operation) {
        try { operation(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { warn($"Could not check or remove old Infinity Stones configuration at '{path}': {ex.Message}"); }
    }
}
