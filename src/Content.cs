/*
 * Builds the gauntlet shop item and the stone valuables at runtime by cloning a game health pack
 * and a small gem valuable, hiding their meshes, and adding this mod's models and components. It
 * then registers them through REPOLib and keeps the resulting references in static properties. All
 * clones live under one inactive object kept across scene loads, and that object is destroyed if
 * any step throws. Register sets ShopItem last, and that property makes later calls return at
 * once.
 */
namespace InfinityStones;

using System;
using REPOLib.Modules;
using UnityEngine;

/// <summary>Builds new prefab instances from an ordinary shop item and ordinary valuable.</summary>
internal static class Content {
    internal const string GauntletId = "Item Infinity Gauntlet";
    private const string StoneTemplatePath = "Valuables/01 Tiny/Valuable Wizard Small Gem";

    /// <summary>
    /// Holds only the references REPOLib accepted, in StoneDefinition.All order; StonePrefabs
    /// exposes the same list read-only.
    /// </summary>
    static readonly List<PrefabRef> RegisteredStones = [];
    internal static IReadOnlyList<PrefabRef> StonePrefabs => RegisteredStones;
    internal static Item? ShopItem { get; private set; }
    internal static PrefabRef? OrdinaryGemPrefab { get; private set; }
    internal static PrefabRef? SoulStonePrefab { get; private set; }
    internal static PrefabRef? SpaceStonePrefab { get; private set; }
    internal static PrefabRef? SpaceShellPrefab { get; private set; }
    internal static Sound?     PowerBeamSound { get; private set; }
    internal static SemiLaser? PowerBeamEffect { get; private set; }
    /// <summary>
    /// Swaps in the encased prefab only for the exact reference stored in SpaceStonePrefab, and
    /// falls back to the stone itself when no encased prefab was registered.
    /// </summary>
    internal static PrefabRef WorldStonePrefab(PrefabRef stone, bool spaceShellEnabled) =>
        ReferenceEquals(stone, SpaceStonePrefab) && spaceShellEnabled ? (SpaceShellPrefab ?? stone) : stone;

    internal static void Register() {
        if (ShopItem) return;
        GameObject? itemSource = Resources.Load<GameObject>("Items/Item Health Pack Medium");
        GameObject? gemSource  = Resources.Load<GameObject>(StoneTemplatePath);
        if (!itemSource || !gemSource) throw new InvalidOperationException(
            $"Infinity Stones templates are unavailable (shop item: {itemSource}, valuable: {gemSource}).");
        // Reuse the laser gun's initial crack sound for the power beam.
        GameObject? laser = Resources.Load<GameObject>("Items/Item Gun Laser");
        // The laser gun is optional: without it or its component, PowerBeamSound and
        // PowerBeamEffect stay null.
        if (laser && laser.TryGetComponent(out ItemGunLaser? laserGun))
            PowerBeamSound = laserGun.soundInitialCrack;
        // The beam copies the laser gun's own effect; without one it draws its plain line.
        if (laser) PowerBeamEffect = laser.GetComponentInChildren<SemiLaser>(true);

        // Clones are parented here, so although each is set active they stay inactive in the
        // hierarchy and their components do not start running. DontDestroyOnLoad keeps them alive
        // across scenes as templates.
        GameObject templates = new("Infinity Stones prefab templates");
        templates.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(templates);
        try {
            Models models = new(itemSource);
            ItemAttributes gauntlet = CreateGauntlet(itemSource, templates.transform, models);
            // Every stone is built before anything is registered, so a build failure throws before
            // REPOLib receives any item.
            ValuableObject[] stones = StoneDefinition.All.Select(stone => CreateStone(gemSource, templates.transform, models, stone)).ToArray();

            // A rejected gauntlet aborts registration, whereas a rejected stone below is only
            // logged and skipped.
            if (Items.RegisterItem(gauntlet) is null)
                throw new InvalidOperationException("REPOLib rejected the Infinity Gauntlet.");

            OrdinaryGemPrefab = new();
            OrdinaryGemPrefab.SetPrefab(gemSource, StoneTemplatePath);
            foreach (ValuableObject stone in stones) {
                PrefabRef? reference = Valuables.RegisterValuable(stone, ["Valuables - Generic"]);
                if (reference is null) InfinityStonesPlugin.Log.LogError($"REPOLib rejected {stone.name}.");
                else {
                    RegisteredStones.Add(reference);
                    // The kind comes from the InfinityStone component added in CreateStone, and it
                    // picks out the soul and space references.
                    StoneKind registeredKind = stone.GetComponent<InfinityStone>().Definition.Kind;
                    if (registeredKind == StoneKind.Soul) SoulStonePrefab = reference;
                    if (registeredKind == StoneKind.Space) SpaceStonePrefab = reference;
                }
            }
            // The encased variant uses the definition at index 1 and is registered only as a
            // network prefab, not as a valuable, so it never enters StonePrefabs.
            ValuableObject encasedSpaceStone = CreateStone(
                gemSource, templates.transform, models, StoneDefinition.All[1], encased: true);
            SpaceShellPrefab = NetworkPrefabs.RegisterNetworkPrefab(
                "Valuables/Valuable Encased Space Stone", encasedSpaceStone.gameObject);

            SoulRoom.Register(templates.transform);
            SoulChamberModule.Register(templates.transform);

            ShopItem = gauntlet.item;
            InfinityStonesPlugin.Log.LogInfo("Registered the Infinity Gauntlet and six Infinity Stones.");
        } catch {
            UnityEngine.Object.Destroy(templates);
            throw;
        }
    }

