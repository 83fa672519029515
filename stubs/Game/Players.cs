// Stand-in for the game's player classes: the avatar (with its vision target, health and tumble
// body), the local player controller, the grabber that holds physics objects, and the death head.
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public PhysGrabber physGrabber;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerHealth playerHealth;
    private PlayerTumble tumble;
    private bool isDisabled;
    private bool deadSet;
    private float fallDamageResetTimer;
    private Vector3 outOfBoundsCameraPosition;
    private bool outOfBoundsCameraTransition;

    /// <summary>Seconds left in which enemies do not notice this player and its sounds are quieter.</summary>
    public float concealTimer;

    private void Awake()
    {
        FindParts();
        PhotonView view = GetComponent<PhotonView>();
        // The first avatar is the local one until an avatar owned by the local player wakes.
        if (!instance || (SemiFunc.IsMultiplayer() && view && view.Owner == PhotonNetwork.LocalPlayer))
            instance = this;
    }

    /// <summary>Finds the parts not set yet among the avatar's children (again at Start, for parts
    /// added after Awake).</summary>
    private void FindParts()
    {
        if (!physGrabber) physGrabber = GetComponentInChildren<PhysGrabber>(true);
        if (!PlayerVisionTarget) PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>(true);
        if (!playerHealth) playerHealth = GetComponentInChildren<PlayerHealth>(true);
        if (!tumble) tumble = GetComponentInChildren<PlayerTumble>(true);
    }

    private void Start()
    {
        FindParts();
        if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(this))
            GameDirector.instance.PlayerList.Add(this);
    }

    private void OnDestroy()
    {
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (fallDamageResetTimer > 0f) fallDamageResetTimer -= Time.deltaTime;
        if (concealTimer > 0f) concealTimer = Mathf.Max(0f, concealTimer - Time.deltaTime);
    }

    /// <summary>Kills the player: it lets go of what it holds and is disabled.</summary>
    public void PlayerDeath(int _enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (playerHealth) playerHealth.health = 0;
        if (physGrabber) physGrabber.Release();
    }

    /// <summary>No fall damage is taken for the given time.</summary>
    public void FallDamageResetSet(float _time) => fallDamageResetTimer = _time;

    /// <summary>Hides the player from enemies and makes it quieter for the given time.</summary>
    public void Conceal(float _time) => concealTimer = Mathf.Max(concealTimer, _time);

    private void OutOfBoundsCameraTransition(Vector3 _position)
    {
        outOfBoundsCameraPosition = _position;
        outOfBoundsCameraTransition = true;
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    /// <summary>Heals up to maxHealth. A dead player (no health) is not healed.</summary>
    public void Heal(int _healAmount, bool _effect = true)
    {
        if (health <= 0 || _healAmount <= 0) return;
        health = Mathf.Min(maxHealth, health + _healAmount);
    }

    /// <summary>Heals this player on behalf of another; in one process the same as Heal.</summary>
    public void HealOther(int _healAmount, bool _effect) => Heal(_healAmount, _effect);

    /// <summary>
    /// Takes damage; at no health the player dies. With saving grace a hit that would kill a player
    /// above 1 health leaves it at 1.
    /// </summary>
    public void Hurt(int _damage, bool _savingGrace)
    {
        if (health <= 0 || _damage <= 0) return;
        if (_savingGrace && health > 1 && _damage >= health) health = 1;
        else health = Mathf.Max(0, health - _damage);
        if (health == 0)
        {
            PlayerAvatar avatar = GetComponentInParent<PlayerAvatar>();
            if (avatar) avatar.PlayerDeath(-1);
        }
    }
}

/// <summary>
/// The player's tumble body. While tumbling the avatar follows the body; otherwise the body follows
/// the avatar.
/// </summary>
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    private PhysGrabObject physGrabObject;
    public bool isTumbling;

    private void Awake() => FindParts();

    private void Start() => FindParts();

    private void FindParts()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _force)
    {
        isTumbling = _isTumbling;
    }

    private void LateUpdate() => Follow();

    internal void Follow()
    {
        if (!playerAvatar) return;
        if (isTumbling)
        {
            Vector3 position = transform.position;
            playerAvatar.transform.position = position;
            // Set again in case the body is a child of the avatar and moved with it.
            transform.position = position;
        }
        else transform.position = playerAvatar.transform.position;
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    private float InputDisableTimer;

    private void Awake() => instance = this;

    private void Update()
    {
        if (InputDisableTimer > 0f) InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
    }
}

/// <summary>
/// Holds one physics object. A held object keeps its place relative to the player's avatar.
/// </summary>
public class PhysGrabber : MonoBehaviour
{
    private PhysGrabObject grabbedPhysGrabObject;
    public bool grabbed;
    private PlayerAvatar playerAvatar;
    private Vector3 grabbedLocalPosition;
    private Quaternion grabbedLocalRotation;
    private int overrideReleaseViewID;
    private float overrideReleaseTimer;

    internal PhysGrabObject GrabbedObject => grabbedPhysGrabObject;

    private void Awake() => playerAvatar = GetComponentInParent<PlayerAvatar>();

    private void Start()
    {
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    /// <summary>Grabs the object, letting go of any other first. Dead objects and objects held
    /// back by OverrideGrabRelease cannot be grabbed.</summary>
    public bool Grab(PhysGrabObject _physGrabObject)
    {
        if (!_physGrabObject || _physGrabObject.dead) return false;
        if (overrideReleaseTimer > 0f && (overrideReleaseViewID == -1 || ViewID(_physGrabObject) == overrideReleaseViewID))
            return false;
        if (grabbed) Release();
        grabbedPhysGrabObject = _physGrabObject;
        grabbed = true;
        if (!_physGrabObject.playerGrabbing.Contains(this)) _physGrabObject.playerGrabbing.Add(this);
        Transform anchor = Anchor();
        grabbedLocalPosition = anchor.InverseTransformPoint(_physGrabObject.transform.position);
        grabbedLocalRotation = Quaternion.Inverse(anchor.rotation) * _physGrabObject.transform.rotation;
        return true;
    }

    public void Release()
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
        grabbed = false;
    }

    /// <summary>
    /// Lets go of the object with this view id (-1: whatever is held) and keeps from grabbing it
    /// again for the given time.
    /// </summary>
    public void OverrideGrabRelease(int _viewID, float _time)
    {
        overrideReleaseViewID = _viewID;
        overrideReleaseTimer = _time;
        if (grabbed && (_viewID == -1 || ViewID(grabbedPhysGrabObject) == _viewID)) Release();
    }

    private void Update()
    {
        if (overrideReleaseTimer > 0f) overrideReleaseTimer -= Time.deltaTime;
        if (!grabbed) return;
        if (!grabbedPhysGrabObject || grabbedPhysGrabObject.dead) { Release(); return; }
        Transform anchor = Anchor();
        grabbedPhysGrabObject.transform.SetPositionAndRotation(
            anchor.TransformPoint(grabbedLocalPosition), anchor.rotation * grabbedLocalRotation);
    }

    private Transform Anchor() => playerAvatar ? playerAvatar.transform : transform;

    private static int ViewID(PhysGrabObject _physGrabObject)
    {
        PhotonView view = _physGrabObject ? _physGrabObject.GetComponent<PhotonView>() : null;
        return view ? view.ViewID : 0;
    }
}

public class PlayerDeathHead : MonoBehaviour
{
}
