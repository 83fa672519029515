// Stand-in for the game's level classes: the Level asset, the level generator with its module plan,
// modules, level points and room volumes, the round director with its extraction points, the truck
// safety spawn point and player spawn points.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using REPOLib.Modules;
using UnityEngine;

public class Level : ScriptableObject
{
    public string NarrativeName;
    public List<PrefabRef> ModulesNormal = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd = new List<PrefabRef>();
    public List<PrefabRef> ModulesExtraction = new List<PrefabRef>();
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    /// <summary>One planned module: the prefab to spawn, where, and its type.</summary>
    private class ModuleSpawn
    {
        public PrefabRef prefab;
        public Vector3 position;
        public Quaternion rotation;
        public Module.Type type;
    }

    public bool Generated;
    public Level Level;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    private List<ModuleSpawn> moduleSpawns = new List<ModuleSpawn>();

    private void Awake() => Instance = this;

    /// <summary>
    /// Plans a module of the given type at the position: picks one of the level's modules of that
    /// type and adds it to the plan. False when the level has none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlanModule(Vector3 _position, Quaternion _rotation, Module.Type _type)
    {
        if (!Level) return false;
        List<PrefabRef> modules = _type == Module.Type.DeadEnd ? Level.ModulesDeadEnd
            : _type == Module.Type.Extraction ? Level.ModulesExtraction : Level.ModulesNormal;
        List<PrefabRef> usable = modules.FindAll(module => module != null && module.IsValid());
        if (usable.Count == 0) return false;
        moduleSpawns.Add(new ModuleSpawn
        {
            prefab = usable[GameRandom.Range(0, usable.Count)],
            position = _position,
            rotation = _rotation,
            type = _type,
        });
        return true;
    }

    /// <summary>The planned modules, in the order planned.</summary>
    internal IEnumerable<(PrefabRef Prefab, Vector3 Position, Quaternion Rotation)> PlannedModules()
    {
        foreach (ModuleSpawn spawn in moduleSpawns) yield return (spawn.prefab, spawn.position, spawn.rotation);
    }

    /// <summary>Generation is done: the level is marked generated and the game runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDoneApply()
    {
        Generated = true;
        if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Main;
    }
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Passage, DeadEnd, Extraction }

    public enum Status { Intermediate }

    public Type type;
    public Status status;
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool ModuleConnect;
    public RoomVolume Room;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
    public bool DebugMeshActive;
}

/// <summary>A room of the level, bounded by the box colliders on its object.</summary>
public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;

    /// <summary>Whether the position is inside one of the room's enabled box colliders.</summary>
    internal bool Contains(Vector3 _position)
    {
        foreach (BoxCollider box in GetComponents<BoxCollider>())
        {
            if (!box.enabled) continue;
            Vector3 local = box.transform.InverseTransformPoint(_position) - box.center;
            Vector3 half = box.size * 0.5f;
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                return true;
        }
        return false;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    private List<GameObject> extractionPointList = new List<GameObject>();
    private bool allExtractionPointsCompleted;

    private void Awake() => instance = this;

    internal void ExtractionPointAdd(GameObject _point)
    {
        if (!extractionPointList.Contains(_point)) extractionPointList.Add(_point);
    }

    /// <summary>All extraction points are completed when every one in the list is.</summary>
    internal void ExtractionCompletedCheck()
    {
        int complete = 0;
        foreach (GameObject point in extractionPointList)
        {
            ExtractionPoint extraction = point ? point.GetComponent<ExtractionPoint>() : null;
            if (extraction && extraction.CurrentState == ExtractionPoint.State.Complete) complete++;
        }
        allExtractionPointsCompleted = extractionPointList.Count > 0 && complete == extractionPointList.Count;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Complete }

    public GameObject button;
    private State currentState;

    internal State CurrentState => currentState;

    private void Start()
    {
        if (RoundDirector.instance) RoundDirector.instance.ExtractionPointAdd(gameObject);
    }

    /// <summary>Sets the extraction point's state (the host completes extractions with it).</summary>
    public void StateSet(State _state)
    {
        currentState = _state;
        if (RoundDirector.instance) RoundDirector.instance.ExtractionCompletedCheck();
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() => instance = this;
}

public class SpawnPoint : MonoBehaviour
{
}
