// Stand-in for BepInEx's plug-in API (namespace BepInEx): the BepInPlugin and BepInDependency
// attributes, BaseUnityPlugin with its Logger and Config, and the Paths the loader knows.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

/// <summary>Marks a class as a plug-in with its unique id, display name and version.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
    }

    public string GUID { get; }
    public string Name { get; }
    /// <summary>The version text parsed as a System.Version; null when it does not parse.</summary>
    public Version Version { get; }
}

/// <summary>Declares that a plug-in needs another plug-in, at least at the given version.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public BepInDependency(string guid, string minimumVersion)
    {
        DependencyGUID = guid;
        MinimumVersion = Version.TryParse(minimumVersion, out Version parsed) ? parsed : new Version(0, 0);
    }

    public string DependencyGUID { get; }
    public Version MinimumVersion { get; }
}

/// <summary>
/// Base of every plug-in. The constructor reads the class's own BepInPlugin attribute and makes
/// a log source named after the plug-in and a config file named after its GUID.
/// </summary>
public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false)
            ?? throw new InvalidOperationException(
                $"{GetType().FullName} has no [BepInPlugin] attribute.");
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    protected ManualLogSource Logger { get; }
    /// <summary>Public, as the host reaches a plug-in's settings through it.</summary>
    public ConfigFile Config { get; }
}

/// <summary>The folders the loader works in, all below the game root.</summary>
public static class Paths
{
    private static string gameRoot = Directory.GetCurrentDirectory();

    /// <summary>The game's folder; the current directory until the host sets it.</summary>
    public static string GameRootPath => gameRoot;
    public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    /// <summary>
    /// Stand-in control, not part of BepInEx: the host tells the loader where the game root is
    /// (the real loader finds it from the game's executable). Stored as a full path.
    /// </summary>
    public static void SetGameRoot(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("The game root is empty.", nameof(path));
        gameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
}
