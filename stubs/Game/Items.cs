// Stand-in for the game's grabbable objects and items: the physics object and its impact detector,
// item attributes and the Item asset, the presets items and valuables carry, the item components
// of the template items (health pack, toggle, laser gun and its laser effect), sounds, and the
// small marker components (box collider, cart, hinge, hurt collider, room volume check).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public bool dead;
    public Rigidbody rb;
    /// <summary>Every grabber holding this object.</summary>
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private PhysGrabObjectImpactDetector impactDetector;

    public Vector3 centerPoint => transform.position;

    private void Awake() => FindParts();

    private void Start() => FindParts();

    private void FindParts()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!impactDetector) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    /// <summary>Moves the object (and its body) to the position and rotation at once.</summary>
    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        transform.SetPositionAndRotation(_position, _rotation);
        if (rb)
        {
            rb.position = _position;
            rb.rotation = _rotation;
        }
        PlayerTumble tumble = GetComponent<PlayerTumble>();
        if (tumble) tumble.Follow();
    }

    /// <summary>The object cannot break for the given time.</summary>
    public void OverrideIndestructible(float _time)
    {
        FindParts();
        if (impactDetector) impactDetector.IndestructibleSet(_time);
    }

    /// <summary>Lets go of every grabber and destroys the object.</summary>
    public void DestroyPhysGrabObject()
    {
        dead = true;
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
            if (grabber) grabber.Release();
        playerGrabbing.Clear();
        Destroy(gameObject);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
    private bool isIndestructible;
    private float indestructibleTimer;
    /// <summary>Seconds left in which impacts neither break the object nor cost it value.</summary>
    public float impactProtectionTimer;
    public int lastBreakEffectLevel;
    public Vector3 lastBreakEffectPosition;

    internal void IndestructibleSet(float _time)
    {
        indestructibleTimer = Mathf.Max(indestructibleTimer, _time);
        isIndestructible = indestructibleTimer > 0f;
    }

    /// <summary>Impacts do nothing to this object for the given time, unless the break is forced.</summary>
    public void ProtectFromImpacts(float _time) => impactProtectionTimer = Mathf.Max(impactProtectionTimer, _time);

    private void Update()
    {
        if (indestructibleTimer > 0f)
        {
            indestructibleTimer -= Time.deltaTime;
            if (indestructibleTimer <= 0f) { indestructibleTimer = 0f; isIndestructible = false; }
        }
        if (impactProtectionTimer > 0f) impactProtectionTimer = Mathf.Max(0f, impactProtectionTimer - Time.deltaTime);
    }

    /// <summary>
    /// An impact: a valuable loses valueLost dollars (shown with a value-lost popup) and is destroyed
    /// when nothing is left or the break is forced; another object is destroyed only by a forced break.
    /// Disabled, indestructible or protected objects ignore unforced breaks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _forceBreak)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        PhysGrabObject physGrabObject = GetComponent<PhysGrabObject>();
        if (physGrabObject && physGrabObject.dead) return;
        if (!_forceBreak && (destroyDisable || isIndestructible || impactProtectionTimer > 0f)) return;
        ValuableObject valuable = GetComponent<ValuableObject>();
        BreakEffect(breakLevel, _contactPoint);
        bool destroy = _forceBreak;
        if (valuable)
        {
            int lost = Mathf.RoundToInt(valuable.DollarValueLose(valueLost));
            if (lost > 0 && WorldSpaceUIParent.instance) WorldSpaceUIParent.instance.ValueLostCreate(_contactPoint, lost);
            destroy |= valuable.DollarValueCurrentGet() <= 0f;
        }
        if (!destroy) return;
        if (valuable && ValuableDirector.instance) ValuableDirector.instance.valuableList.Remove(valuable);
        if (physGrabObject) physGrabObject.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }

    /// <summary>The break's particles and sound: recorded as the last effect played.</summary>
    public void BreakEffect(int _breakLevel, Vector3 _contactPoint)
    {
        lastBreakEffectLevel = _breakLevel;
        lastBreakEffectPosition = _contactPoint;
    }
}

public class NotValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public Durability durabilityPreset;
    public bool healthDestroy = true;
}

public class PhysAttribute : ScriptableObject
{
    public float mass = 1f;
}

public class Durability : ScriptableObject
{
    public float fragility = 50f;
    public float durability = 50f;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
    private int value;
    private bool shopItem;
    private string instanceName;
    private string promptName;
    private float itemValueMin;
    private float itemValueMax;

    private void Awake()
    {
        if (item && item.value)
        {
            itemValueMin = item.value.valueMin;
            itemValueMax = item.value.valueMax;
        }
    }

