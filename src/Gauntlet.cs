/*
 * Turns a grabbable world item into a six-socket glove. Nearby stones are installed into a bit
 * mask, and the holder casts the ability picked on a wheel. Local requests go through
 * RequestInsert and RequestCast. On the host or in singleplayer these call TryInsert and TryCast
 * directly, while a client sends an RPC that the host checks again before acting. Only the host
 * changes the mask, cooldowns and beam; it mirrors the mask and its settings with SyncSocketsRPC
 * and the visuals with the Show and Stop RPCs. LateUpdate repaints the sockets whenever the mask
 * changes, and Reply sends each outcome back to the peer that asked.
 */
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace InfinityStones;

// The empty socket glove is the ordinary world item; this component turns
// it into the six-stone gauntlet with synchronized activation.
internal sealed class Gauntlet : MonoBehaviour
{
    private const float SocketRange = 1.35f;
    private static readonly Color BurstColor = new Color32(255, 200, 94, 255);
    /// <summary>
    /// Reads RoomVolumeCheck's private inExtractionPoint flag; TryInsert calls CheckSet first so
    /// the value read is current.
    /// </summary>
    private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InExtraction = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");

    /// <summary>
    /// Socket renderers indexed by stone bit: socket n lights when bit n of the mask is set, and
    /// socket 0 also anchors the Power beam and supplies the empty material.
    /// </summary>
    [SerializeField] private MeshRenderer[] sockets;
    /// <summary>
    /// Parallel to sockets, one lit material per socket; the same array is handed to StonePulse for
    /// cast effects.
    /// </summary>
    [SerializeField] private Material[] installedMaterials;

    private ItemAttributes attributes;
    private PhysGrabObject physicsObject;
    private PhotonView view;
    private Material emptyMaterial;
    // Host-authoritative stones, synchronised to the other players.
    private int installed;
    /// <summary>
    /// Mask last painted onto the sockets. It starts at 0 like installed, so nothing is repainted
    /// until the first stone arrives and the sockets keep their initial materials until then.
    /// </summary>
    private int displayedMask;
    // Host-authoritative settings, mirrored to the other players for prompts.
    private int hostEnabledAbilities;
    /// <summary>
    /// Damage values last sent by the host and shown by GetDamagePreview on clients; they change
    /// only when SyncSocketsRPC arrives, which is sent on an insert.
    /// </summary>
    private int hostPowerDamage;
    private int hostBurstDamage;
    // A runtime wheel choice is private to the local holder. The host
    // revalidates it on every cast, while a client's prompt mirrors the
    // host's toggles.
    private int selection = -1;
    /// <summary>
    /// Read and started only inside TryCast, which runs on the host.
    /// </summary>
    private readonly AbilityCooldowns cooldowns = new();
    // The running Power Stone beam, if any.
    private PowerBeam powerBeam;

    /// <summary>
    /// CanAct refuses every request while this name is empty or missing from StatsManager's item
    /// table.
    /// </summary>
    private string InstanceName => InfinityStonesPlugin.ItemInstanceName(attributes);

    /// <summary>
    /// Awake reads sockets[0], so both arrays must be present, either serialized or set here,
    /// before Awake runs; installedMaterials needs an entry for every socket.
    /// </summary>
    internal void Configure(MeshRenderer[] gemSlots, Material[] materials)
    {
        sockets = gemSlots;
        installedMaterials = materials;
    }

    private void Awake()
    {
        attributes = this.GetComponent<ItemAttributes>();
        physicsObject = this.GetComponent<PhysGrabObject>();
        view = this.GetComponent<PhotonView>();
        emptyMaterial = sockets[0].sharedMaterial;
    }