    /// <summary>
    /// Works on a copied Item, so the edits leave the health pack's own asset alone. valueMin and
    /// valueMax both take the configured base price, which gives a fixed value.
    /// </summary>
    private static ItemAttributes CreateGauntlet(GameObject source, Transform parent, Models models) {
        GameObject instance = UnityEngine.Object.Instantiate(source, parent, false);
        instance.name = GauntletId;
        instance.SetActive(true);
        // DestroyImmediate removes the components now rather than at the end of the frame, before
        // the template is configured and registered.
        UnityEngine.Object.DestroyImmediate(instance.GetComponent<ItemHealthPack>());
        UnityEngine.Object.DestroyImmediate(instance.GetComponent<ItemToggle>());
        ConfigureGauntletBody(instance);
        Transform visual = CreateVisualRoot(instance);
        MeshRenderer[] gems = models.Gauntlet(visual);
        instance.AddComponent<Gauntlet>().Configure(gems, models.Crystals);

        ItemAttributes attributes = instance.GetComponent<ItemAttributes>();
        Item clone         = UnityEngine.Object.Instantiate(attributes.item);
        clone.name         = GauntletId;
        clone.itemName     = "Infinity Gauntlet";
        clone.itemNameLocalized = null;
        clone.description  = "Hold a stone next to the gauntlet. Insert it, select a stone and use Interact to cast.";
        clone.itemType     = SemiFunc.itemType.gun;
        clone.itemVolume   = SemiFunc.itemVolume.small;
        clone.itemSecretShopType = SemiFunc.itemSecretShopType.none;
        clone.status       = Item.Status.Enabled;
        clone.disabled     = false;
        clone.maxAmount    = 1;
        clone.maxAmountInShop = 1;
        clone.maxPurchase  = false;
        clone.minPlayerCount = 1;
        clone.physicalItem = true;
        clone.value        = ScriptableObject.CreateInstance<Value>();
        clone.value.valueMin = clone.value.valueMax = GauntletPricing.ConfiguredBaseValue();
        attributes.item    = clone;
        attributes.icon    = null;
        return attributes;
    }

    /// <summary>
    /// Assigns new PhysAttribute and Durability instances instead of editing the presets the clone
    /// shares with the source.
    /// </summary>
    private static void ConfigureGauntletBody(GameObject template) {
        NotValuableObject nonvaluable = template.GetComponent<NotValuableObject>();
        nonvaluable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
        nonvaluable.physAttributePreset.mass = 3.2f;
        template.GetComponent<Rigidbody>().mass = nonvaluable.physAttributePreset.mass;
        nonvaluable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
        nonvaluable.durabilityPreset.fragility = 22f;
        nonvaluable.durabilityPreset.durability = 100f;
        nonvaluable.healthDestroy = false;
        // Only solid grab colliders are enlarged, per axis: a 0.2 cube becomes 0.216 × 0.256 ×
        // 0.37.
        foreach (BoxCollider collider in template.GetComponentsInChildren<BoxCollider>(true)) {
            if (collider.isTrigger || !collider.GetComponent<PhysGrabObjectBoxCollider>()) continue;
            collider.size = Vector3.Scale(collider.size, new Vector3(1.08f, 1.28f, 1.85f));
        }
    }

