/*
 * Runs a grabbable gauntlet item that takes Infinity Stone objects into its sockets and casts the
 * abilities those stones unlock. Insert and cast requests from the local player run at once on the
 * master client or in singleplayer; other clients send them by RPC to the master client, which
 * checks holder, distance and line of sight again before acting. On each insert the master records
 * the installed bitmask and sends it, with the enabled-ability mask and damage values, to other
 * clients in a buffered RPC. Clients use those host values for selection and damage previews.
 * Feedback goes back to whoever asked, by RPC or locally.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace InfinityStones;

internal sealed class Gauntlet : MonoBehaviour
{
    /// <summary>
    /// Checks compare squared distances, so the real bound is 1.35 * 1.35 ≈ 1.82.
    /// </summary>
    private const float SocketRange = 1.35f;
    private static readonly Color BurstColor = new Color32(255, 200, 94, 255);
    /// <summary>
    /// Harmony field accessor for the private inExtractionPoint flag on RoomVolumeCheck. TryInsert
    /// refreshes the flag with CheckSet before reading it.
    /// </summary>
    private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InExtraction =
        AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");

    /// <summary>
    /// Socket i matches bit i of the installed mask and entry i of installedMaterials.
    /// </summary>
    [SerializeField] private MeshRenderer[] sockets;
    [SerializeField] private Material[] installedMaterials;

    private ItemAttributes attributes;
    private PhysGrabObject physicsObject;
    private PhotonView view;
    private Material emptyMaterial;
    /// <summary>
    /// installed is the stone bitmask and displayedMask is the mask LateUpdate last painted. Both
    /// start at 0, so an empty gauntlet keeps its prefab look.
    /// </summary>
    private int installed, displayedMask;
    /// <summary>
    /// -1 means no ability is selected.
    /// </summary>
    private int selection = -1;
    /// <summary>
    /// The three host fields are written only by SyncSocketsRPC and read only when this instance is
    /// not the master. Until the first sync they stay 0.
    /// </summary>
    private int hostEnabledAbilities;
    private int hostPowerDamage;
    private int hostBurstDamage;
    /// <summary>
    /// Holds the beam this instance is showing. TryCast refuses a new beam while this is set.
    /// </summary>
    private PowerBeam powerBeam;
    private readonly AbilityCooldowns cooldowns = new AbilityCooldowns();

    private string InstanceName => InfinityStonesPlugin.ItemInstanceName(attributes);

    /// <summary>
    /// Awake reads sockets[0], so these arrays must be filled by the time it runs.
    /// </summary>
    internal void Configure(MeshRenderer[] gemSlots, Material[] materials)
    {
        sockets = gemSlots;
        installedMaterials = materials;
    }

    private void Awake()
    {
        attributes = GetComponent<ItemAttributes>();
        physicsObject = GetComponent<PhysGrabObject>();
        view = GetComponent<PhotonView>();
        // The first socket's starting material is used as the empty look for every socket.
        emptyMaterial = sockets[0].sharedMaterial;
    }

    private void LateUpdate()
    {
        // For example, mask 0b101 paints sockets 0 and 2 with stone materials and socket 1 with
        // the empty material.
        int mask = installed;
        if (displayedMask == mask) return;
        for (int i = 0; i < sockets.Length; i++)
            sockets[i].sharedMaterial = (mask & 1 << i) != 0 ? installedMaterials[i] : emptyMaterial;
        displayedMask = mask;
    }

    internal bool HasStones => installed != 0;

    /// <summary>
    /// Keeps the current choice while it stays selectable. Otherwise it takes the first
    /// StoneDefinition.All entry whose kind is selectable, using that entry's array position as the
    /// index. Failing that it falls back to Burst, and if nothing fits it returns -1.
    /// </summary>
    internal int SelectedAbility()
    {
        if (CanSelect(selection)) return selection;
        selection = System.Array.FindIndex(StoneDefinition.All, stone => CanSelect((int)stone.Kind));
        if (selection < 0 && CanSelect(GauntletAbilities.Burst)) selection = GauntletAbilities.Burst;
        return selection;
    }

    internal bool CanSelect(int index)
    {
        if (!GauntletAbilities.IsInstalled(installed, index)) return false;
        // The master and singleplayer read their own settings. Clients test the bit for this index
        // in the mask the host sent.
        return !SemiFunc.IsMasterClientOrSingleplayer()
            ? (hostEnabledAbilities & (1 << index)) != 0
            : ModSettings.Current.Ability(index).Enabled.Value;
    }

    internal int GetDamagePreview(bool burst)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return burst ? hostBurstDamage : hostPowerDamage;

        // Damage grows with completed levels; clients show the last values the host synced.
        return ModSettings.Current.Damage(SemiFunc.RunGetLevelsCompleted(), burst);
    }

    internal void Select(int index)
    {
        if (CanSelect(index)) selection = index;
    }

    internal static string AbilityName(int index) => index == GauntletAbilities.Burst
        ? GauntletAbilities.BurstName
        : StoneDefinition.All[index].Name;

    internal static Color AbilityColor(int index) => index == GauntletAbilities.Burst
        ? BurstColor
        : StoneDefinition.All[index].Color;

    internal string GetPrompt()
    {
        int ability = SelectedAbility();
        // Without a usable ability the prompt shows only the insert key, headed by a hint that
        // depends on whether any stone is installed.
        string insert = $"[{ModSettings.Current.InsertKey.Value}] Insert";
        if (ability < 0)
            return (HasStones ? "No ability enabled  |  " : "Infinity Gauntlet  |  ") + insert;
        string interact = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        return $"<color=#{ColorUtility.ToHtmlStringRGB(AbilityColor(ability))}>{AbilityName(ability)}</color>  |  " +
               $"[{interact}] Cast  [Hold {ModSettings.Current.WheelKey.Value}] Wheel  {insert}";
    }

    internal void RequestInsert(InfinityStone stone)
    {
        if (!stone)
        {
            Notify("Bring an Infinity Stone next to the gauntlet.", Color.white);
            return;
        }
        // A local insert passes a null recipient so replies appear on screen here. A client sends
        // the stone's view id, and does nothing if either view id is 0.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            TryInsert(SemiFunc.PlayerAvatarLocal(), stone, null);
        else if (view.ViewID != 0 && stone.TryGetComponent(out PhotonView stoneView) && stoneView.ViewID != 0)
            view.RPC(nameof(InsertStoneRPC), RpcTarget.MasterClient, stoneView.ViewID);
    }

    internal void RequestCast()
    {
        int ability = SelectedAbility();
        if (ability < 0)
        {
            Notify(HasStones ? "No ability is enabled for the installed stones." : "Insert an Infinity Stone first.", Color.white);
            return;
        }

        // Only ability 0, the power beam, needs an aim; every other cast sends plain forward.
        Vector3 targetDirectionFromSocket = Vector3.forward;
        if (ability == 0 && SemiFunc.MainCamera())
        {
            Transform look = SemiFunc.MainCamera().transform;
            int mask = LayerMask.GetMask("Default", "Enemy", "PlayerOnlyCollision");
            // Raycast up to 24 m; a hit is clamped to at least 1 m and a miss aims 12 m out. A hit
            // at 0.4 m aims 1 m ahead.
            float range = Physics.Raycast(look.position, look.forward, out RaycastHit hit, 24f, mask,
                QueryTriggerInteraction.Ignore)
                ? Mathf.Max(1f, hit.distance) : 12f;
            Vector3 target = look.position + look.forward * range;
            // The unit direction from the first socket toward the aim point is sent in the
            // gauntlet's local space.
            targetDirectionFromSocket = transform.InverseTransformDirection((target - sockets[0].transform.position).normalized);
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
            TryCast(SemiFunc.PlayerAvatarLocal(), ability, targetDirectionFromSocket, null);
        else if (view.ViewID != 0)
            view.RPC(nameof(CastStoneRPC), RpcTarget.MasterClient, ability, targetDirectionFromSocket);
    }

    [PunRPC]
    private void InsertStoneRPC(int stoneViewId, PhotonMessageInfo info)
    {
        // Only the master acts. It resolves the sender's avatar and passes the sender so replies
        // go back to them.
        if (!PhotonNetwork.IsMasterClient || info.Sender == null) return;
        PhotonView stoneView = PhotonView.Find(stoneViewId);
        if (stoneView && stoneView.TryGetComponent(out InfinityStone stone))
            TryInsert(SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender), stone, info.Sender);
    }

    [PunRPC]
    private void CastStoneRPC(int index, Vector3 direction, PhotonMessageInfo info)
    {
        if (PhotonNetwork.IsMasterClient && info.Sender != null)
            TryCast(SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender), index, direction, info.Sender);
    }

    [PunRPC]
    private void SyncSocketsRPC(int mask, int enabledAbilities, int powerDamage, int burstDamage, PhotonMessageInfo info)
    {
        if (SemiFunc.MasterOnlyRPC(info))
        {
            // Bits outside FullMask are dropped. Only messages from the master are accepted.
            installed = mask & GauntletAbilities.FullMask;
            hostEnabledAbilities = enabledAbilities;
            hostPowerDamage = powerDamage;
            hostBurstDamage = burstDamage;
        }
    }

    /// <summary>
    /// Acting requires active gameplay and a present, non-disabled player. It also requires a live
    /// gauntlet whose instance name is a key in the item stats.
    /// </summary>
    private bool CanAct(PlayerAvatar player) =>
        InfinityStonesPlugin.GameplayActive() && player && !InfinityStonesPlugin.IsDisabled(player)
        && !physicsObject.dead && !string.IsNullOrEmpty(InstanceName)
        && StatsManager.instance.item.ContainsKey(InstanceName);

    /// <summary>
    /// An item counts as held if the plugin reports it as the player's held object or the player's
    /// grabber is grabbing it.
    /// </summary>
    private static bool IsHeldBy(PhysGrabObject item, PlayerAvatar player) =>
        InfinityStonesPlugin.HeldObject(player) == item
        || SemiFunc.PhysGrabObjectGetPhysGrabbersGrabbing(item).Contains(player.physGrabber);

    private void TryInsert(PlayerAvatar player, InfinityStone stone, Player recipient)
    {
        PhysGrabObject stoneObject = stone.GetComponent<PhysGrabObject>();
        ValuableObject valuable = stone.GetComponent<ValuableObject>();
        // These failures return with no message. Because && binds tighter than ||, the holding
        // test fails only when the player holds neither the gauntlet nor the stone.
        if (!CanAct(player) || !stoneObject || stoneObject.dead
            || InfinityStonesPlugin.CommittedToExtraction(valuable)
            || !AreClose(transform, stone.transform)
            || !IsHeldBy(physicsObject, player) && !IsHeldBy(stoneObject, player)) return;
        if (!stone.CanInstall)
        {
            Reply(recipient, SpaceShell.InstallMessage, 1);
            return;
        }
        RoomVolumeCheck extraction = stone.GetComponent<RoomVolumeCheck>();
        // Refreshes the room check so the extraction flag read next is current.
        extraction.CheckSet();
        if (InExtraction(extraction))
        {
            Reply(recipient, "Move the stone away from extraction first.", -1);
            return;
        }

        StoneDefinition definition = stone.Definition;
        int previousMask = installed;
        // A stone whose bit is already set is refused, so each stone type fills one socket.
        if ((previousMask & definition.Bit) != 0)
        {
            Reply(recipient, $"{definition.Name} is already installed.", -1);
            return;
        }

        // The mask is set before the stone is destroyed. The buffered RPC lets late joiners replay
        // each insert in order and end on the latest mask and settings.
        installed = previousMask | definition.Bit;
        if (SemiFunc.IsMultiplayer() && view.ViewID != 0)
        {
            ModSettings settings = ModSettings.Current;
            int levels = SemiFunc.RunGetLevelsCompleted();
            view.RPC(nameof(SyncSocketsRPC), RpcTarget.OthersBuffered,
                installed, settings.EnabledAbilityMask(), settings.Damage(levels, false),
                settings.Damage(levels, true));
        }

        // The stone is marked dead and dropped from the valuable list before its object is
        // destroyed.
        stoneObject.dead = true;
        ValuableDirector.instance.valuableList.Remove(valuable);
        stoneObject.DestroyPhysGrabObject();
        // When this insert makes Burst selectable, the reply announces Burst instead of the stone.
        if (CanSelect(GauntletAbilities.Burst))
            Reply(recipient, $"{GauntletAbilities.BurstName} unlocked.", GauntletAbilities.Burst);
        else
            Reply(recipient, $"{definition.Name} installed.", (int)definition.Kind);
    }

    private void TryCast(PlayerAvatar player, int index, Vector3 directionFromSocket, Player recipient)
    {
        if (!CanSelect(index) || !CanAct(player) || !IsHeldBy(physicsObject, player)) return;
        ModSettings settings = ModSettings.Current;
        CooldownMode cooldownMode = settings.CooldownMode.Value;
        double now = Time.timeAsDouble;
        // Cooldowns are per ability or shared, depending on the mode. With 2.3 s left the reply
        // rounds up to "3 s".
        double readyAt = cooldowns.ReadyAt(index, cooldownMode);
        if (now < readyAt)
        {
            string label = cooldownMode == CooldownMode.PerAbility ? AbilityName(index) : "Gauntlet";
            Reply(recipient, $"{label} recharging ({System.Math.Ceiling(readyAt - now)} s).", -1);
            return;
        }

        Vector3 center = physicsObject.centerPoint;
        ModSettings.AbilitySettings ability = settings.Ability(index);
        float range = ability.Range.Value;
        if (index == 0)
        {
            // Refused silently if a beam is already active or the direction is not close to unit
            // length, with squared length between 0.8 and 1.2.
            if (powerBeam || directionFromSocket.sqrMagnitude is not (> 0.8f and < 1.2f)) return;
            StartPowerBeam(player, directionFromSocket, range);
            cooldowns.Start(index, now + ability.Cooldown.Value);
            Reply(recipient, "Power Stone beam fired.", index);
            return;
        }
        // Other abilities go to StonePowers.Cast. On false, index 1 reports no teleport
        // destination and the rest report no target.
        if (!StonePowers.Cast(index, center, range, player, physicsObject))
        {
            Reply(recipient, index == 1
                ? "No safe teleport destination is available." : "No target in range.", -1);
            return;
        }
        // The cooldown starts only after a successful cast, then effects play here and on other
        // clients.
        cooldowns.Start(index, now + ability.Cooldown.Value);
        PlayCastEffects(center, index, range);
        if (SemiFunc.IsMultiplayer() && view.ViewID != 0)
            view.RPC(nameof(ShowCastEffectsRPC), RpcTarget.Others, center, index, range);
        Reply(recipient, $"{AbilityName(index)} activated.", index);
    }

    /// <summary>
    /// Repeats the cast's actor and holding checks without selection or cooldown.
    /// </summary>
    internal bool CanMaintainBeam(PlayerAvatar player) =>
        player && CanAct(player) && IsHeldBy(physicsObject, player);

    private void StartPowerBeam(PlayerAvatar player, Vector3 direction, float range)
    {
        ModSettings settings = ModSettings.Current;
        float width = settings.PowerBeamWidth.Value;
        float duration = settings.PowerBeamDuration.Value;
        int damage = settings.Damage(SemiFunc.RunGetLevelsCompleted(), false);
        // Only the master's beam carries damage and a true flag. Other clients get a copy with
        // zero damage and false through ShowPowerBeamRPC.
        powerBeam = PowerBeam.Start(this, sockets[0].transform, player, direction, range, width, duration, damage, true);
        if (SemiFunc.IsMultiplayer() && view.ViewID != 0)
            view.RPC(nameof(ShowPowerBeamRPC), RpcTarget.Others,
                player.GetComponent<PhotonView>().ViewID, direction, range, width, duration);
    }

    [PunRPC]
    private void ShowPowerBeamRPC(int casterId, Vector3 direction, float range, float width, float duration,
        PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        // A new beam from the master replaces any copy still shown here.
        if (powerBeam) Destroy(powerBeam.gameObject);
        PhotonView caster = PhotonView.Find(casterId);
        powerBeam = PowerBeam.Start(this, sockets[0].transform,
            caster ? caster.GetComponent<PlayerAvatar>() : null, direction, range, width, duration, 0, false);
    }

    internal void EndPowerBeam(PowerBeam beam, bool notifyOthers)
    {
        // The given beam is always destroyed, but the field is cleared only if it is the current
        // beam. Only the master broadcasts the stop.
        Destroy(beam.gameObject);
        if (powerBeam != beam) return;
        powerBeam = null;
        if (notifyOthers && SemiFunc.IsMultiplayer() && view.ViewID != 0 && PhotonNetwork.IsMasterClient)
            view.RPC(nameof(StopPowerBeamRPC), RpcTarget.Others);
    }

    [PunRPC]
    private void StopPowerBeamRPC(PhotonMessageInfo info)
    {
        // Passes false so ending the copy does not broadcast again.
        if (SemiFunc.MasterOnlyRPC(info) && powerBeam)
            EndPowerBeam(powerBeam, false);
    }

    [PunRPC]
    private void ShowCastEffectsRPC(Vector3 center, int index, float radius, PhotonMessageInfo info)
    {
        // Indexes outside the ability range are ignored.
        if (SemiFunc.MasterOnlyRPC(info) && GauntletAbilities.IsIndex(index))
            PlayCastEffects(center, index, radius);
    }

    private void PlayCastEffects(Vector3 center, int index, float radius)
    {
        if (ModSettings.Current.AnimationsEnabled.Value)
            StonePulse.Spawn(center, index, radius, installedMaterials);
        if (AssetManager.instance && AssetManager.instance.soundDeviceTurnOn != null)
            AssetManager.instance.soundDeviceTurnOn.Play(center);
    }

    private void Reply(Player player, string message, int colorIndex = -1)
    {
        // A null player means the request was local, so the message shows here.
        if (player != null)
            view.RPC(nameof(ShowFeedbackRPC), player, message, colorIndex);
        else
            ShowFeedback(message, colorIndex);
    }

    [PunRPC]
    private void ShowFeedbackRPC(string message, int colorIndex, PhotonMessageInfo info)
    {
        if (SemiFunc.MasterOnlyRPC(info)) ShowFeedback(message, colorIndex);
    }

    /// <summary>
    /// Colour indexes that are not valid abilities, such as -1, show white.
    /// </summary>
    private static void ShowFeedback(string message, int colorIndex) =>
        Notify(message, GauntletAbilities.IsIndex(colorIndex) ? AbilityColor(colorIndex) : Color.white);

    internal static void Notify(string message, Color color)
    {
        // Nothing shows unless MissionUI exists. Text stays up for 2.2 s.
        if (MissionUI.instance)
            SemiFunc.UIFocusText(message, color, Color.white, 2.2f);
    }

    internal static InfinityStone FindNearbyStone(Gauntlet gauntlet) => FindNearby<InfinityStone>(gauntlet.transform);
    internal static Gauntlet FindNearbyGauntlet(InfinityStone stone) => FindNearby<Gauntlet>(stone.transform);

    /// <summary>
    /// Returns the closest component within SocketRange that has line of sight and a live
    /// PhysGrabObject, or null if none. The best distance starts at the squared range and shrinks
    /// with each better match.
    /// </summary>
    private static T FindNearby<T>(Transform around) where T : Component
    {
        T best = null;
        float bestDistance = SocketRange * SocketRange;
        foreach (T component in FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            float distance = (around.position - component.transform.position).sqrMagnitude;
            if (distance < bestDistance && AreClose(around, component.transform)
                && component.TryGetComponent(out PhysGrabObject physical) && !physical.dead)
            { best = component; bestDistance = distance; }
        }
        return best;
    }

    private static bool AreClose(Transform first, Transform second) =>
        (first.position - second.position).sqrMagnitude <= SocketRange * SocketRange
        && InfinityStonesPlugin.CanSee(first.position, second.position);
}