    /// <summary>
    /// Repaints only on change. Example: installed 0b000101 lights socket 0 with
    /// installedMaterials[0] and socket 2 with installedMaterials[2], and resets the other four to
    /// the empty material.
    /// </summary>
    private void LateUpdate()
    {
        var mask = installed;
        if (displayedMask == mask) return;
        for (var n = 0; n < sockets.Length; ++n)
            sockets[n].sharedMaterial = (mask & (1 << n)) != 0 ? installedMaterials[n] : emptyMaterial;
        displayedMask = mask;
    }

    internal bool HasStones => installed != 0;

    // Keeps the current choice while it stays selectable, otherwise falls back
    // to the first usable stone and then to the burst.
    internal int SelectedAbility()
    {
        // Example: with stones 1 and 2 installed and enabled, an invalid choice falls to the first
        // entry of StoneDefinition.All whose kind passes CanSelect. FindIndex gives -1 if none
        // does, and then the Burst is tried. A final -1 tells GetPrompt and RequestCast that
        // nothing can be cast.
        if (CanSelect(selection)) return selection;
        selection = System.Array.FindIndex(
            StoneDefinition.All, stone => CanSelect((int)stone.Kind));
        if (selection < 0 && CanSelect(GauntletAbilities.Burst)) selection = GauntletAbilities.Burst;
        return selection;
    }

    internal bool CanSelect(int index)
    {
        // Installation is tested first, so an out-of-range index is rejected before any shift. The
        // host then reads its own settings, and a client reads the mirrored host mask.
        if (!GauntletAbilities.IsInstalled(installed, index)) return false;
        return SemiFunc.IsMasterClientOrSingleplayer()
            ? ModSettings.Current.Ability(index).Enabled.Value
            : (hostEnabledAbilities & (1 << index)) != 0;
    }

    /// <summary>
    /// The host computes damage from its settings and the run depth; a client shows the values last
    /// synced from the host.
    /// </summary>
    internal int GetDamagePreview(bool burst) => SemiFunc.IsMasterClientOrSingleplayer()
        ? ModSettings.Current.Damage(SemiFunc.RunGetLevelsCompleted(), burst)
        : burst ? hostBurstDamage : hostPowerDamage;

    internal void Select(int index)
    {
        // An unselectable choice is ignored, and the previous selection stays in place.
        if (!CanSelect(index)) return;
        selection = index;
    }

    internal static string AbilityName(int index) => index == GauntletAbilities.Burst ? GauntletAbilities.BurstName : StoneDefinition.All[index].Name;

    internal static Color AbilityColor(int index) => index == GauntletAbilities.Burst ? BurstColor : StoneDefinition.All[index].Color;

    internal string GetPrompt()
    {
        var index = SelectedAbility();
        var inserting = $"[{ModSettings.Current.InsertKey.Value}] Insert";
        // A negative index means nothing is castable, so the prompt only offers insertion and
        // notes whether any stones are present.
        if (index < 0)
            return (HasStones ? "No ability enabled  |  " : "Infinity Gauntlet  |  ") + inserting;
        var action = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        var color = ColorUtility.ToHtmlStringRGB(AbilityColor(index));
        return $"<color=#{color}>{AbilityName(index)}</color>  |  [{action}] Cast  " +
            $"[Hold {ModSettings.Current.WheelKey.Value}] Wheel  {inserting}";
    }

    internal void RequestInsert(InfinityStone stone)
    {
        if (!stone)
        {
            Notify("Bring an Infinity Stone next to the gauntlet.", Color.white);
            return;
        }
        // The host inserts directly with no recipient, so feedback shows locally. A client sends
        // only the stone's view ID, and nothing is sent when either object lacks a network ID.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            TryInsert(SemiFunc.PlayerAvatarLocal(), stone, null);
        else if (view.ViewID != 0 && stone.TryGetComponent<PhotonView>(out var stoneView) &&
                 stoneView.ViewID != 0)
            view.RPC("InsertStoneRPC", RpcTarget.MasterClient, stoneView.ViewID);
    }

