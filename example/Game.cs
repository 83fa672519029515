// The host's side of the game stand-in: the game's own start, and the commands that stand for a
// player's or the game's actions, with what the screen shows after each frame.
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example;

public sealed partial class Host
{
    /// <summary>
    /// Printed as it stands by help in Run. help, wait, frame, config and patches are handled in
    /// Run, quit is caught by the input loop before Execute, and the other commands fall through to
    /// RunGame.
    /// </summary>
    private const string Help = """
        Commands (one a line; positions are x y z in metres; an object is its id from `list` or a word of its name):
          help                      this list
          wait <seconds>            run the game for that long
          frame [n]                 run n frames (one frame is 0.05 s)
          config <Section.Key> <v>  set a setting, e.g. config Gauntlet.Price 5000
          patches                   list the methods the plug-ins patched
          players <n>               the room's number of players (before a level loads)
          run                       start a run (the game's RunManager wakes)
          level <name>              load and generate a level, e.g. level Manor (Wizard, Manor, Museum, Desert, Arctic, Lab)
          shop                      load and generate the shop
          spawn <name> [x y z]      spawn a registered item (a purchase arriving) or valuable, in front of the player
          list [filter]             list objects: id, name, position, value, health
          move <x y z>              put the local player there (~ or ~d: its own coordinate, plus d)
          move <object>             put the local player 1 m before the object
          look <x y z>              aim the player's camera at that point
          fall <x y z>              the player falls or jumps there, passing the points between
          grab <id> / drop          take hold of an object / let go
          press <key>               a key goes down for one frame (e.g. press G)
          hold <key> / up <key>     a key goes down and stays down / comes up
          mouse <dx> <dy>           move the mouse this frame
          interact                  the game's Interact input (E) this frame
          impact <id> [value]       an impact on an object, costing that much value (default 500)
          hurt <id> <amount>        hurt a player or an enemy
          complete                  complete every extraction point
          remove <object>           the game removes an object (e.g. remove Extraction)
          photosensitivity on|off   the game's photosensitivity setting
          value <id> <amount>       set a listed shop item's price (in thousands) as the game would
          rpc <target> <object> <method> [args]  send an RPC (target: master, others or all) as a client's code would
          as <n> <command>          run a command as player n on that player's client
          quit                      end
        """;
    /// <summary>
    /// Reads ItemAttributes' private promptName, which Screen shows as the held item's prompt.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemAttributes, string> Prompt = AccessTools.FieldRefAccess<ItemAttributes, string>("promptName");
    /// <summary>
    /// Reads and writes ItemAttributes' private value field. Describe shows it as a price in
    /// thousands, and the value command writes it.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemAttributes, int> ShopValue = AccessTools.FieldRefAccess<ItemAttributes, int>("value");
    /// <summary>
    /// Set by the mouse command and zeroed by BeforeFrame once applied, so a mouse movement lasts
    /// exactly one frame.
    /// </summary>
    private Vector2 mouseDelta;
    /// <summary>
    /// Game inputs to report as down on the next frame; a set, so adding one twice still gives a
    /// single press.
    /// </summary>
    private readonly HashSet<InputKey> inputs = new();

    /// <summary>
    /// Called by the Host constructor before any plug-in is loaded.
    /// </summary>
    private void GameStart() => GameWorld.Boot();

