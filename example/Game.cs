// The host's side of the game stand-in: what the game itself does on start, and the commands that
// stand for a player's or the game's actions.
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example;

public sealed partial class Host
{
    private const string Help = """
        Commands (one a line):
          help                      this list
          wait <seconds>            run the game for that long
          frame [n]                 run n frames (one frame is 0.05 s)
          config <Section.Key> <v>  set a setting, e.g. config Gauntlet.Price 5000
          patches                   list the methods the plug-ins patched
          quit                      end
        """;

    // The game's own start: nothing is loaded before a run starts.
    private void GameStart() { }

    private bool RunGame(string command, string[] a) => false;

    private void BeforeFrame() { }

    private void AfterFrame() => Keyboard.current.NextFrame();

    private IEnumerable<(string Place, string Text)> Screen()
    {
        yield return ("gui", string.Join(" | ", GUI.Drawn.Select(d => d.Text.Replace("\n", " "))));
    }
}