    internal void RequestCast()
    {
        var index = SelectedAbility();
        if (index < 0)
        {
            Notify(HasStones
                    ? "No ability is enabled for the installed stones."
                    : "Insert an Infinity Stone first.",
                Color.white);
            return;
        }
        var player = SemiFunc.PlayerAvatarLocal();
        // Only the Power Stone needs an aim; other abilities pass an empty ray.
        var aim = index == 0 ? PowerBeam.LocalAim(player) : new();
        if (SemiFunc.IsMasterClientOrSingleplayer()) TryCast(player, index, aim, null);
        else if (view.ViewID != 0)
            view.RPC("CastStoneRPC", RpcTarget.MasterClient, index, aim.origin, aim.direction);
    }

    // Commands from clients are validated again on the Master Client
    // before we mutate or replicate gauntlet state.
    [PunRPC]
    private void InsertStoneRPC(int stoneViewId, PhotonMessageInfo info)
    {
        // Only the master acts. The acting player comes from the message sender rather than from
        // the arguments, so a request always acts as the peer that sent it.
        if (!PhotonNetwork.IsMasterClient || info.Sender is not { } sender) return;
        var stone = PhotonView.Find(stoneViewId);
        if (stone && stone.TryGetComponent<InfinityStone>(out var infinityStone))
            TryInsert(SemiFunc.PlayerAvatarGetFromPhotonPlayer(sender), infinityStone, sender);
    }

    [PunRPC]
    private void CastStoneRPC(int index, Vector3 eye, Vector3 direction, PhotonMessageInfo info)
    {
        // The index is not checked here; the CanSelect call in TryCast rejects anything out of
        // range or not installed.
        if (PhotonNetwork.IsMasterClient && info.Sender is { } sender)
            TryCast(SemiFunc.PlayerAvatarGetFromPhotonPlayer(sender), index, new(eye, direction), info.Sender);
    }

    // Runs on the other players: the host is the sole authority over the
    // set of installed stones.
    [PunRPC]
    private void SyncSocketsRPC(int mask, int enabledAbilities, int powerDamage, int burstDamage, PhotonMessageInfo info)
    {
        // Masking with FullMask drops any incoming bits beyond the six stones.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        installed = mask & GauntletAbilities.FullMask;
        hostEnabledAbilities = enabledAbilities;
        hostPowerDamage = powerDamage;
        hostBurstDamage = burstDamage;
    }

    // Checked on the host for every request, whichever client sent it.
    private bool CanAct(PlayerAvatar player) => InfinityStonesPlugin.GameplayActive() && player && !InfinityStonesPlugin.IsDisabled(player) &&
        !physicsObject.dead && !string.IsNullOrEmpty(InstanceName) && StatsManager.instance.item.ContainsKey(InstanceName);

    // Either the player's held object or any of the item's grabbers counts.
    private static bool IsHeldBy(PhysGrabObject item, PlayerAvatar player) =>
        InfinityStonesPlugin.HeldObject(player) == item ||
        SemiFunc.PhysGrabObjectGetPhysGrabbersGrabbing(item).Contains(player.physGrabber);