    /// <summary>
    /// Returns false only for an unknown word, so Execute can print its hint. Most commands end
    /// with one frame, so their effect appears in the output before the next line is read.
    /// </summary>
    private bool RunGame(string command, string[] a)
    {
        switch (command)
        {
            case "players":
                // Only the count changes here, so the Help note that it must come before a level
                // loads is up to the user.
                PhotonNetwork.SetPlayers(int.Parse(a[0]));
                output.WriteLine($"{PhotonNetwork.PlayerList.Length} player(s), player 1 hosting.");
                return true;
            // Load refuses to run until RunManager exists, so run has to come before level or
            // shop.
            case "run": GameWorld.StartRun(); Frames(1); return true;
            case "level":
                // The words are matched against the object name with its "Level - " prefix or
                // against the narrative name. For example, level Manor finds "Level - Manor" or a
                // level whose NarrativeName is "Manor".
                Level level = GameWorld.Levels.FirstOrDefault(l => l.name == "Level - " + string.Join(' ', a) || l.NarrativeName == string.Join(' ', a))
                    ?? throw new ArgumentException($"no level {string.Join(' ', a)}");
                Load(level);
                return true;
            case "shop": Load(GameWorld.Shop); return true;
            // The game spawns network objects on the host.
            case "spawn": PhotonNetwork.RunAs(PhotonNetwork.MasterClient ?? PhotonNetwork.LocalPlayer, () => Spawn(a)); return true;
            // The filter is all remaining words; with none, every networked object is listed.
            case "list": List(a.Length > 0 ? string.Join(' ', a) : null); return true;
            case "move":
                // Coordinates, each may be ~ or ~d for the player's own plus d, or an object to stand 1 m before.
                Vector3 here = LocalPlayer().transform.position;
                // The words count as coordinates only if there are exactly three and each starts
                // with ~ or parses as a float. From (1, 0, 3), move ~ ~2 5 gives (1, 2, 5).
                // Anything else is joined into an object name, and Vector3.forward places the
                // player 1 m along world +z from that object.
                Move(LocalPlayer(), a.Length == 3 && a.All(w => w.StartsWith('~') || float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    ? new Vector3(Coordinate(a[0], here.x), Coordinate(a[1], here.y), Coordinate(a[2], here.z))
                    : Find(string.Join(' ', a)).transform.position + Vector3.forward);
                Frames(1);
                return true;
            case "look": Look(Position(a, 0)); Frames(1); return true;
            case "fall":
                // A fall or a jump: the player passes through the points between here and there.
                PlayerAvatar faller = LocalPlayer();
                // from is taken once, before the first step, so every step interpolates along the
                // same line.
                Vector3 from = faller.transform.position, to = Position(a, 0);
                for (int step = 1; step <= 10; step++)
                {
                    // Ten equal steps, one frame each. From (0, 0, 0) to (0, -10, 0) the player is
                    // placed at y = -1, -2 and so on to -10, over 0.5 s in all.
                    Vector3 next = Vector3.Lerp(from, to, step / 10f);
                    Move(faller, next);
                    Frames(1);
                    // The fall ends where the game takes the player elsewhere.
                    if ((faller.transform.position - next).sqrMagnitude > 0.01f) break;
                }
                return true;
            case "grab":
                // Prints whether the game's grabber accepted the object.
                output.WriteLine(LocalPlayer().physGrabber.Grab(Find(string.Join(' ', a)).GetComponent<PhysGrabObject>()) ? "Grabbed." : "Cannot grab that.");
                Frames(1);
                return true;
            case "drop": LocalPlayer().physGrabber.Release(); Frames(1); return true;
            // Down for one frame and up on the next, so press takes two frames in all.
            case "press": Keyboard.current.Press(KeyOf(a[0])); Frames(1); Keyboard.current.Release(KeyOf(a[0])); Frames(1); return true;
            // The key stays down until an up command for it.
            case "hold": Keyboard.current.Press(KeyOf(a[0])); Frames(1); return true;
            case "up": Keyboard.current.Release(KeyOf(a[0])); Frames(1); return true;
            // Both numbers are required, and Number throws a FormatException on bad input, which
            // Execute reports.
            case "mouse": mouseDelta = new Vector2(Number(a[0]), Number(a[1])); Frames(1); return true;
            // BeforeFrame hands the key to InputManager in the frame run right after this.
            case "interact": inputs.Add(InputKey.Interact); Frames(1); return true;
            case "impact":
                // The last word is a value only when there are at least two words and it parses.
                // impact 1001 300 costs 300 on object 1001, while impact 1001 treats the lone
                // number as the object and costs the default 500.
                bool lost = a.Length > 1 && float.TryParse(a[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                GameObject hit = Find(string.Join(' ', lost ? a[..^1] : a));
                hit.GetComponent<PhysGrabObjectImpactDetector>().Break(lost ? Number(a[^1]) : 500f, hit.transform.position, 1, false);
                Frames(1);
                return true;
            case "hurt":
                // The last word is the amount and the rest names the object. EnemyHealth is tried
                // first, and otherwise the object is hurt as a player.
                GameObject target = Find(string.Join(' ', a[..^1]));
                if (target.TryGetComponent(out EnemyHealth enemy)) enemy.Hurt(int.Parse(a[^1]), Vector3.forward);
                else target.GetComponent<PlayerHealth>().Hurt(int.Parse(a[^1]), false);
                Frames(1);
                return true;
            case "complete":
                // Covers every ExtractionPoint found in the scene, in no set order.
                foreach (ExtractionPoint point in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
                    point.StateSet(ExtractionPoint.State.Complete);
                Frames(1);
                return true;
            // One frame runs after the removal, so its effects show before the next command.
            case "remove": Object.Destroy(Find(string.Join(' ', a))); Frames(1); return true;
            // Any word other than "on" turns the setting off.
            case "photosensitivity": SemiFunc.PhotosensitivityEnabled = a[0] == "on"; Frames(1); return true;
            // The last word is an integer count of thousands. value 1002 5 sets the field to 5,
            // which Describe shows as price $5K.
            case "value": ShopValue(Find(string.Join(' ', a[..^1])).GetComponent<ItemAttributes>()) = int.Parse(a[^1]); Frames(1); return true;
            case "rpc":
                // rpc <master|others|all> <object> <method> [arguments]: the call a client's code (or a
                // modified client) sends; the arguments are read by the method's parameter types.
                Send(a[0], Find(a[1]).GetComponent<PhotonView>(), a[2], a[3..]);
                Frames(1);
                return true;
            case "as":
                // Player numbers start at 1: as 2 press G runs "press G" as PlayerList[1]. The
                // inner command runs its own frames.
                Photon.Realtime.Player player = PhotonNetwork.PlayerList[int.Parse(a[0]) - 1];
                PhotonNetwork.RunAs(player, () => Execute(string.Join(' ', a[1..])));
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Looks through all MonoBehaviours on the view's object for the first method with that name
    /// marked [PunRPC], public or not. PhotonMessageInfo parameters are skipped because Photon
    /// supplies them. The words are then consumed in parameter order: a Vector3 takes three, an int
    /// given as a non-numeric word names an object and passes its view id, and anything else goes
    /// through Convert.ChangeType. For CastStoneRPC, the words 0 0 0 1 give index 0 and direction
    /// (0, 0, 1).
    /// </summary>
    private static void Send(string target, PhotonView view, string method, string[] words)
    {
        var rpc = view.GetComponents<MonoBehaviour>().SelectMany(c => c.GetType().GetMethods(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            .FirstOrDefault(m => m.Name == method && m.IsDefined(typeof(PunRPC), false)) ?? throw new ArgumentException($"no RPC {method}");
        var arguments = new List<object>();
        int at = 0;
        foreach (var parameter in rpc.GetParameters().Where(p => p.ParameterType != typeof(PhotonMessageInfo)))
        {
            Type type = parameter.ParameterType;
            if (type == typeof(Vector3)) { arguments.Add(Position(words, at)); at += 3; }
            // A whole number may name an object: its view id.
            else if (type == typeof(int) && !int.TryParse(words[at], out _)) arguments.Add(Find(words[at++]).GetComponent<PhotonView>().ViewID);
            else arguments.Add(Convert.ChangeType(words[at++], type, CultureInfo.InvariantCulture));
        }
        // "master" becomes MasterClient, and any other target is parsed case-insensitively, so
        // others gives Others and all gives All.
        view.RPC(method, Enum.Parse<RpcTarget>(target switch { "master" => "MasterClient", _ => target }, true), arguments.ToArray());
    }

    private void Load(Level level)
    {
        // RunManager.instance is missing until the run command has woken it.
        if (!RunManager.instance) throw new InvalidOperationException("no run has started");
        GameWorld.LoadLevel(level);
        Frames(1);
    }

    // What another player's client shows is marked with that player.
    private static string Client(Photon.Realtime.Player player) =>
        player == null || player == PhotonNetwork.MasterClient ? "" : $"player {player.ActorNumber} ";

    /// <summary>
    /// ~ alone keeps the player's own coordinate, ~-1.5 with own 4 gives 2.5, and a plain 3 gives
    /// 3.
    /// </summary>
    private static float Coordinate(string word, float own) =>
        word.StartsWith('~') ? own + (word.Length > 1 ? Number(word[1..]) : 0f) : Number(word);
    /// <summary>
    /// Case-insensitive, so g finds Key.G. An unknown name throws ArgumentException, which Execute
    /// reports.
    /// </summary>
    private static Key KeyOf(string name) => Enum.Parse<Key>(name, true);
    /// <summary>
    /// Reads three words starting at index at. Too few words throws IndexOutOfRangeException, which
    /// Execute reports.
    /// </summary>
    private static Vector3 Position(string[] a, int at) => new(Number(a[at]), Number(a[at + 1]), Number(a[at + 2]));
    /// <summary>
    /// Uses invariant culture with at most two decimals, e.g. (1.5, 0, -2.25).
    /// </summary>
    private static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);

    private static PlayerAvatar LocalPlayer() =>
        SemiFunc.PlayerAvatarLocal() ?? throw new InvalidOperationException("no player is in a level");

    // An object by the id `list` shows (its network view id), or the first whose name holds the word.
    private static GameObject Find(string id) =>
        (int.TryParse(id, out int viewId) ? PhotonView.Find(viewId)
            : Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.InstanceID).FirstOrDefault(v => v.ViewID != 0
                && v.name.Contains(id, StringComparison.OrdinalIgnoreCase))) is { } view
            ? view.gameObject : throw new ArgumentException($"no object {id}");

    private static void Move(PlayerAvatar player, Vector3 position)
    {
        // TumbleSet is called before the transform is placed, and the player is set directly at
        // the position with no path in between.
        player.GetComponentInChildren<PlayerTumble>().TumbleSet(false, false, true);
        player.transform.position = position;
    }

    private void Look(Vector3 point)
    {
        PlayerAvatar player = LocalPlayer();
        // Only the body's yaw turns, since height is dropped. If the point is straight above or
        // below, the flat vector is near zero and the body keeps its rotation, for example with
        // the player at (0, 0, 0) and the point at (0, 5, 0).
        Vector3 flat = point - player.transform.position; flat.y = 0f;
        if (flat.sqrMagnitude > 1e-6f) player.transform.rotation = Quaternion.LookRotation(flat);
        // The camera may be inactive, hence true. It takes the full direction, pitch included.
        Camera eyes = player.GetComponentInChildren<Camera>(true);
        eyes.transform.rotation = Quaternion.LookRotation(point - eyes.transform.position);
    }

    private void Spawn(string[] a)
    {
        // A position is given only when there are at least four words and the third from last
        // parses. spawn Gauntlet 1 2 3 spawns Gauntlet at (1, 2, 3); only that one word is tested,
        // so the other two must still parse.
        bool at = a.Length >= 4 && float.TryParse(a[^3], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        string name = string.Join(' ', at ? a[..^3] : a);
        PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
        // Without a position the object goes 1 m ahead of the player and 0.2 m up, or at the
        // origin when there is no player.
        Vector3 position = at ? Position(a, a.Length - 3)
            : player ? player.transform.position + player.transform.forward * 1f + Vector3.up * 0.2f : Vector3.zero;
        GameObject spawned = null;
        // Registered items are tried first, by object name or itemName, and only then network
        // prefabs by PrefabName.
        Item item = REPOLib.Modules.Items.RegisteredItems.FirstOrDefault(i => i.name == name || i.itemName == name);
        if (item) spawned = GameWorld.SpawnItem(item, position, Quaternion.identity, shopItem: false);
        else if (NetworkPrefabs.All.Values.FirstOrDefault(p => p.PrefabName == name) is { } prefab)
        {
            spawned = NetworkPrefabs.SpawnNetworkPrefab(prefab, position, Quaternion.identity);
            // A spawned valuable is added to ValuableDirector's valuableList, the same list
            // Gauntlet.TryInsert removes stones from.
            if (spawned && spawned.TryGetComponent(out ValuableObject valuable) && ValuableDirector.instance)
                ValuableDirector.instance.valuableList.Add(valuable);
        }
        if (!spawned) throw new ArgumentException($"nothing registered is called {name}");
        // One frame runs before the object is described, so its state is read after the game has
        // updated it.
        Frames(1);
        output.WriteLine($"Spawned {Describe(spawned.GetComponent<PhotonView>())}");
    }

    private void List(string filter)
    {
        // Objects with view id 0 are left out. The filter is a case-insensitive substring of the
        // name.
        var shown = Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.InstanceID)
            .Where(v => v.ViewID != 0 && (filter == null || v.name.Contains(filter, StringComparison.OrdinalIgnoreCase)));
        foreach (PhotonView view in shown) output.WriteLine(Describe(view));
        // The filter "registered" also lists the resource path of each registered prefab, after
        // any objects whose names contain that word.
        if (filter == "registered")
            foreach (PrefabRef prefab in NetworkPrefabs.All.Values) output.WriteLine($"registered {prefab.ResourcePath}");
    }

    /// <summary>
    /// Builds one line per object, adding each part only when its component exists, e.g. "1001
    /// Stone at (0, 1, 2) value $4000".
    /// </summary>
    private static string Describe(PhotonView view)
    {
        GameObject go = view.gameObject;
        string text = $"{view.ViewID} {go.name} at {Format(go.transform.position)}";
        if (go.TryGetComponent(out ValuableObject valuable)) text += $" value ${InfinityStones.InfinityStonesPlugin.ValuableAmount(valuable):0}";
        // A price is shown only when the stored value is above zero.
        if (go.TryGetComponent(out ItemAttributes item) && ShopValue(item) > 0) text += $" price ${ShopValue(item)}K";
        if (go.TryGetComponent(out PlayerHealth health)) text += $" health {health.health}/{health.maxHealth}";
        if (go.TryGetComponent(out EnemyHealth enemy)) text += $" health {enemy.health}" + (InfinityStones.PowerBeam.EnemyDead(enemy) ? " (dead)" : "");
        if (go.TryGetComponent(out Enemy e) && e.freezeTimer > 0f) text += $" frozen {e.freezeTimer:0.#} s";
        if (go.TryGetComponent(out PlayerAvatar avatar) && avatar.concealTimer > 0f) text += $" concealed {avatar.concealTimer:0.#} s";
        // Socket n counts as lit when its material is the n-th installed material, which
        // Gauntlet.LateUpdate assigns for a stone in that socket, and when the socket is still
        // under this gauntlet. Lit sockets are named by AbilityName, or "none" if there are none.
        if (go.TryGetComponent(out InfinityStones.Gauntlet gauntlet))
            text += " lit sockets: " + string.Join(", ", Sockets(gauntlet).Select((socket, n) => (socket, n))
                .Where(s => s.socket.sharedMaterial == Lit(gauntlet)[s.n] && s.socket.transform.IsChildOf(go.transform))
                .Select(s => InfinityStones.Gauntlet.AbilityName(s.n)).DefaultIfEmpty("none"));
        if (go.TryGetComponent(out PhysGrabObjectImpactDetector impacts) && impacts.impactProtectionTimer > 0f)
            text += $" protected {impacts.impactProtectionTimer:0.#} s";
        return text;
    }

    private void BeforeFrame()
    {
        Mouse.current.delta.Set(mouseDelta);
        mouseDelta = Vector2.zero;
        // Inputs are cleared even when there is no InputManager, so an interact given before one
        // exists is dropped.
        if (InputManager.instance) foreach (InputKey key in inputs) InputManager.instance.SetInputDown(key);
        inputs.Clear();
    }

    /// <summary>
    /// popupsShown counts the value-lost popups already printed. devicePlays and beamPlays hold the
    /// last timesPlayed seen, so each change prints one line.
    /// </summary>
    private int popupsShown, devicePlays, beamPlays;
    private static readonly AccessTools.FieldRef<InfinityStones.Gauntlet, MeshRenderer[]> Sockets =
        AccessTools.FieldRefAccess<InfinityStones.Gauntlet, MeshRenderer[]>("sockets");
    private static readonly AccessTools.FieldRef<InfinityStones.Gauntlet, Material[]> Lit =
        AccessTools.FieldRefAccess<InfinityStones.Gauntlet, Material[]>("installedMaterials");
    /// <summary>
    /// Each pulse's name is kept so the line that says it ended can still print it once the object
    /// is gone.
    /// </summary>
    private readonly Dictionary<InfinityStones.StonePulse, string> pulses = new();
    /// <summary>
    /// Beams already announced; Add returns true only for a new one.
    /// </summary>
    private readonly HashSet<InfinityStones.PowerBeam> beams = new();
    private static readonly AccessTools.FieldRef<InfinityStones.PowerBeam, bool> Authority =
        AccessTools.FieldRefAccess<InfinityStones.PowerBeam, bool>("authority");
    private static readonly AccessTools.FieldRef<InfinityStones.PowerBeam, int> BeamDamage =
        AccessTools.FieldRefAccess<InfinityStones.PowerBeam, int>("damage");

    // What the frame made heard or seen besides the screen: value-lost popups and sounds.
    private void AfterFrame()
    {
        Keyboard.current.NextFrame();
        if (MissionUI.instance is { } mission)
        {
            // Cleared after printing, so each focus text appears once.
            foreach (var (player, text) in mission.focusTextsShown) output.WriteLine($"[{Client(player)}focus] {text}");
            mission.focusTextsShown.Clear();
        }
        if (WorldSpaceUIParent.instance is { } ui)
        {
            // If the list shrinks, counting restarts. For example, with 3 already printed and the
            // list now holding 1, that 1 is printed.
            if (ui.valueLostCreated.Count < popupsShown) popupsShown = 0;
            foreach (var (position, value, player) in ui.valueLostCreated.Skip(popupsShown)) output.WriteLine($"[{Client(player)}value lost] -${value} at {Format(position)}");
            popupsShown = ui.valueLostCreated.Count;
        }
        // Only the latest position prints, so two plays in one frame (timesPlayed 2 to 4) give one
        // line.
        if (AssetManager.instance?.soundDeviceTurnOn is { } device && device.timesPlayed != devicePlays)
        {
            devicePlays = device.timesPlayed;
            output.WriteLine($"[sound] device at {Format(device.lastPlayedPosition)}");
        }
        foreach (var pulse in Object.FindObjectsByType<InfinityStones.StonePulse>(FindObjectsSortMode.InstanceID))
            if (!pulses.ContainsKey(pulse))
            {
                Light light = pulse.GetComponentInChildren<Light>();
                pulses[pulse] = pulse.name;
                // The light colour is printed as six hex digits with no leading #.
                output.WriteLine($"[effect] {pulse.name} at {Format(pulse.transform.position)}" + (light ? $", light {ColorUtility.ToHtmlStringRGB(light.color)}" : ", no light"));
            }
        foreach (var shown in Object.FindObjectsByType<InfinityStones.PowerBeam>(FindObjectsSortMode.InstanceID))
            if (beams.Add(shown))
                output.WriteLine(Authority(shown) ? $"[beam] the host's Power Stone beam, {BeamDamage(shown)} damage" : "[beam] another client's copy of the Power Stone beam, no damage");
        // Destroyed beams test false and are dropped. One "ended" line covers any number of beams
        // that ended in the same frame.
        if (beams.RemoveWhere(b => !b) > 0) output.WriteLine("[beam] ended");
        // Copied with ToList first, because entries are removed while looping.
        foreach (var gone in pulses.Where(p => !p.Key).ToList())
        {
            pulses.Remove(gone.Key);
            output.WriteLine($"[effect] {gone.Value} ended");
        }
        if (InfinityStones.Content.PowerBeamSound is { } beam && beam.timesPlayed != beamPlays)
        {
            beamPlays = beam.timesPlayed;
            output.WriteLine($"[sound] beam at {Format(beam.lastPlayedPosition)}");
        }
    }

    /// <summary>
    /// Yields the three screen places Show compares with their last text. Each place is prefixed by
    /// Client, which gives nothing for the host and "player n " under as.
    /// </summary>
    private IEnumerable<(string Place, string Text)> Screen()
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
        PhysGrabObject held = player ? InfinityStones.InfinityStonesPlugin.HeldObject(player) : null;
        // Empty unless the held object has ItemAttributes; a null prompt becomes "".
        yield return (Client(PhotonNetwork.LocalPlayer) + "prompt", held && held.TryGetComponent(out ItemAttributes attributes) ? Prompt(attributes) ?? "" : "");
        yield return (Client(PhotonNetwork.LocalPlayer) + "expression wheel", InputManager.instance && !InputManager.instance.expressionWheelAllowed ? "blocked" : "");
        // Shows only GUI text drawn for this client or for no client, with newlines flattened and
        // entries joined by " | ".
        yield return (Client(PhotonNetwork.LocalPlayer) + "gui", string.Join(" | ", GUI.Drawn.Where(d => d.Client == null || d.Client == PhotonNetwork.LocalPlayer).Select(d => d.Text.Replace("\n", " "))));
    }
}
