// Stand-in for BepInEx's logging API (BepInEx.Logging): a named log source that formats
// "[Level  :Source] text" lines and hands them to the host, or to the console.
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    /// <summary>
    /// Stand-in control: raised with every formatted line. While no handler is attached the
    /// line is written to Console.Out instead.
    /// </summary>
    public static event Action<string> LineLogged;

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data)
    {
        string line = $"[{level,-7}:{SourceName}] {data}";
        Action<string> handlers = LineLogged;
        if (handlers != null) handlers(line);
        else Console.Out.WriteLine(line);
    }
}
