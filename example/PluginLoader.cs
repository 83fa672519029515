// Loads plug-ins as BepInEx does: every [BepInPlugin] type of the plug-in assembly, in dependency
// order, each added to the loader's own object so that Unity wakes it. A plug-in whose dependency
// is missing, or too old, is skipped with a warning.
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Example;

internal static class PluginLoader
{
    // Plug-ins the host counts as present besides those it loads, with their versions.
    private static readonly Dictionary<string, Version> Present = new() { ["REPOLib"] = new Version(4, 5, 1) };

    internal static List<BaseUnityPlugin> LoadAll(Assembly assembly)
    {
        var log = new ManualLogSource("BepInEx");
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        var pending = assembly.GetTypes()
            .Select(type => (Type: type, Info: type.GetCustomAttribute<BepInPlugin>()))
            .Where(p => p.Info != null && typeof(BaseUnityPlugin).IsAssignableFrom(p.Type))
            .OrderBy(p => p.Info.GUID, StringComparer.Ordinal).ToList();
        var known = new Dictionary<string, Version>(Present);
        foreach (var p in pending) known[p.Info.GUID] = p.Info.Version;
        var loaded = new List<BaseUnityPlugin>();
        var done = new Dictionary<string, Version>(Present);
        // A plug-in is loaded once everything it depends on is loaded.
        while (pending.Count > 0)
        {
            var next = pending.FirstOrDefault(p => p.Type.GetCustomAttributes<BepInDependency>()
                .All(d => done.ContainsKey(d.DependencyGUID) || !known.ContainsKey(d.DependencyGUID)));
            if (next.Type == null) next = pending[0];
            pending.Remove(next);
            var missing = next.Type.GetCustomAttributes<BepInDependency>()
                .Where(d => !done.TryGetValue(d.DependencyGUID, out var version) || version < d.MinimumVersion)
                .Select(d => $"{d.DependencyGUID} ({d.MinimumVersion} or newer)").ToList();
            if (missing.Count > 0)
            {
                log.LogWarning($"Could not load [{next.Info.Name} {next.Info.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                continue;
            }
            log.LogInfo($"Loading [{next.Info.Name} {next.Info.Version}]");
            loaded.Add((BaseUnityPlugin)manager.AddComponent(next.Type));
            done[next.Info.GUID] = next.Info.Version;
        }
        return loaded;
    }
}
