// Stand-in for the game's managers: the game director (players and game state), the run manager
// (levels of the run), menus, the mission UI's focus text, the world-space value-lost popups, the
// asset manager's shared sounds, the network manager, and the input manager with the game's inputs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState;
    public bool DisableInput;

    private void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public Level levelShop;
    /// <summary>The run's ordinary levels.</summary>
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;

    /// <summary>The first run manager holds the singleton; any later one is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (instance && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    private MenuPage currentMenuPage;

    private void Awake() => instance = this;
}

public class MenuPage : MonoBehaviour
{
}

/// <summary>The mission UI: shows one focus text at a time for its time.</summary>
public class MissionUI : MonoBehaviour
{
    public static MissionUI instance;

    public string focusText = "";
    public Color focusColor;
    public Color focusFlashColor;
    public float focusTextTimer;
    /// <summary>Every focus text shown, in order; the host prints and clears it.</summary>
    /// <summary>Every text shown, with the player whose client showed it.</summary>
    public List<(Photon.Realtime.Player Player, string Text)> focusTextsShown = new List<(Photon.Realtime.Player Player, string Text)>();

    private void Awake() => instance = this;

    private void Update()
    {
        if (focusTextTimer <= 0f) return;
        focusTextTimer -= Time.deltaTime;
        if (focusTextTimer <= 0f)
        {
            focusTextTimer = 0f;
            focusText = "";
        }
    }

    internal void FocusTextSet(string _message, Color _mainColor, Color _flashColor, float _time)
    {
        focusText = _message;
        focusColor = _mainColor;
        focusFlashColor = _flashColor;
        focusTextTimer = _time;
        focusTextsShown.Add((Photon.Pun.PhotonNetwork.LocalPlayer, _message));
    }
}

/// <summary>The world-space UI: records each value-lost popup it creates.</summary>
public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;

    /// <summary>Every popup shown, with the player whose client showed it.</summary>
    public List<(Vector3 position, int value, Photon.Realtime.Player player)> valueLostCreated = new List<(Vector3 position, int value, Photon.Realtime.Player player)>();

    private void Awake() => instance = this;

    public void ValueLostCreate(Vector3 _worldPosition, int _value) => valueLostCreated.Add((_worldPosition, _value, Photon.Pun.PhotonNetwork.LocalPlayer));
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    public Sound soundDeviceTurnOn = new Sound();

    private void Awake() => instance = this;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;
}

public enum InputKey { Interact, Dash }

/// <summary>
/// The game's inputs: the host marks which are pressed this frame (SetInputDown); they are cleared
/// after the frame's LateUpdates. Asks every frame whether the expression wheel may open.
/// </summary>
[DefaultExecutionOrder(10000)]
public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    private readonly HashSet<InputKey> inputsDown = new HashSet<InputKey>();
    /// <summary>This frame's answer of ExpressionWheelInputAllowed.</summary>
    public bool expressionWheelAllowed;

    private void Awake() => instance = this;

    /// <summary>Marks the game input as pressed this frame.</summary>
    public void SetInputDown(InputKey _key) => inputsDown.Add(_key);

    internal bool IsDown(InputKey _key) => inputsDown.Contains(_key);

    private void Update() => expressionWheelAllowed = ExpressionWheelInputAllowed();

    private void LateUpdate() => inputsDown.Clear();

    /// <summary>The expression wheel may open unless the game has disabled input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExpressionWheelInputAllowed() => !GameDirector.instance || !GameDirector.instance.DisableInput;
}