    // Host only: the reason for a refusal goes back to `recipient`.
    private void TryInsert(PlayerAvatar player, InfinityStone stone, Player recipient)
    {
        var stonePhysics = stone.GetComponent<PhysGrabObject>();
        var stoneValuable = stone.GetComponent<ValuableObject>();
        // Everything is checked before any state changes. The player must be able to act, and the
        // stone must be alive, not committed to extraction and passing AreClose. Either the
        // gauntlet or the stone must be held by that player.
        if (!CanAct(player) || !stonePhysics || stonePhysics.dead ||
            InfinityStonesPlugin.CommittedToExtraction(stoneValuable) ||
            !AreClose(this.transform, stone.transform) ||
            !IsHeldBy(physicsObject, player) && !IsHeldBy(stonePhysics, player)) return;
        if (!stone.CanInstall)
        {
            // Colour index 1 tints the reply with that stone's colour.
            Reply(recipient, SpaceShell.InstallMessage, 1);
            return;
        }
        // Evaluate the extraction check now so a stone can never be consumed
        // inside an extraction point.
        var volume = stone.GetComponent<RoomVolumeCheck>();
        volume.CheckSet();
        if (InExtraction(volume))
        {
            Reply(recipient, "Move the stone away from extraction first.");
            return;
        }
        var definition = stone.Definition;
        var mask = installed;
        // A duplicate stone is refused and survives, since no consumption has happened yet.
        if ((mask & definition.Bit) != 0)
        {
            Reply(recipient, $"{definition.Name} is already installed.");
            return;
        }
        // The mask is updated before the sync, so the RPC carries the new value along with the
        // host's enabled mask and both damage values. Because the RPC is buffered, players who
        // join later also receive it.
        installed = mask | definition.Bit;
        if (SemiFunc.IsMultiplayer() && view.ViewID != 0)
        {
            var settings = ModSettings.Current;
            var levelsCompleted = SemiFunc.RunGetLevelsCompleted();
            view.RPC("SyncSocketsRPC", RpcTarget.OthersBuffered, installed,
                settings.EnabledAbilityMask(),
                settings.Damage(levelsCompleted, false), settings.Damage(levelsCompleted, true));
        }
        // The host owns consumption: the stone is marked dead and dropped from
        // the valuable list before it is destroyed.
        stonePhysics.dead = true;
        // Because the stone is already marked dead, FindNearby and any later TryInsert skip it
        // even before destruction completes.
        ValuableDirector.instance.valuableList.Remove(stoneValuable);
        stonePhysics.DestroyPhysGrabObject();
        // When this stone completes the set and the Burst is enabled, the reply announces the
        // Burst instead of the stone.
        if (CanSelect(GauntletAbilities.Burst))
            Reply(recipient, "Infinity Burst unlocked.", GauntletAbilities.Burst);
        else
            Reply(recipient, $"{definition.Name} installed.", (int)definition.Kind);
    }

    // Host only: the outcome goes back to whoever asked.
    private void TryCast(PlayerAvatar player, int index, Ray aim, Player recipient)
    {
        // Selection, the ability to act and holding are all checked again, because a client's
        // request may not match the host's current state.
        if (!CanSelect(index) || !CanAct(player) || !IsHeldBy(physicsObject, player)) return;
        var settings = ModSettings.Current;
        var cooldownMode = settings.CooldownMode.Value;
        var now = Time.timeAsDouble;
        var readyAt = cooldowns.ReadyAt(index, cooldownMode);
        // Example: a 10 s cooldown started at t=100 gives readyAt 110, and a cast at t=103.2 is
        // refused with recharging (7 s) after Ceiling(6.8). In shared mode the label is Gauntlet
        // because one cast blocks every ability.
        if (now < readyAt)
        {
            var wheel = cooldownMode == CooldownMode.PerAbility;
            var label = wheel ? AbilityName(index) : "Gauntlet";
            Reply(recipient, $"{label} recharging ({System.Math.Ceiling(readyAt - now)} s).");
            return;
        }
        var center = physicsObject.centerPoint;
        var ability = settings.Ability(index);
        var range = ability.Range.Value;
        // A Power cast is refused while a beam is still running or the aim is invalid.
        if (index == 0)
        {
            if (powerBeam || !PowerBeam.ValidAim(aim, player)) return;
            StartPowerBeam(player, aim, range);
            // The Power cooldown starts when the beam starts, not when it ends; a refused Power
            // cast sends no reply.
            cooldowns.Start(index, now + ability.Cooldown.Value);
            Reply(recipient, "Power Stone beam fired.", index);
            return;
        }
        // An ability with nothing valid to affect spends neither its cooldown nor its effect
        if (!StonePowers.Cast(index, center, range, player, physicsObject))
        {
            // Index 1 is the ability that fails for lack of a teleport destination rather than a
            // target.
            Reply(recipient, index == 1 ? "No safe teleport destination is available." : "No target in range.");
            return;
        }
        cooldowns.Start(index, now + ability.Cooldown.Value);
        PlayCastEffects(center, index, range);
        // Effects go only to current players and are not buffered, so late joiners do not replay
        // them.
        if (SemiFunc.IsMultiplayer() && view.ViewID != 0)
            view.RPC("ShowCastEffectsRPC", RpcTarget.Others, center, index, range);
        Reply(recipient, $"{AbilityName(index)} activated.", index);
    }

