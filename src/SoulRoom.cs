/*
 * Runs a networked Soul Chamber: a portal room that players enter, with a pit that pays out a Soul
 * Stone when someone falls into it under the right conditions. On the master client, or in
 * singleplayer, FixedUpdate checks every living player each physics step. A player seen on the
 * ledge is recorded in approaching, together with any qualifying valuable they hold. A drop below
 * the sacrifice depth inside the pit bounds then hands them to Sacrifice. Interact presses travel
 * HandleLocalInput → Request → RequestRoomActionRPC → Apply, and the master re-validates them. The
 * offering value and claimed state reach clients through buffered RPCs, and the static current
 * points at the most recently awakened instance.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace InfinityStones;

sealed class SoulRoom : MonoBehaviour
{
    static readonly Color SoulColor = StoneDefinition.All[3].Color;
    /// <summary>
    /// Reflection accessors for private game fields; Travel moves a player by teleporting the
    /// physics body of their tumble object, and Alive reads the death flag.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> PlayerTumble = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDead = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    static readonly AccessTools.FieldRef<PlayerTumble, PhysGrabObject> TumbleBody = AccessTools.FieldRefAccess<PlayerTumble, PhysGrabObject>("physGrabObject");
    /// <summary>
    /// SacrificeDepth is a chamber-local y below the ledge; LaunchFlightSeconds is the reward's
    /// intended airtime, used in LaunchReward.
    /// </summary>
    const float Reach = 1.7f, SacrificeDepth = -0.68f, LaunchFlightSeconds = 0.91f;

    enum Action { None, Enter, Leave }

    static PrefabRef prefab;
    static SoulRoom current;
    /// <summary>
    /// Holds a player only if they were last seen on the ledge; the value is the offering they
    /// carried, or null. Sacrifice fires only when a falling player still has an entry.
    /// </summary>
    readonly Dictionary<PlayerAvatar, PhysGrabObject> approaching = [];
    /// <summary>
    /// A standalone room uses all four transforms; a connected room (see AddConnectedRoom) sets
    /// only chamber, so Update and NearbyAction skip gates and portals when connected is true.
    /// </summary>
    [SerializeField] Transform chamber, exit, gate, exitGate;
    [SerializeField] bool connected;
    PhotonView view;
    GUIStyle promptStyle;
    bool claimed;
    int offeringValue;

    internal static void Register(Transform parent)
    {
        // Builds a template object carrying a PhotonView and this component, then registers it as
        // a network prefab for TrySpawn to instantiate.
        var route = new GameObject("Soul Chamber");
        route.transform.SetParent(parent, false);
        route.AddComponent<PhotonView>();
        var room = route.AddComponent<SoulRoom>();
        (room.chamber, room.exit, room.gate, room.exitGate) = SoulRoomModel.Build(route.transform);
        prefab = NetworkPrefabs.RegisterNetworkPrefab("InfinityStones/Soul Chamber", route);
    }

    internal static void AddConnectedRoom(GameObject template, Transform chamber)
    {
        // Attaches the room logic to an existing template; without exit or gate transforms it
        // offers only the pit, never Enter or Leave prompts.
        var room = template.AddComponent<SoulRoom>();
        room.connected = true;
        room.chamber = chamber;
    }

    internal static bool TrySpawn(Vector3? near)
    {
        // Returns false if Register has not run yet.
        if (prefab == null) return false;
        var ground = LayerMask.GetMask("Default", "PlayerOnlyCollision");
        // Falls back to the truck safety spawn point, then the world origin, as the anchor for
        // choosing the nearest floor point.
        var anchor = near ?? (TruckSafetySpawnPoint.instance ? TruckSafetySpawnPoint.instance.transform.position : Vector3.zero);
        // Tries floor points nearest the anchor first and stops at the first successful spawn.
        foreach (var candidate in MissionFloor.Points(LevelGenerator.Instance).OrderBy(point => (point.transform.position - anchor).sqrMagnitude))
        {
            if (!MissionFloor.TryGetPosition(candidate, out var position)) continue;
            // Rejects a point when a 0.34-radius capsule from 0.37 to 1.95 above it hits level
            // geometry, so the portal needs head-height clearance.
            if (Physics.CheckCapsule(position + Vector3.up * .37f, position + Vector3.up * 1.95f, .34f, ground, QueryTriggerInteraction.Ignore)) continue;
            var rotation = Quaternion.Euler(0, candidate.transform.eulerAngles.y, 0);
            // The offering value travels as instantiation data, so every client reads the same
            // value in Start.
            if (NetworkPrefabs.SpawnNetworkPrefab(prefab, position, rotation, 0, [ModSettings.Current.SoulSoloOfferingValue.Value])) return true;
        }
        InfinityStonesPlugin.Log.LogWarning("Could not find a clear mission floor position for the Soul Chamber portal.");
        return false;
    }

    void Awake()
    {
        view = GetComponent<PhotonView>();
        current = this;
    }

    void Start()
    {
        // Spawned rooms read the value from instantiation data; connected rooms have none and use
        // the local setting, so the master then pushes its value with a buffered RPC that late
        // joiners also receive.
        offeringValue = view.InstantiationData is { Length: > 0 } data && data[0] is int value ? value : ModSettings.Current.SoulSoloOfferingValue.Value;
        if (connected && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient) view.RPC(nameof(SyncOfferingValueRPC), RpcTarget.OthersBuffered, offeringValue);
    }

    [PunRPC]
    void SyncOfferingValueRPC(int value, PhotonMessageInfo info)
    {
        if (SemiFunc.MasterOnlyRPC(info)) offeringValue = value;
    }

    void OnDestroy()
    {
        // Clears current only if no newer instance has replaced it.
        if (current == this) current = null;
    }

    void Update()
    {
        if (connected) return;
        gate.Rotate(0, 0, 24 * Time.deltaTime, Space.Self);
        exitGate.Rotate(0, 0, -24 * Time.deltaTime, Space.Self);
    }

    void FixedUpdate()
    {
        // Only the authority simulates sacrifices; clients learn the outcome through RPCs and
        // teleports.
        if (!InfinityStonesPlugin.GameplayActive() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var player in GameDirector.instance.PlayerList)
            if (player) ObserveFall(player);
    }

    void ObserveFall(PlayerAvatar player)
    {
        // Dead or disabled players lose any pending approach.
        if (!Alive(player))
        {
            approaching.Remove(player);
            return;
        }

        var local = chamber.InverseTransformPoint(player.transform.position);
        if (NearLedge(local))
        {
            var held = InfinityStonesPlugin.HeldObject(player);
            // A player standing on the ledge (y ≥ 0) with no offering is reset to null. One
            // already slipping below 0 keeps their recorded offering. A player not yet tracked
            // gets a null entry, since a multiplayer sacrifice needs no offering.
            if (IsOffering(held, player)) approaching[player] = held;
            else if (local.y >= 0 || !approaching.ContainsKey(player)) approaching[player] = null;
            return;
        }

        // Box for the pit shaft down to 2.95 below the ledge; leaving it anywhere other than the
        // ledge cancels the approach.
        bool crossingPit = Mathf.Abs(local.x) <= SoulRoomModel.PitHalfWidth && local.z >= SoulRoomModel.PitNear && local.z <= SoulRoomModel.PitFar && local.y >= -2.95f && local.y < 0;
        if (!crossingPit)
        {
            approaching.Remove(player);
            return;
        }

        // Remove with out makes the sacrifice fire once per approach. For example, at y −0.3
        // inside the pit the entry is kept; at −0.7 it is removed and Sacrifice runs.
        if (local.y <= SacrificeDepth && approaching.Remove(player, out var offering)) Sacrifice(player, local, offering);
    }

    /// <summary>
    /// Returns true when the interact press was consumed by a portal action.
    /// </summary>
    internal static bool HandleLocalInput(PlayerAvatar player) => current && current.ReadPortalInput(player);

    bool ReadPortalInput(PlayerAvatar player)
    {
        var action = NearbyAction(player);
        if (action == Action.None || !SemiFunc.InputDown(InputKey.Interact)) return false;
        Request(action, player);
        return true;
    }

    void Request(Action action, PlayerAvatar player)
    {
        // The host applies directly with a null recipient, so feedback shows locally; a client
        // sends to the master only once the view has a network ID.
        if (SemiFunc.IsMasterClientOrSingleplayer()) Apply(action, player, null);
        else if (view.ViewID != 0) view.RPC(nameof(RequestRoomActionRPC), RpcTarget.MasterClient, (int)action);
    }

    [PunRPC]
    void RequestRoomActionRPC(int action, PhotonMessageInfo info)
    {
        // The sender becomes the feedback recipient, so messages return to the requesting client.
        if (PhotonNetwork.IsMasterClient && info.Sender != null) Apply((Action)action, SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender), info.Sender);
    }

    void Apply(Action action, PlayerAvatar player, Player recipient)
    {
        // Re-checks proximity from the master's view of positions before moving anyone.
        if (!InfinityStonesPlugin.GameplayActive() || action == Action.None || NearbyAction(player) != action) return;
        switch (action)
        {
            case Action.Enter:
                // Entry lands 3.7 units behind the chamber origin along its local z.
                Travel(player, chamber.TransformPoint(new(0, 0, -3.7f)), chamber.rotation, recipient);
                break;
            case Action.Leave:
                Travel(player, transform.position, transform.rotation, recipient);
                break;
        }
    }

    void Travel(PlayerAvatar player, Vector3 destination, Quaternion rotation, Player recipient, bool fromPit = false)
    {
        var tumble = PlayerTumble(player);
        var body = tumble ? TumbleBody(tumble) : null;
        // Without a tumble body with a rigidbody the player cannot be teleported, so nothing
        // happens.
        if (!tumble || !body || !body.rb) return;
        var held = InfinityStonesPlugin.HeldObject(player);
        if (held)
        {
            // Backpacks and other physics bodies cannot safely follow a portal.
            // When returning straight from the pit, put a bulky held object down
            // instead of leaving the trip half-finished; a normal portal entry
            // still asks the player to release it first.
            if (!CanCarryThrough(held, player))
            {
                if (!fromPit)
                {
                    Feedback(recipient, "Put away your gear or release the object before entering the portal.");
                    return;
                }
                player.physGrabber.OverrideGrabRelease(-1, .6f);
                held = null;
            }
            else player.physGrabber.OverrideGrabRelease(held.GetComponent<PhotonView>().ViewID, .6f);
        }
        // The player is put into tumble before the body is teleported, and fall damage is reset so
        // the jump does not hurt.
        tumble.TumbleSet(true, false, true);
        Move(body, destination + Vector3.up * .35f, rotation);
        player.FallDamageResetSet(1f);
        if (held)
        {
            // The carried object gets brief indestructibility and is placed 1.25 above the
            // destination so it drops beside the player.
            held.OverrideIndestructible(.9f);
            Move(held, destination + Vector3.up * 1.25f, held.transform.rotation);
        }
    }

    /// <summary>
    /// Allows only live, networked valuables, items or death heads that are not carts or hinges,
    /// lie within 4 units of the player (16 squared) and have at most one grabber.
    /// </summary>
    static bool CanCarryThrough(PhysGrabObject item, PlayerAvatar player) =>
        !item.dead && item.rb && item.GetComponent<PhotonView>() && !item.GetComponent<PhysGrabCart>() && !item.GetComponent<PhysGrabHinge>() && (item.GetComponent<ValuableObject>() || item.GetComponent<ItemAttributes>() || item.GetComponent<PlayerDeathHead>()) && (item.transform.position - player.transform.position).sqrMagnitude < 16 && SemiFunc.PhysGrabObjectGetPhysGrabbersGrabbing(item).Count <= 1;

    static void Move(PhysGrabObject body, Vector3 position, Quaternion rotation)
    {
        body.Teleport(position, rotation);
        // Velocities are cleared only on non-kinematic bodies.
        if (!body.rb.isKinematic)
        {
            body.rb.linearVelocity = Vector3.zero;
            body.rb.angularVelocity = Vector3.zero;
        }
    }

    void Sacrifice(PlayerAvatar player, Vector3 fall, PhysGrabObject offering)
    {
        var owner = SemiFunc.IsMultiplayer() ? player.GetComponent<PhotonView>().Owner : null;
        // Multiplayer mode here means at least two living players, not merely a networked session.
        bool multiplayer = HasMultipleLivingPlayers();
        // Keep one living passenger alive to receive the reward; a lone player
        // commits to the void and receives it from the chamber floor.
        bool witnessed = multiplayer && GameDirector.instance.PlayerList.Any(other => other != player && Alive(other) && Inside(other.transform.position));
        var held = InfinityStonesPlugin.HeldObject(player);
        // The offering is re-read at the moment of the fall; a valid held item overrides the one
        // recorded on the ledge.
        if (IsOffering(held, player)) offering = held;

        if (claimed)
        {
            ReturnFromPit(player, owner, "The Soul Stone has already been claimed.");
            return;
        }
        // With several players the sacrifice needs a living witness inside the chamber but no
        // offering; alone, it needs an offering but no witness.
        if (multiplayer ? !witnessed : !IsOffering(offering, player))
        {
            ReturnFromPit(player, owner, multiplayer
                ? "A living teammate must stay on the ledge to receive the Soul Stone."
                : $"Carry a valuable worth at least ${offeringValue:N0} into the void.");
            return;
        }

        // The fall point is clamped onto the pit floor area. For example, a fall at (2.0, −0.7,
        // 5.2) gives (1.15, −0.58, 4.7).
        var landingPoint = chamber.TransformPoint(new(Mathf.Clamp(fall.x, -1.15f, 1.15f), Mathf.Clamp(fall.y + .12f, -1.25f, -.45f), Mathf.Clamp(fall.z, 3.9f, 4.7f)));
        var reward = Valuables.SpawnValuable(Content.SoulStonePrefab, landingPoint, chamber.rotation);
        if (!reward || !reward.TryGetComponent(out PhysGrabObject rewardBody))
        {
            ReturnFromPit(player, owner, "The Soul Stone could not appear. Try again.");
            return;
        }
        // Claimed is set only after the reward actually spawned, so a failed spawn can be retried.
        claimed = true;
        float landingProtection = ModSettings.Current.SoulRewardProtection.Value;
        rewardBody.OverrideIndestructible(landingProtection);
        StartCoroutine(LaunchReward(rewardBody, chamber.TransformPoint(SoulRoomModel.Landing), landingProtection));
        if (multiplayer)
        {
            player.PlayerDeath(-1);
        }
        else
        {
            // The solo offering is marked dead and removed from the valuable list before it is
            // destroyed, and the player is brought back to the ledge.
            offering.dead = true;
            ValuableDirector.instance.valuableList.Remove(offering.GetComponent<ValuableObject>());
            offering.DestroyPhysGrabObject();
            ReturnFromPit(player, owner, "The void accepted your offering.");
        }
        if (SemiFunc.IsMultiplayer()) view.RPC(nameof(SyncClaimRPC), RpcTarget.OthersBuffered);
    }

    // The cost is based on the value the active valuable can still pay out.
    bool IsOffering(PhysGrabObject item, PlayerAvatar player)
    {
        // The offering must be within 3 units of the player (9 squared) and grabbed by no one
        // else.
        if (!item || item.dead || (item.transform.position - player.transform.position).sqrMagnitude > 9) return false;
        return item.TryGetComponent(out ValuableObject valuable) &&
            !InfinityStonesPlugin.CommittedToExtraction(valuable) &&
            InfinityStonesPlugin.ValuableAmount(valuable) >= offeringValue &&
            SemiFunc.PhysGrabObjectGetPhysGrabbersGrabbing(item).All(grabber => !grabber || grabber == player.physGrabber);
    }

    void ReturnFromPit(PlayerAvatar player, Player recipient, string message)
    {
        // fromPit lets Travel release bulky held objects instead of refusing the trip.
        Travel(player, chamber.TransformPoint(SoulRoomModel.ReturnPoint), chamber.rotation, recipient, true);
        Feedback(recipient, message);
    }

    // Once the physics body is no longer kinematic, launch it and later
    // place it at the bottom of the maw if it has not been picked up.
    IEnumerator LaunchReward(PhysGrabObject reward, Vector3 landing, float protection)
    {
        var step = new WaitForFixedUpdate();
        // Waits up to 0.6 s of physics steps for the spawned body to become non-kinematic.
        float deadline = Time.time + .6f;
        while (reward && reward.rb.isKinematic && Time.time < deadline) yield return step;
        if (!reward || reward.dead || !InfinityStonesPlugin.GameplayActive()) yield break;
        reward.OverrideIndestructible(protection);

        if (!reward.rb.isKinematic)
        {
            // The prefab reaches the landing point in the flight time when the
            // compensation cancels world gravity.
            reward.rb.linearVelocity = (landing - reward.rb.position) / LaunchFlightSeconds - Physics.gravity * .455f;
            reward.rb.angularVelocity = chamber.right * 13;
        }
        yield return new WaitForSeconds(1.36f);
        // If after 1.36 s the reward is ungrabbed and still below the ledge, it is snapped to the
        // landing point.
        if (reward && !reward.dead && !SemiFunc.PhysGrabObjectIsGrabbed(reward) && chamber.InverseTransformPoint(reward.transform.position).y < -.12f) Move(reward, landing, chamber.rotation);
    }

    [PunRPC]
    void SyncClaimRPC(PhotonMessageInfo info)
    {
        if (SemiFunc.MasterOnlyRPC(info)) claimed = true;
    }

    void Feedback(Player recipient, string text)
    {
        // A null recipient means the local player or the host itself.
        if (recipient is null) Gauntlet.Notify(text, SoulColor);
        else view.RPC(nameof(FeedbackRPC), recipient, text);
    }

    [PunRPC]
    void FeedbackRPC(string text, PhotonMessageInfo info)
    {
        if (SemiFunc.MasterOnlyRPC(info)) Gauntlet.Notify(text, SoulColor);
    }

    Action NearbyAction(PlayerAvatar player)
    {
        if (!Alive(player)) return Action.None;
        var position = player.transform.position;
        // Enter appears only near the standalone portal's origin, Leave only near its exit; both
        // test sight lines to 0.82 above the point.
        if (!connected && Near(player, position, transform.position, .82f)) return Action.Enter;
        if (connected || !Near(player, position, exit.position, .82f)) return Action.None;
        return Action.Leave;
    }

    /// <summary>
    /// Box over the ledge area in chamber-local space, slightly below and up to 2.25 above the
    /// ledge surface.
    /// </summary>
    static bool NearLedge(Vector3 local) =>
        Mathf.Abs(local.x) <= 1.94f && local.z >= 2.25f && local.z <= 6.85f && local.y >= -.28f && local.y < 2.25f;

    static bool Near(PlayerAvatar player, Vector3 position, Vector3 point, float height)
    {
        var delta = point - position;
        // Accepts a vertical gap up to 1.6 and a horizontal distance up to 1.7 (2.89 squared),
        // then requires a clear sight line from the player's eyes, or 1 unit above their feet, to
        // the raised point.
        if (Mathf.Abs(delta.y) > 1.6f || delta.x * delta.x + delta.z * delta.z > 2.89f) return false;
        return InfinityStonesPlugin.CanSee(player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform
            ? player.PlayerVisionTarget.VisionTransform.position : position + Vector3.up, point + Vector3.up * height);
    }

    bool Inside(Vector3 position)
    {
        var local = chamber.InverseTransformPoint(position);
        // Chamber-local box used to decide whether a teammate counts as a witness.
        return Mathf.Abs(local.x) < 5.25f && Mathf.Abs(local.z) < 7.2f && local.y >= -.5f && local.y < 4;
    }

    internal static bool Alive(PlayerAvatar player) => player && player.isActiveAndEnabled && !InfinityStonesPlugin.IsDisabled(player) && !PlayerDead(player);

    static bool HasMultipleLivingPlayers() =>
        GameDirector.instance.PlayerList.Count(Alive) >= 2;

    void OnGUI()
    {
        // Draws only on Repaint events and only when controls are available.
        if (Event.current.type != EventType.Repaint || !InfinityStonesPlugin.ControlsAvailable()) return;
        var player = SemiFunc.PlayerAvatarLocal();
        if (!Alive(player)) return;
        var action = NearbyAction(player);
        string key = SemiFunc.InputDisplayReplaceTags("[interact]");
        string text = action switch
        {
            Action.Enter => $"[{key}] Enter Soul Chamber",
            Action.Leave => $"[{key}] Return to the level",
            _ when NearLedge(chamber.InverseTransformPoint(player.transform.position)) =>
                claimed ? "The Soul Stone has already been claimed." :
                HasMultipleLivingPlayers() ? "Jump into the void to sacrifice your character. Leave a teammate on the ledge." :
                $"Carry a valuable worth ${offeringValue:N0} and jump into the void.",
            _ => null,
        };
        if (text == null) return;
        promptStyle ??= new(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 17, normal = { textColor = new(1, .83f, .62f) } };
        // The box is capped at 700 px, keeps a 12 px margin on narrow screens, and sits at 63% of
        // the screen height.
        float width = Mathf.Min(700f, Screen.width - 24f);
        GUI.Box(new((Screen.width - width) / 2, Screen.height * .63f, width, 38), text, promptStyle);
    }
}
