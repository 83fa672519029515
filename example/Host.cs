// The host: starts the game stand-in as a fresh process would, loads the plug-ins, runs frames,
// and carries out typed commands. After every frame it prints what changed on screen (focus
// text, the held item's prompt, OnGUI text) and every log line.
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Example;

public sealed partial class Host
{
    /// <summary>
    /// One frame is 0.05 s, so wait 1 runs 20 frames.
    /// </summary>
    internal const float FrameSeconds = 0.05f;
    private readonly TextWriter output;
    /// <summary>
    /// The last text shown for each place, so Show prints only changes.
    /// </summary>
    private readonly Dictionary<string, string> screen = new();
    private readonly List<BaseUnityPlugin> plugins;

    /// <summary>
    /// The log hook goes first so loading messages print. The engine, prefabs and player count are
    /// reset before the game starts and the plug-ins load. The final Show records the starting
    /// screen.
    /// </summary>
    public Host(string gameRoot, TextWriter output)
    {
        this.output = output;
        ManualLogSource.LineLogged += line => output.WriteLine(line);
        Engine.Reset();
        NetworkPrefabs.Clear();
        PhotonNetwork.SetPlayers(1);
        Directory.CreateDirectory(gameRoot);
        Paths.SetGameRoot(gameRoot);
        GameStart();
        plugins = PluginLoader.LoadAll(typeof(InfinityStones.InfinityStonesPlugin).Assembly);
        Show();
    }

    /// <summary>
    /// The first plug-in loaded. If none loaded, the index throws an ArgumentException, which
    /// Execute reports.
    /// </summary>
    private ConfigFile Config => plugins[0].Config;

    /// <summary>Runs one command line and prints what it changed.</summary>
    public void Execute(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with # are ignored. Only the command word is lower-cased,
        // never its arguments.
        if (words.Length == 0 || words[0].StartsWith('#')) return;
        try
        {
            if (!Run(words[0].ToLowerInvariant(), words[1..])) output.WriteLine($"Unknown command '{words[0]}'. Type help.");
        }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            output.WriteLine($"Cannot {line.Trim()}: {e.Message}");
        }
    }

    private bool Run(string command, string[] a)
    {
        switch (command)
        {
            case "help": output.WriteLine(Help); return true;
            // Rounds up to whole frames, so wait 0.12 runs 3 frames.
            case "wait": Frames((int)Math.Ceiling(Number(a[0]) / FrameSeconds)); return true;
            case "frame": Frames(a.Length > 0 ? int.Parse(a[0]) : 1); return true;
            // The last word is the value and the rest is the setting name.
            case "config": SetConfig(string.Join(' ', a[..^1]), a[^1]); return true;
            case "patches":
                foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType?.Name + m.Name))
                    output.WriteLine($"patched {method.DeclaringType?.Name}.{method.Name} by {string.Join(", ", HarmonyLib.Harmony.GetPatchInfo(method).Owners)}");
                return true;
            default: return RunGame(command, a);
        }
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // config Section.Key value: sets a bound entry as the game's settings menu would.
    private void SetConfig(string name, string value)
    {
        int dot = name.LastIndexOf('.');
        // The last dot splits the name, so Gauntlet.Price gives section Gauntlet and key Price. A
        // name with no dot, or one starting with a dot, is rejected.
        ConfigEntryBase entry = dot > 0 ? Config[name[..dot], name[(dot + 1)..]] : null;
        if (entry == null) throw new ArgumentException($"no setting {name}");
        // Enum values are matched case-insensitively. Other types are converted with invariant
        // culture, so decimals use a dot.
        entry.BoxedValue = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, value, true)
            : Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
        output.WriteLine($"{name} = {entry.BoxedValue}");
        Frames(1);
    }

    /// <summary>Runs frames, printing the screen whenever it changes.</summary>
    internal void Frames(int count)
    {
        // A count of zero or less runs no frames and prints nothing.
        for (int i = 0; i < count; i++)
        {
            BeforeFrame();
            Engine.RunFrame(FrameSeconds);
            AfterFrame();
            Show();
        }
    }

    private void Show()
    {
        foreach (var (place, text) in Screen())
        {
            if (screen.TryGetValue(place, out string shown) && shown == text) continue;
            screen[place] = text;
            if (text.Length > 0) output.WriteLine($"[{place}] {text}");
        }
    }
}