    /// <summary>An item that is not on sale in the shop is an owned item: the host counts it as
    /// purchased and gives it its instance name in the StatsManager.</summary>
    private void Start()
    {
        if (!shopItem && string.IsNullOrEmpty(instanceName) && item && StatsManager.instance && SemiFunc.IsMasterClientOrSingleplayer())
            instanceName = StatsManager.instance.ItemPurchase(item);
    }

    /// <summary>While the local player holds this item its info is shown every frame.</summary>
    private void Update()
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarLocal();
        PhysGrabObject physGrabObject = GetComponent<PhysGrabObject>();
        if (player && physGrabObject && SemiFunc.PhysGrabberIsGrabbing(player.physGrabber)
            && player.physGrabber.GrabbedObject == physGrabObject)
            ShowingInfo();
    }

    /// <summary>Sets the prompt shown for the held item to its name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowingInfo()
    {
        promptName = item ? item.itemName : name;
    }

    /// <summary>
    /// Draws the shop price: a random base value in the item's range times the shop multiplier,
    /// counted in thousands (at least one), and sends it to the other players.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetValue()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        float multiplier = ShopManager.instance ? ShopManager.instance.ItemValueMultiplier : 1f;
        float baseValue = GameRandom.Range(itemValueMin, itemValueMax);
        value = Mathf.CeilToInt(Mathf.Max(1000f, baseValue * multiplier) / 1000f);
        PhotonView view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view && view.ViewID != 0)
            view.RPC("GetValueRPC", RpcTarget.Others, value);
    }

    [PunRPC]
    private void GetValueRPC(int _value) => value = _value;

    internal int Value => value;

    internal bool ShopItem { get => shopItem; set => shopItem = value; }
}

public class Item : ScriptableObject
{
    public enum Status { Enabled, Disabled }

    public string itemName;
    public string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public Status status;
    public bool disabled;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public bool maxPurchase;
    public int minPlayerCount = 1;
    public bool physicalItem = true;
    public Value value;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class ItemHealthPack : MonoBehaviour
{
}

public class ItemToggle : MonoBehaviour
{
}

public class ItemGunLaser : MonoBehaviour
{
    public Sound soundInitialCrack;
}

/// <summary>A sound effect; playing it is recorded.</summary>
[Serializable]
public class Sound
{
    public int timesPlayed;
    public Vector3 lastPlayedPosition;

    public void Play(Vector3 _position, float _volumeMultiplier = 1f, float _falloffMultiplier = 1f,
        float _offscreenVolumeMultiplier = 1f, float _offscreenFalloffMultiplier = 1f)
    {
        timesPlayed++;
        lastPlayedPosition = _position;
    }
}

/// <summary>
/// A laser effect: shown while LaserActive keeps being called, drawn between the given points with
/// its child line renderer, its point lights lit at the given intensity.
/// </summary>
public class SemiLaser : MonoBehaviour
{
    public GameObject enableLaser;
    private List<Light> pointLights = new List<Light>();
    private LineRenderer lineRenderer;
    private float activeTimer;
    private Vector3 startPosition;
    private Vector3 endPosition;
    private bool isHitting;
    private float lightIntensity;
    private float hitLightIntensity;
    private float shakeAmount;

    private void Start()
    {
        pointLights = new List<Light>(GetComponentsInChildren<Light>(true));
        lineRenderer = GetComponentInChildren<LineRenderer>(true);
        if (enableLaser) enableLaser.SetActive(false);
    }

    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting,
        float _lightIntensity, float _hitLightIntensity, float _shakeAmount)
    {
        activeTimer = 0.1f;
        startPosition = _startPosition;
        endPosition = _endPosition;
        isHitting = _isHitting;
        lightIntensity = _lightIntensity;
        hitLightIntensity = _hitLightIntensity;
        shakeAmount = _shakeAmount;
    }

    private void FixedUpdate()
    {
        if (activeTimer > 0f) activeTimer -= Time.fixedDeltaTime;
    }

    private void Update()
    {
        bool active = activeTimer > 0f;
        if (enableLaser && enableLaser.activeSelf != active) enableLaser.SetActive(active);
        if (!active) return;
        if (lineRenderer)
        {
            lineRenderer.positionCount = 2;
            lineRenderer.SetPosition(0, startPosition);
            lineRenderer.SetPosition(1, endPosition);
        }
        foreach (Light light in pointLights)
            if (light) light.intensity = isHitting ? hitLightIntensity : lightIntensity;
    }
}

public class HurtCollider : MonoBehaviour
{
}

public class PhysGrabObjectBoxCollider : MonoBehaviour
{
}

public class PhysGrabCart : MonoBehaviour
{
}

public class PhysGrabHinge : MonoBehaviour
{
}

/// <summary>Finds whether the object is inside an extraction point's room volume.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    private bool inExtractionPoint;

    public void CheckSet()
    {
        inExtractionPoint = false;
        foreach (RoomVolume room in FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            if (room.Contains(transform.position) && room.Extraction) inExtractionPoint = true;
        }
    }
}