    // The beam lasts only while its caster can act and still holds the gauntlet.
    internal bool CanMaintainBeam(PlayerAvatar player) => player && CanAct(player) && IsHeldBy(physicsObject, player);

    /// <summary>
    /// Only the host's beam carries damage and the true flag; the copy that ShowPowerBeamRPC starts
    /// on the others gets 0 damage and false.
    /// </summary>
    private void StartPowerBeam(PlayerAvatar player, Ray aim, float range)
    {
        var settings = ModSettings.Current;
        var width = settings.PowerBeamWidth.Value;
        var duration = settings.PowerBeamDuration.Value;
        var damage = settings.Damage(SemiFunc.RunGetLevelsCompleted(), false);
        powerBeam = PowerBeam.Start(this, sockets[0].transform, player, aim, range, width, duration, damage, true);
        if (SemiFunc.IsMultiplayer() && view.ViewID != 0)
            view.RPC("ShowPowerBeamRPC", RpcTarget.Others,
                player.GetComponent<PhotonView>().ViewID,
                aim.origin, aim.direction, range, width, duration);
    }

    [PunRPC]
    private void ShowPowerBeamRPC(int casterId, Vector3 eye, Vector3 direction,
        float range, float width, float duration, PhotonMessageInfo info)
    {
        // Any beam already showing is finished before the new one replaces it; the caster is null
        // when its view is not found.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        if (powerBeam) powerBeam.Finish();
        var caster = PhotonView.Find(casterId);
        powerBeam = PowerBeam.Start(this, sockets[0].transform,
            caster ? caster.GetComponent<PlayerAvatar>() : null,
            new Ray(eye, direction), range, width, duration, 0, false);
    }

    // Forwards a running beam's aim: the host sends it to the others, a client
    // sends it to the host.
    internal void SyncPowerAim(PowerBeam beam, Ray aim)
    {
        // Calls from a beam that is no longer current are dropped, as are all calls in
        // singleplayer or without a network ID.
        if (powerBeam != beam || !SemiFunc.IsMultiplayer() || view.ViewID == 0) return;
        view.RPC("SyncPowerAimRPC",
            PhotonNetwork.IsMasterClient ? RpcTarget.Others : RpcTarget.MasterClient,
            aim.origin, aim.direction);
    }

    [PunRPC]
    private void SyncPowerAimRPC(Vector3 eye, Vector3 direction, PhotonMessageInfo info)
    {
        if (!powerBeam || info.Sender is not { } sender) return;
        var aim = new Ray(eye, direction);
        // The host passes the aim to the beam together with the sender's avatar; a client accepts
        // aim only from the master.
        if (PhotonNetwork.IsMasterClient)
            powerBeam.AcceptCasterAim(SemiFunc.PlayerAvatarGetFromPhotonPlayer(sender), aim);
        else if (sender == PhotonNetwork.MasterClient)
            powerBeam.SetObserverAim(aim);
    }

    // Only the host tells the others that the beam has ended.
    internal void EndPowerBeam(PowerBeam beam, bool notifyOthers)
    {
        // The given beam is always finished, but the field is cleared and the others are notified
        // only when it is the current one. StopPowerBeamRPC passes false, so the stop is not
        // broadcast again.
        beam.Finish();
        if (powerBeam != beam) return;
        powerBeam = null;
        if (notifyOthers && SemiFunc.IsMultiplayer() && view.ViewID != 0 &&
            PhotonNetwork.IsMasterClient)
            view.RPC("StopPowerBeamRPC", RpcTarget.Others);
    }