    /// <summary>
    /// Each stone gets a fixed ModSettings price and a particle gradient that fades from its color
    /// to 40% of it at full opacity. With encased set, a SpaceShell is configured with the casing
    /// model and the loose stone model.
    /// </summary>
    private static ValuableObject CreateStone(GameObject source, Transform parent, Models models, StoneDefinition stone, bool encased = false) {
        GameObject instance = UnityEngine.Object.Instantiate(source, parent, false);
        instance.name = encased ? "Valuable Encased Space Stone" : "Valuable " + stone.Name;
        instance.SetActive(true);
        Transform visual = CreateVisualRoot(instance);
        GameObject loose = models.LooseStone(visual, stone);
        instance.AddComponent<InfinityStone>().Configure(stone.Kind);
        if (encased) instance.AddComponent<SpaceShell>().Configure(models.SpaceCasing(visual), loose);
        ValuableObject valuable = instance.GetComponent<ValuableObject>();
        valuable.status = ValuableObject.Status.Enabled;
        valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
        valuable.valuePreset.valueMin = valuable.valuePreset.valueMax =
            encased ? ModSettings.Current.EncasedSpaceStonePrice() : ModSettings.Current.StonePrice(stone.Kind);
        valuable.particleColors = new Gradient();
        valuable.particleColors.SetKeys(
            [new GradientColorKey(stone.Color, 0f), new GradientColorKey(stone.Color * 0.4f, 1f)],
            [new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f)]);
        return valuable;
    }

    /// <summary>
    /// Hides the template's mesh and skinned-mesh renderers and adds an empty child, fitted to the
    /// solid box colliders, which callers pass to Models as the parent.
    /// </summary>
    private static Transform CreateVisualRoot(GameObject template) {
        foreach (Renderer renderer in template.GetComponentsInChildren<Renderer>(true))
            if (renderer is MeshRenderer or SkinnedMeshRenderer) renderer.enabled = false;
        Bounds previewBounds = new();
        bool boundsSet = false;
        foreach (BoxCollider collider in template.GetComponentsInChildren<BoxCollider>(true)) {
            if (!collider.enabled || collider.isTrigger) continue;
            // Maps collider-local points into template-local space, so the bounds do not depend on
            // the template's world placement.
            Matrix4x4 localToTemplate = template.transform.worldToLocalMatrix
                * collider.transform.localToWorldMatrix;
            Vector3 extents = collider.size * 0.5f;
            // Bits 0, 1 and 2 of i set the signs of x, y and z across all eight corners: i = 0 is
            // (+,+,+), i = 5 is (-,+,-).
            for (int i = 0; i < 8; i++) {
                Vector3 local = new(
                    (i & 1) == 0 ? extents.x : -extents.x,
                    (i & 2) == 0 ? extents.y : -extents.y,
                    (i & 4) == 0 ? extents.z : -extents.z);
                Vector3 templatePoint = localToTemplate.MultiplyPoint3x4(collider.center + local);
                if (boundsSet) previewBounds.Encapsulate(templatePoint);
                else previewBounds = new Bounds(templatePoint, Vector3.zero);
                boundsSet = true;
            }
        }
        Transform visual = new GameObject("Infinity Stones model").transform;
        visual.SetParent(template.transform, false);
        visual.gameObject.layer = template.layer;
        visual.localPosition = previewBounds.center;
        // Each axis is at least 0.07, so a size of (0.3, 0.05, 0.2) gives a scale of (0.3, 0.07,
        // 0.2). With no usable colliders, the root stays at the origin with scale 0.26.
        visual.localScale = boundsSet
            ? Vector3.Max(previewBounds.size, Vector3.one * 0.07f)
            : Vector3.one * 0.26f;
        return visual;
    }
}

/// <summary>
/// Tags an object with one stone kind. The serialized field is copied when the object is
/// instantiated, and Definition looks the kind up by its integer value in StoneDefinition.All.
/// </summary>
internal sealed class InfinityStone : MonoBehaviour {
    [SerializeField] StoneKind kind;
    internal StoneDefinition Definition => StoneDefinition.All[(int)kind];
    /// <summary>
    /// A stone can be installed unless it carries a SpaceShell that is still intact.
    /// </summary>
    internal bool CanInstall => !TryGetComponent(out SpaceShell cover) || !cover.Intact;
    internal void Configure(StoneKind stone) => kind = stone;
}
