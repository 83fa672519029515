// Stand-in for the game's valuables: the valuable object and its dollar value, the valuable
// volumes levels place them in, the per-size valuable lists a level draws from, and the valuable
// director that spawns them (drawing on the level's lists and the valuables registered through
// REPOLib) and keeps the list of valuables in the level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public enum Status { Enabled, Disabled }

    public Status status;
    public Value valuePreset;
    /// <summary>The size of volume this valuable belongs in.</summary>
    public ValuableVolume.Type volumeType;
    public Gradient particleColors;
    public float dollarValueOriginal;
    private float dollarValueCurrent;
    private int dollarValueOverride;
    private bool dollarValueSet;
    private bool committedToExtraction;

    private void Start()
    {
        if (!dollarValueSet && SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic();
    }

    /// <summary>
    /// Sets the value: the override when one is set, else a random whole value in the preset's range.
    /// The original value is the value set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic()
    {
        float value = dollarValueOverride != 0
            ? dollarValueOverride
            : valuePreset ? Mathf.RoundToInt(GameRandom.Range(valuePreset.valueMin, valuePreset.valueMax)) : 0f;
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
        // The host tells the other players the value it set.
        PhotonView view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view && view.ViewID != 0) view.RPC("DollarValueSetRPC", RpcTarget.Others, value);
    }

    /// <summary>Sets the current and original value, when sent by the master (or in singleplayer).</summary>
    [PunRPC]
    public void DollarValueSetRPC(float _value, PhotonMessageInfo _info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        dollarValueOriginal = _value;
        dollarValueCurrent = _value;
        dollarValueSet = true;
    }

    /// <summary>Gives back up to the amount of lost value, never above the original value. Returns
    /// the amount given back.</summary>
    public float RestoreValue(float _amount)
    {
        if (_amount <= 0f || dollarValueCurrent >= dollarValueOriginal) return 0f;
        float restored = Mathf.Min(_amount, dollarValueOriginal - dollarValueCurrent);
        dollarValueCurrent += restored;
        return restored;
    }

    internal float DollarValueLose(float _amount)
    {
        float lost = Mathf.Clamp(_amount, 0f, dollarValueCurrent);
        dollarValueCurrent -= lost;
        return lost;
    }

    internal float DollarValueCurrentGet() => dollarValueCurrent;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }

    public Type VolumeType;

    /// <summary>The box a valuable of this size takes, standing on the volume's position.</summary>
    internal Vector3 Size => VolumeType switch
    {
        Type.Tiny => new Vector3(0.3f, 0.3f, 0.3f),
        Type.Small => new Vector3(0.5f, 0.5f, 0.5f),
        Type.Medium => new Vector3(0.8f, 0.8f, 0.8f),
        Type.Big => new Vector3(1.2f, 1.2f, 1.2f),
        Type.Wide => new Vector3(2f, 1f, 1f),
        Type.Tall => new Vector3(0.8f, 1.6f, 0.8f),
        _ => new Vector3(1f, 2.5f, 1f),
    };

    /// <summary>The colliders on the given layers inside the volume's box (triggers ignored).</summary>
    public Collider[] OverlapBoxCheck(LayerMask _layerMask)
    {
        Vector3 size = Size;
        Vector3 center = transform.TransformPoint(Vector3.up * (size.y * 0.5f));
        return Physics.OverlapBox(center, size * 0.5f, transform.rotation, _layerMask, QueryTriggerInteraction.Ignore);
    }
}

/// <summary>A named set of valuables by size (such as "Valuables - Generic") that levels draw from.</summary>
public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();

    /// <summary>The list for valuables of the given size.</summary>
    public List<PrefabRef> ListFor(ValuableVolume.Type _type) => _type switch
    {
        ValuableVolume.Type.Tiny => tiny,
        ValuableVolume.Type.Small => small,
        ValuableVolume.Type.Medium => medium,
        ValuableVolume.Type.Big => big,
        ValuableVolume.Type.Wide => wide,
        ValuableVolume.Type.Tall => tall,
        _ => veryTall,
    };
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    public List<ValuableObject> valuableList = new List<ValuableObject>();
    private List<PrefabRef> tinyValuables = new List<PrefabRef>();
    private List<PrefabRef> smallValuables = new List<PrefabRef>();
    private List<PrefabRef> mediumValuables = new List<PrefabRef>();
    private List<PrefabRef> bigValuables = new List<PrefabRef>();
    private List<PrefabRef> wideValuables = new List<PrefabRef>();
    private List<PrefabRef> tallValuables = new List<PrefabRef>();
    private List<PrefabRef> veryTallValuables = new List<PrefabRef>();

    /// <summary>
    /// Takes the valuables of the run's current level's presets, and every valuable registered
    /// through REPOLib, each in the list for its size.
    /// </summary>
    private void Awake()
    {
        instance = this;
        Level level = RunManager.instance ? RunManager.instance.levelCurrent : null;
        if (level)
            foreach (LevelValuables preset in level.ValuablePresets)
            {
                if (!preset) continue;
                foreach (ValuableVolume.Type size in System.Enum.GetValues(typeof(ValuableVolume.Type)))
                    ValuablesFor(size).AddRange(preset.ListFor(size));
            }
        foreach (PrefabRef registered in Valuables.RegisteredValuables)
        {
            ValuableObject valuable = registered != null && registered.IsValid()
                ? registered.Prefab.GetComponent<ValuableObject>() : null;
            if (valuable && !ValuablesFor(valuable.volumeType).Contains(registered))
                ValuablesFor(valuable.volumeType).Add(registered);
        }
    }

    /// <summary>The level's valuables of the given size.</summary>
    internal List<PrefabRef> ValuablesFor(ValuableVolume.Type _type) => _type switch
    {
        ValuableVolume.Type.Tiny => tinyValuables,
        ValuableVolume.Type.Small => smallValuables,
        ValuableVolume.Type.Medium => mediumValuables,
        ValuableVolume.Type.Big => bigValuables,
        ValuableVolume.Type.Wide => wideValuables,
        ValuableVolume.Type.Tall => tallValuables,
        _ => veryTallValuables,
    };

    /// <summary>
    /// Spawns a copy of the valuable at the volume (its network views given view ids), adds it to
    /// the valuable list and returns it; null when the prefab is missing or has no ValuableObject.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ValuableObject SpawnValuable(PrefabRef _valuable, ValuableVolume _volume)
    {
        if (_valuable == null || !_valuable.IsValid() || !_volume) return null;
        GameObject spawned = Instantiate(_valuable.Prefab, _volume.transform.position, _volume.transform.rotation);
        ValuableObject valuable = spawned.GetComponent<ValuableObject>();
        if (!valuable)
        {
            Destroy(spawned);
            return null;
        }
        foreach (PhotonView view in spawned.GetComponentsInChildren<PhotonView>(true))
            if (view.ViewID == 0) PhotonNetwork.AllocateViewID(view);
        valuableList.Add(valuable);
        return valuable;
    }
}
