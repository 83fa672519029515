// Stand-in for the game's content and its generation: the assets the game ships (item and
// valuable templates in Resources, module prefabs, the levels), a new run, and the generation of a
// level or the shop. Generation calls the game's patched methods in the game's order: plan the
// modules, build them, spawn the valuables into their volumes, then GenerateDoneApply; the shop
// lists its items and shelves, stocks the shelves and values each item it lists.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

public static class GameWorld
{
    private const float ModuleSpacing = 14f;
    private static GameObject assets;
    private static Dictionary<string, GameObject> prefabs;
    public static List<Level> Levels { get; private set; }
    public static Level Shop { get; private set; }

    /// <summary>The game starts: its assets are loaded. Nothing runs before a run starts.</summary>
    public static void Boot()
    {
        assets = new GameObject("Game assets");
        assets.SetActive(false);
        Object.DontDestroyOnLoad(assets);
        prefabs = new Dictionary<string, GameObject>();
        Add("Items/Item Health Pack Medium", HealthPack());
        Add("Items/Item Gun Laser", LaserGun());
        var presets = ScriptableObject.CreateInstance<LevelValuables>();
        presets.name = "Valuables - Generic";
        Add("Valuables/01 Tiny/Valuable Wizard Small Gem", Valuable("Valuable Wizard Small Gem", ValuableVolume.Type.Tiny, 300, 600, presets));
        Add("Valuables/01 Tiny/Valuable Pocket Watch", Valuable("Valuable Pocket Watch", ValuableVolume.Type.Tiny, 400, 900, presets));
        Add("Valuables/02 Small/Valuable Vase", Valuable("Valuable Vase", ValuableVolume.Type.Small, 800, 1600, presets));
        Add("Valuables/02 Small/Valuable Goblet", Valuable("Valuable Goblet", ValuableVolume.Type.Small, 900, 2000, presets));
        Add("Valuables/03 Medium/Valuable Clock", Valuable("Valuable Clock", ValuableVolume.Type.Medium, 2000, 4000, presets));
        Add("Valuables/04 Big/Valuable Statue", Valuable("Valuable Statue", ValuableVolume.Type.Big, 4000, 8000, presets));
        PrefabRef room = ModulePrefab("Module - Room", global::Module.Type.Normal), hall = ModulePrefab("Module - Hall", global::Module.Type.Normal);
        PrefabRef extraction = ModulePrefab("Module - Extraction", global::Module.Type.Extraction);
        PrefabRef deadEnd = ModulePrefab("Module - Dead End", global::Module.Type.DeadEnd);
        // Every level here shares the same room and hall modules, extraction module, dead end
        // (except the Arctic) and the one "Valuables - Generic" preset. In the game, each level
        // has its own modules.
        Levels = new[] { "Wizard", "Manor", "Museum", "Desert", "Arctic", "Lab" }.Select(name =>
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = "Level - " + name;
            level.NarrativeName = name;
            level.ModulesNormal.AddRange(new[] { room, hall });
            level.ModulesExtraction.Add(extraction);
            // The Arctic has no dead ends.
            if (name != "Arctic") level.ModulesDeadEnd.Add(deadEnd);
            level.ValuablePresets.Add(presets);
            return level;
        }).ToList();
        Shop = ScriptableObject.CreateInstance<Level>();
        Shop.name = "Level - Shop";
        Shop.NarrativeName = "Shop";
    }

    private static void Add(string path, GameObject prefab)
    {
        prefab.transform.SetParent(assets.transform, false);
        prefabs[path] = prefab;
        Resources.Add(path, prefab);
    }

    /// <summary>A run starts: the run's managers wake, RunManager first.</summary>
    public static RunManager StartRun()
    {
        var managers = new GameObject("Run Manager");
        managers.SetActive(false);
        Object.DontDestroyOnLoad(managers);
        var run = managers.AddComponent<RunManager>();
        run.levels.AddRange(Levels);
        run.levelShop = Shop;
        foreach (var type in new[] { typeof(StatsManager), typeof(GameDirector), typeof(MissionUI), typeof(WorldSpaceUIParent),
                     typeof(AssetManager), typeof(PunManager), typeof(InputManager), typeof(MenuManager) })
            managers.AddComponent(type);
        var statsManager = managers.GetComponent<StatsManager>();
        foreach (var path in new[] { "Items/Item Health Pack Medium", "Items/Item Gun Laser" })
        {
            Item item = prefabs[path].GetComponent<ItemAttributes>().item;
            statsManager.itemDictionary[item.name] = item;
        }
        // Every client has the run's managers: they run on whichever client the frame is.
        foreach (Behaviour manager in managers.GetComponents<Behaviour>()) manager.owner = null;
        managers.SetActive(true);
        return run;
    }

    /// <summary>Loads a level (or the shop) of the current run and generates it.</summary>
    public static LevelGenerator LoadLevel(Level level)
    {
        RunManager run = RunManager.instance;
        run.levelCurrent = level;
        Engine.LoadScene();
        if (GameDirector.instance)
        {
            GameDirector.instance.PlayerList.Clear();
            GameDirector.instance.currentState = GameDirector.gameState.Load;
        }
        var levelObject = new GameObject("Level Generator");
        levelObject.AddComponent<ValuableDirector>();
        levelObject.AddComponent<RoundDirector>();
        var generator = levelObject.AddComponent<LevelGenerator>();
        generator.Level = level;
        if (level == run.levelShop) GenerateShop(generator);
        else Generate(generator);
        return generator;
    }

    private static Vector3 Slot(int index) => new(0f, 0f, ModuleSpacing * index);

    /// <summary>
    /// Unlike the game, whose generator lays out a random set of modules for each level, every
    /// level here gets the same plan: the truck at the origin and five modules in fixed slots 14
    /// units apart. Only the valuable drawn for each volume varies between runs.
    /// </summary>
    private static void Generate(LevelGenerator generator)
    {
        // The plan: the truck at the start, a line of rooms with the extraction point, a dead end
        // at the far end and one off the side.
        generator.PlanModule(Slot(1), Quaternion.identity, global::Module.Type.Normal);
        generator.PlanModule(Slot(2), Quaternion.identity, global::Module.Type.Extraction);
        generator.PlanModule(Slot(3), Quaternion.identity, global::Module.Type.Normal);
        generator.PlanModule(Slot(4), Quaternion.identity, global::Module.Type.DeadEnd);
        generator.PlanModule(Slot(3) + Vector3.right * ModuleSpacing, Quaternion.Euler(0f, 90f, 0f), global::Module.Type.DeadEnd);
        var modules = new List<GameObject> { Object.Instantiate(Truck(), Vector3.zero, Quaternion.identity) };
        foreach (var (prefab, position, rotation) in generator.PlannedModules())
        {
            GameObject module = Object.Instantiate(prefab.Prefab, position, rotation);
            module.name = prefab.Prefab.name;
            foreach (PhotonView view in module.GetComponentsInChildren<PhotonView>(true)) PhotonNetwork.AllocateViewID(view);
            modules.Add(module);
        }
        foreach (GameObject module in modules) generator.LevelPathPoints.AddRange(module.GetComponentsInChildren<LevelPoint>());
        SpawnPlayers();
        // An enemy waits in each room of the line.
        SpawnEnemy(Slot(1) + new Vector3(0f, 0f, 4f));
        SpawnEnemy(Slot(3) + new Vector3(0f, 0f, 4f));
        // The game's roll picks a valuable of each volume's size from the level's lists.
        ValuableDirector director = ValuableDirector.instance;
        foreach (ValuableVolume volume in modules.SelectMany(m => m.GetComponentsInChildren<ValuableVolume>()))
        {
            List<PrefabRef> choices = director.ValuablesFor(volume.VolumeType);
            if (choices.Count > 0) director.SpawnValuable(choices[GameRandom.Range(0, choices.Count)], volume);
        }
        generator.GenerateDoneApply();
    }

    private static void GenerateShop(LevelGenerator generator)
    {
        GameObject room = Object.Instantiate(Truck(), Vector3.zero, Quaternion.identity);
        room.name = "Shop";
        // Shelves in the scene's order: medium, small, medium, small.
        var shelfSizes = new[] { SemiFunc.itemVolume.medium, SemiFunc.itemVolume.small, SemiFunc.itemVolume.medium, SemiFunc.itemVolume.small };
        for (int i = 0; i < shelfSizes.Length; i++)
        {
            var shelf = new GameObject($"Shelf {i + 1} ({shelfSizes[i]})").AddComponent<ItemVolume>();
            shelf.itemVolume = shelfSizes[i];
            shelf.transform.SetParent(room.transform, false);
            shelf.transform.localPosition = new Vector3(-3f + 2f * i, 1f, 4f);
        }
        var shop = new GameObject("Shop Manager").AddComponent<ShopManager>();
        shop.GetAllItemsFromStatsManager();
        shop.GetAllItemVolumesInScene();
        // Each shelf takes the first listed item of its size that is not stocked up to its limit.
        var stocked = new Dictionary<Item, int>();
        foreach (ItemVolume shelf in shop.itemVolumes)
        {
            Item item = shop.potentialItems.FirstOrDefault(i => i.itemVolume == shelf.itemVolume
                && stocked.GetValueOrDefault(i) < i.maxAmountInShop);
            if (!item) continue;
            GameObject spawned = SpawnItem(item, shelf.transform.position, shelf.transform.rotation, shopItem: true);
            if (!spawned) continue;
            stocked[item] = stocked.GetValueOrDefault(item) + 1;
            spawned.GetComponent<ItemAttributes>().GetValue();
        }
        SpawnPlayers();
        generator.GenerateDoneApply();
    }

    /// <summary>
    /// Spawns an item at the position: the game's own from its assets, a registered one from its
    /// network prefab. A shop item is for sale; any other arrives as a purchase.
    /// </summary>
    public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation, bool shopItem)
    {
        string path = "Items/" + item.name;
        GameObject prefab = Resources.Load<GameObject>(path)
            ?? (NetworkPrefabs.All.TryGetValue(path, out PrefabRef registered) ? registered.Prefab : null);
        if (!prefab) return null;
        GameObject spawned = Object.Instantiate(prefab, position, rotation);
        spawned.name = prefab.name;
        spawned.GetComponent<ItemAttributes>().ShopItem = shopItem;
        foreach (PhotonView view in spawned.GetComponentsInChildren<PhotonView>(true)) PhotonNetwork.AllocateViewID(view);
        return spawned;
    }

    private static void SpawnPlayers()
    {
        Player[] players = PhotonNetwork.PlayerList;
        for (int i = 0; i < players.Length; i++)
        {
            GameObject avatar = PlayerPrefab(players[i], local: players[i] == PhotonNetwork.LocalPlayer);
            avatar.transform.position = new Vector3(-1.5f + 1.5f * i, 0f, -2f);
        }
    }

    private static GameObject PlayerPrefab(Player owner, bool local)
    {
        var avatar = new GameObject("Player " + owner.ActorNumber) { layer = LayerMask.NameToLayer("Player") };
        avatar.SetActive(false);
        var view = avatar.AddComponent<PhotonView>();
        view.Owner = owner;
        PhotonNetwork.AllocateViewID(view);
        var body = avatar.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f); body.height = 1.8f; body.radius = 0.3f;
        avatar.AddComponent<PlayerHealth>();
        var vision = Part(avatar.transform, "Vision", new Vector3(0f, 1.6f, 0f)).AddComponent<PlayerVisionTarget>();
        vision.VisionTransform = vision.transform;
        GameObject eyes = Part(avatar.transform, "Camera", new Vector3(0f, 1.6f, 0f));
        eyes.AddComponent<Camera>().enabled = local;
        if (local) eyes.tag = "MainCamera";
        Part(avatar.transform, "Grabber", new Vector3(0f, 1.2f, 0.5f)).AddComponent<PhysGrabber>();
        GameObject tumble = Part(avatar.transform, "Tumble", Vector3.zero);
        tumble.layer = avatar.layer;
        tumble.AddComponent<Rigidbody>().isKinematic = true;
        tumble.AddComponent<PhysGrabObject>();
        tumble.AddComponent<PlayerTumble>();
        if (local) avatar.AddComponent<PlayerController>();
        avatar.AddComponent<PlayerAvatar>();
        avatar.SetActive(true);
        return avatar;
    }

    private static void SpawnEnemy(Vector3 position)
    {
        var enemy = new GameObject("Enemy - Sentinel");
        enemy.SetActive(false);
        enemy.transform.position = position;
        PhotonNetwork.AllocateViewID(enemy.AddComponent<PhotonView>());
        enemy.AddComponent<Enemy>();
        enemy.AddComponent<EnemyHealth>().health = 500;
        GameObject body = Part(enemy.transform, "Enemy body", Vector3.zero);
        body.layer = LayerMask.NameToLayer("Enemy");
        body.AddComponent<Rigidbody>().isKinematic = true;
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.9f, 0f); box.size = new Vector3(0.8f, 1.8f, 0.8f);
        body.AddComponent<EnemyRigidbody>();
        enemy.SetActive(true);
    }

    private static GameObject Part(Transform parent, string name, Vector3 localPosition)
    {
        var part = new GameObject(name) { layer = parent.gameObject.layer };
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        return part;
    }

    private static BoxCollider Box(Transform parent, string name, Vector3 center, Vector3 size, string layer = "Default", bool trigger = false)
    {
        GameObject part = Part(parent, name, Vector3.zero);
        part.layer = LayerMask.NameToLayer(layer);
        var box = part.AddComponent<BoxCollider>();
        box.center = center; box.size = size; box.isTrigger = trigger;
        return box;
    }

    // A grabbable physics object: body, collider, impact detector, network view and a visible mesh.
    private static GameObject Grabbable(string name, Vector3 size)
    {
        var root = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        root.AddComponent<PhotonView>();
        root.AddComponent<Rigidbody>();
        var box = root.AddComponent<BoxCollider>();
        box.size = size; box.center = new Vector3(0f, size.y / 2f, 0f);
        root.AddComponent<PhysGrabObjectBoxCollider>();
        root.AddComponent<PhysGrabObject>();
        root.AddComponent<PhysGrabObjectImpactDetector>();
        root.AddComponent<RoomVolumeCheck>();
        GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.name = "Mesh";
        Object.DestroyImmediate(mesh.GetComponent<Collider>());
        mesh.transform.SetParent(root.transform, false);
        mesh.transform.localScale = size;
        mesh.transform.localPosition = box.center;
        return root;
    }

    private static GameObject HealthPack()
    {
        GameObject pack = Grabbable("Item Health Pack Medium", new Vector3(0.3f, 0.2f, 0.2f));
        pack.AddComponent<NotValuableObject>();
        pack.AddComponent<ItemHealthPack>();
        pack.AddComponent<ItemToggle>();
        pack.AddComponent<ItemAttributes>().item = ItemAsset("Item Health Pack Medium", "Medium Health Pack", SemiFunc.itemVolume.medium, 1500f, 2000f);
        return pack;
    }

    private static GameObject LaserGun()
    {
        GameObject gun = Grabbable("Item Gun Laser", new Vector3(0.2f, 0.25f, 0.6f));
        gun.AddComponent<NotValuableObject>();
        gun.AddComponent<ItemToggle>();
        gun.AddComponent<ItemGunLaser>().soundInitialCrack = new Sound();
        gun.AddComponent<ItemAttributes>().item = ItemAsset("Item Gun Laser", "Laser Gun", SemiFunc.itemVolume.medium, 8000f, 10000f);
        GameObject laser = Part(gun.transform, "Semi Laser", new Vector3(0f, 0.1f, 0.4f));
        GameObject beam = Part(laser.transform, "Enable Laser", Vector3.zero);
        beam.SetActive(false);
        beam.AddComponent<LineRenderer>();
        Part(beam.transform, "Laser light", Vector3.zero).AddComponent<Light>();
        var hurt = Box(beam.transform, "Hurt collider", Vector3.zero, new Vector3(0.2f, 0.2f, 1f), "Default", trigger: true);
        hurt.gameObject.AddComponent<HurtCollider>();
        laser.AddComponent<SemiLaser>().enableLaser = beam;
        return gun;
    }

    private static Item ItemAsset(string name, string itemName, SemiFunc.itemVolume volume, float min, float max)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name; item.itemName = itemName; item.itemVolume = volume;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = min; item.value.valueMax = max;
        return item;
    }

    private static GameObject Valuable(string name, ValuableVolume.Type size, float min, float max, LevelValuables presets)
    {
        float edge = 0.15f + 0.15f * (int)size;
        GameObject valuable = Grabbable(name, Vector3.one * edge);
        var value = valuable.AddComponent<ValuableObject>();
        value.volumeType = size;
        value.valuePreset = ScriptableObject.CreateInstance<Value>();
        value.valuePreset.valueMin = min; value.valuePreset.valueMax = max;
        var reference = new PrefabRef();
        reference.SetPrefab(valuable, "Valuables/" + name);
        presets.ListFor(size).Add(reference);
        return valuable;
    }

    // A room of the level: its floor, its room volume, path points and valuable volumes.
    private static GameObject Room(string name, bool truck = false, bool extraction = false)
    {
        var module = new GameObject(name);
        Box(module.transform, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(12f, 0.2f, 12f));
        BoxCollider volume = Box(module.transform, "Room Volume", new Vector3(0f, 2f, 0f), new Vector3(12f, 4f, 12f), "RoomVolume", trigger: true);
        RoomVolume room = volume.gameObject.AddComponent<RoomVolume>();
        room.Truck = truck; room.Extraction = extraction;
        foreach (var point in new[] { new Vector3(-3f, 0f, -3f), new Vector3(3f, 0f, -3f), new Vector3(-3f, 0f, 3f), new Vector3(3f, 0f, 3f) })
        {
            LevelPoint levelPoint = Part(module.transform, "Level Point", point).AddComponent<LevelPoint>();
            levelPoint.Room = room; levelPoint.Truck = truck;
        }
        return module;
    }

    private static void Volume(GameObject module, ValuableVolume.Type type, Vector3 position) =>
        Part(module.transform, $"Valuable Volume {type}", position).AddComponent<ValuableVolume>().VolumeType = type;

    private static PrefabRef ModulePrefab(string name, global::Module.Type type)
    {
        GameObject module = Room(name, extraction: type == global::Module.Type.Extraction);
        module.AddComponent<Module>().type = type;
        switch (type)
        {
            case global::Module.Type.Extraction:
                GameObject point = Part(module.transform, "Extraction Point", Vector3.zero);
                point.AddComponent<PhotonView>();
                point.AddComponent<ExtractionPoint>().button = Part(point.transform, "Extraction button", new Vector3(2f, 1f, 0f));
                Volume(module, ValuableVolume.Type.Small, new Vector3(-4f, 0.05f, 4f));
                break;
            case global::Module.Type.DeadEnd:
                Volume(module, ValuableVolume.Type.Tiny, new Vector3(-4f, 0.05f, 4f));
                Volume(module, ValuableVolume.Type.Small, new Vector3(4f, 0.05f, 4f));
                break;
            default:
                // A wall across part of the room: what stands behind it is out of sight.
                Box(module.transform, "Wall", new Vector3(3f, 1.5f, 2f), new Vector3(4f, 3f, 0.3f));
                Volume(module, ValuableVolume.Type.Tiny, new Vector3(-4.5f, 0.05f, -4.5f));
                Volume(module, ValuableVolume.Type.Tiny, new Vector3(4.5f, 0.05f, -4.5f));
                Volume(module, ValuableVolume.Type.Small, new Vector3(-4.5f, 0.05f, 0f));
                Volume(module, ValuableVolume.Type.Small, new Vector3(4.5f, 0.05f, -1f));
                Volume(module, ValuableVolume.Type.Medium, new Vector3(-4.5f, 0.05f, 4.5f));
                Volume(module, ValuableVolume.Type.Big, new Vector3(4.5f, 0.05f, 4.5f));
                break;
        }
        module.transform.SetParent(assets.transform, false);
        var reference = new PrefabRef();
        reference.SetPrefab(module, "Level/Modules/" + name);
        return reference;
    }

    private static GameObject truck;
    // The truck: where the players start and return once every extraction is done.
    private static GameObject Truck()
    {
        if (truck) return truck;
        truck = Room("Truck", truck: true);
        Part(truck.transform, "Truck Safety Spawn Point", new Vector3(0f, 0.75f, 2f)).AddComponent<TruckSafetySpawnPoint>();
        foreach (float x in new[] { -1.5f, 1.5f }) Part(truck.transform, "Spawn Point", new Vector3(x, 0f, -2f)).AddComponent<SpawnPoint>();
        truck.transform.SetParent(assets.transform, false);
        return truck;
    }
}
