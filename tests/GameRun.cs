using System.Diagnostics;

namespace InfinityStones.Tests;

/// <summary>
/// Starts the example host as its own process, with a game root and an ApplicationData folder in
/// a temporary folder of its own, types the commands and returns what it printed.
/// </summary>
public sealed class GameRun : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("stones").FullName;
    public string Root => Path.Combine(Folder, "game");
    public string Roaming => Path.Combine(Folder, "roaming");
    public string ConfigPath => Path.Combine(Root, "BepInEx", "config", "infinitystones.cfg");

    public string Run(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll"), Root])
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["XDG_CONFIG_HOME"] = Roaming;
        start.Environment["HOME"] = Folder;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "the example did not end");
        Assert.Equal("", error.Result);
        return output;
    }

    /// <summary>Writes a file below the test's folder.</summary>
    public string Write(string relative, string text)
    {
        string path = Path.Combine(Folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