    [PunRPC]
    private void StopPowerBeamRPC(PhotonMessageInfo info)
    {
        if (SemiFunc.MasterOnlyRPC(info) && powerBeam) EndPowerBeam(powerBeam, false);
    }

    [PunRPC]
    private void ShowCastEffectsRPC(Vector3 center, int index, float radius, PhotonMessageInfo info)
    {
        // The index is checked before it is used to pick colours or materials.
        if (!SemiFunc.MasterOnlyRPC(info) || !GauntletAbilities.IsIndex(index)) return;
        PlayCastEffects(center, index, radius);
    }

    // The pulse is cosmetic, so `ModSettings.AnimationsEnabled` turns it off; the sound always plays.
    private void PlayCastEffects(Vector3 center, int index, float radius)
    {
        if (ModSettings.Current.AnimationsEnabled.Value)
            StonePulse.Spawn(center, index, radius, installedMaterials);
        // The sound is skipped when the asset manager or its sound is missing.
        if (AssetManager.instance && AssetManager.instance.soundDeviceTurnOn != null)
            AssetManager.instance.soundDeviceTurnOn.Play(center, 1f, 1f, 1f, 1f);
    }

    // Master outcomes go to their requester over PUN; a local request is answered here.
    private void Reply(Player player, string message, int colorIndex = -1)
    {
        // A null recipient means the request was local, from the host itself or in singleplayer.
        if (player != null)
            view.RPC("ShowFeedbackRPC", player, message, colorIndex);
        else
            ShowFeedback(message, colorIndex);
    }

    [PunRPC]
    private void ShowFeedbackRPC(string message, int colorIndex, PhotonMessageInfo info)
    {
        if (SemiFunc.MasterOnlyRPC(info)) ShowFeedback(message, colorIndex);
    }

    private static void ShowFeedback(string message, int colorIndex) =>
        Notify(message, GauntletAbilities.IsIndex(colorIndex) ? AbilityColor(colorIndex) : Color.white);

    internal static void Notify(string message, Color color)
    {
        // Messages are dropped when no MissionUI instance exists.
        if (MissionUI.instance) SemiFunc.UIFocusText(message, color, Color.white, 2.2f);
    }

    internal static InfinityStone FindNearbyStone(Gauntlet gauntlet)
        => FindNearby<InfinityStone>(gauntlet.transform);

    internal static Gauntlet FindNearbyGauntlet(InfinityStone stone)
        => FindNearby<Gauntlet>(stone.transform);

    private static T FindNearby<T>(Transform around) where T : Component
    {
        T nearest = null;
        // Starting from the squared socket range excludes anything farther away, and each closer
        // match then tightens the bound. Example: SocketRange 1.35 gives 1.8225, so a stone at
        // squared distance 1.0 beats one at 1.5.
        var nearestDistance = SocketRange * SocketRange;
        foreach (var item in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            var distance = (around.position - item.transform.position).sqrMagnitude;
            // A candidate also needs AreClose to pass and a live PhysGrabObject; objects without
            // one are skipped.
            if (distance >= nearestDistance ||
                !AreClose(around, item.transform) ||
                !item.TryGetComponent<PhysGrabObject>(out var physicsObject) ||
                physicsObject.dead) continue;
            nearest = item;
            nearestDistance = distance;
        }
        return nearest;
    }

    /// <summary>
    /// Squared distances avoid a square root; both the range test and InfinityStonesPlugin.CanSee
    /// must pass.
    /// </summary>
    private static bool AreClose(Transform first, Transform second) =>
        (first.position - second.position).sqrMagnitude <= SocketRange * SocketRange &&
        InfinityStonesPlugin.CanSee(first.position, second.position);

}
