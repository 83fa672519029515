/*
 * A Harmony prefix on PhysGrabObjectImpactDetector.Break catches the first qualifying break of an
 * object carrying SpaceShell, on the master client or in single player. Instead of the game's
 * break it runs ShatterShellRPC, as a buffered RPC in multiplayer or directly otherwise. That RPC
 * clears Intact, swaps the casing for the bare stone, sets the stone's price and shows the value
 * lost. Configure must run before any break so both models are set. SpaceTravel reads
 * RoundDirector's extraction points through field accessors, picks a landing and teleports the
 * player's tumble body and the gauntlet there.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace InfinityStones;

/// <summary>Breakable shell around the Space Stone. The first break hides the casing, shows the
/// bare stone and lowers the valuable to the stone's own price.</summary>
[HarmonyPatch]
internal sealed class SpaceShell : MonoBehaviour
{
    internal const string InstallMessage = "Break the Space Stone's shell before installing it.";
    /// <summary>
    /// Only ShatterShellRPC clears this, and nothing here sets it back.
    /// </summary>
    internal bool Intact { get; private set; } = true;
    [SerializeField] private GameObject casing, stoneModel;
    internal void Configure(GameObject shellModel, GameObject bareStoneModel)
    {
        // The bare stone stays hidden until the shell shatters.
        casing = shellModel; stoneModel = bareStoneModel; stoneModel.SetActive(false);
    }
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, bool> IsIndestructible =
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, bool>("isIndestructible");
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    [HarmonyPrefix]
    private static bool BreakCasing(PhysGrabObjectImpactDetector __instance, float valueLost, Vector3 _contactPoint, int breakLevel, bool _forceBreak)
    {
        // Returning true lets the original Break run. The prefix acts only on a positive loss by
        // an intact, living shell in active gameplay, and it respects indestructibility unless the
        // break is forced.
        if (valueLost <= 0f || !SemiFunc.IsMasterClientOrSingleplayer() || !InfinityStonesPlugin.GameplayActive()
            || (!_forceBreak && (__instance.destroyDisable || IsIndestructible(__instance)))
            || !__instance.TryGetComponent<SpaceShell>(out var shell) || !shell.Intact
            || __instance.GetComponent<PhysGrabObject>().dead) return true;
        // Valuables already committed to extraction are left to the game's own break logic.
        var valuable = __instance.GetComponent<ValuableObject>();
        if (InfinityStonesPlugin.CommittedToExtraction(valuable)) return true;
        valuable.DollarValueSetLogic();
        int barePrice = ModSettings.Current.StonePrice(StoneKind.Space);
        // The intact price is read after DollarValueSetLogic runs, and its gap to barePrice is
        // shown later as value lost.
        int intactPrice = (int)InfinityStonesPlugin.ValuableAmount(valuable);
        var view = __instance.GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer())
        {
            // A ViewID of 0 is an unallocated PUN view that cannot send RPCs, so the game's own
            // break runs instead.
            if (view.ViewID == 0) return true;
            // AllBuffered makes players who join later replay the shatter and see the bare stone.
            // Returning false then skips the game's Break.
            view.RPC(nameof(ShatterShellRPC), RpcTarget.AllBuffered, barePrice, breakLevel, _contactPoint, intactPrice);
        }
        else shell.ShatterShellRPC(barePrice, breakLevel, _contactPoint, intactPrice);
        return false;
    }
    [PunRPC]
    private void ShatterShellRPC(int bareValue, int breakLevel, Vector3 point, int intactValue, PhotonMessageInfo info = default)
    {
        // The Intact guard makes repeated or replayed calls do nothing. In single player, info is
        // default.
        if (!Intact || !SemiFunc.MasterOnlyRPC(info)) return;
        Intact = false;
        casing.SetActive(false); stoneModel.SetActive(true);
        GetComponent<ValuableObject>().DollarValueSetRPC(bareValue, info);
        GetComponent<PhysGrabObjectImpactDetector>().BreakEffect(breakLevel, point);
        // For example, an intact value of 12000 and a bare value of 8000 shows 4000 lost. Nothing
        // is shown unless the value drops.
        if (intactValue > bareValue && WorldSpaceUIParent.instance)
            WorldSpaceUIParent.instance.ValueLostCreate(point, intactValue - bareValue);
    }
}

/// <summary>
/// Moves a player and the gauntlet to the nearest unfinished extraction point, or to the truck
/// once every extraction of the round is complete.
/// </summary>
internal static class SpaceTravel
{
    private static readonly AccessTools.FieldRef<RoundDirector, System.Collections.Generic.List<GameObject>> ExtractionPoints =
        AccessTools.FieldRefAccess<RoundDirector, System.Collections.Generic.List<GameObject>>("extractionPointList");
    private static readonly AccessTools.FieldRef<RoundDirector, bool> AllExtractionsComplete =
        AccessTools.FieldRefAccess<RoundDirector, bool>("allExtractionPointsCompleted");
    private static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> ExtractionState =
        AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> Tumble =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    private static readonly AccessTools.FieldRef<PlayerTumble, PhysGrabObject> TumbleBody =
        AccessTools.FieldRefAccess<PlayerTumble, PhysGrabObject>("physGrabObject");
    private static readonly System.Action<PlayerAvatar, Vector3> StartCameraTransition =
        AccessTools.MethodDelegate<System.Action<PlayerAvatar, Vector3>>(AccessTools.Method(typeof(PlayerAvatar), "OutOfBoundsCameraTransition"));

    internal static bool TryGetDestination(Vector3 origin, out Vector3 floor)
    {
        floor = default;
        // Once every extraction of the round is complete, the destination is the truck.
        // Otherwise the nearest unfinished extraction point is the destination.
        var director = RoundDirector.instance; if (!director) return false;
        var points = ExtractionPoints(director).Where(point => point && point.activeInHierarchy)
            .Select(point => point.GetComponent<ExtractionPoint>()).Where(point => point).ToArray();
        // An empty list does not count as all complete. It falls through to the loop, which yields
        // nothing, so the method returns false.
        if (AllExtractionsComplete(director)
            || points.Length != 0 && points.All(point => ExtractionState(point) == ExtractionPoint.State.Complete))
            return MissionFloor.TryFindTruckLanding(out floor);
        // Points are tried nearest first, by squared distance.
        foreach (var point in points.Where(point => ExtractionState(point) != ExtractionPoint.State.Complete)
            .OrderBy(point => (origin - point.transform.position).sqrMagnitude))
        {
            var target = point.transform.position;
            if (point.button)
            {
                // Step past the extraction button, away from the point's centre, so the landing
                // lies outside the extraction ring.
                var outward = Vector3.ProjectOnPlane(point.button.transform.position - target, Vector3.up);
                // The landing lands at the button's horizontal offset plus .75 more, so a button 2
                // units east gives a target 2.75 east. A button straight above leaves the target
                // unchanged.
                target += outward + outward.normalized * .75f;
            }
            // If no landing is found past the button, the point's centre is tried.
            if (MissionFloor.TryFindLanding(target, false, out floor) || MissionFloor.TryFindLanding(point.transform.position, false, out floor)) return true;
        }
        return false;
    }
    internal static bool TryTeleport(PlayerAvatar player, PhysGrabObject gauntlet)
    {
        var playerTumble = Tumble(player);
        var body = playerTumble ? TumbleBody(playerTumble) : null;
        // Nothing is moved unless the tumble body, both rigidbodies and a destination are all
        // available.
        if (!body || !body.rb || !gauntlet.rb || !TryGetDestination(player.transform.position, out var target)) return false;
        var rotation = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
        var viewID = gauntlet.GetComponent<PhotonView>().ViewID;
        // Everyone holding the gauntlet lets go of it for a moment so it can be moved.
        player.physGrabber.OverrideGrabRelease(viewID, .6f);
        foreach (var other in SemiFunc.PhysGrabObjectGetPhysGrabbersGrabbing(gauntlet).ToArray())
            if (other && other != player.physGrabber) other.OverrideGrabRelease(viewID, .6f);
        StartCameraTransition(player, target);
        // Tumbling makes the physics body, rather than the avatar, the thing that gets moved. The
        // body lands .35 above the floor and the gauntlet .95 above it.
        playerTumble.TumbleSet(true, false, true);
        Move(body, target + Vector3.up * .35f, rotation);
        player.FallDamageResetSet(1f);
        // The gauntlet cannot break on arrival and lands just above the player.
        gauntlet.OverrideIndestructible(.9f);
        Move(gauntlet, target + Vector3.up * .95f, gauntlet.transform.rotation);
        return true;
    }
    private static void Move(PhysGrabObject body, Vector3 position, Quaternion rotation)
    {
        body.Teleport(position, rotation);
        // Velocities are cleared only on non-kinematic bodies, so nothing carries over momentum
        // after the teleport.
        if (!body.rb.isKinematic) { body.rb.linearVelocity = Vector3.zero; body.rb.angularVelocity = Vector3.zero; }
    }
}
