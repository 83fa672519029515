// Stand-in for the game's SemiFunc helper class: the run, level, player, grab, input, UI, layer and
// room queries the plug-in asks, answered from the stand-in's own state (RunManager, GameDirector,
// InputManager, MissionUI, Photon), and the item enums used by the shop.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType { healthPack, gun }

    public enum itemVolume { small, medium }

    public enum itemSecretShopType { none }

    /// <summary>The player's photosensitivity setting, read by Photosensitivity(). The host sets it.</summary>
    public static bool PhotosensitivityEnabled;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>True in singleplayer, or when the call came from the master client.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !IsMultiplayer() || (info.Sender != null && info.Sender == PhotonNetwork.MasterClient);

    /// <summary>The run is in one of its ordinary levels (not the shop).</summary>
    public static bool RunIsLevel() => RunManager.instance && RunIsLevel(RunManager.instance.levelCurrent);

    /// <summary>The given level is one of the run's ordinary levels.</summary>
    public static bool RunIsLevel(Level _level) =>
        _level && RunManager.instance && RunManager.instance.levels.Contains(_level);

    public static bool RunIsShop() =>
        RunManager.instance && RunManager.instance.levelCurrent
        && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    public static int RunGetLevelsCompleted() => RunManager.instance ? RunManager.instance.levelsCompleted : 0;

    public static PlayerAvatar PlayerAvatarLocal() =>
        IsMultiplayer() ? PlayerAvatarGetFromPhotonPlayer(PhotonNetwork.LocalPlayer) : PlayerAvatar.instance;

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player _player)
    {
        if (_player == null) return null;
        foreach (PlayerAvatar avatar in AllPlayers())
        {
            if (!avatar) continue;
            PhotonView view = avatar.GetComponent<PhotonView>();
            if (view && view.Owner == _player) return avatar;
        }
        return null;
    }

    private static IEnumerable<PlayerAvatar> AllPlayers() =>
        GameDirector.instance
            ? GameDirector.instance.PlayerList
            : Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);

    public static bool PhysGrabberIsGrabbing(PhysGrabber _grabber) =>
        _grabber && _grabber.grabbed && _grabber.GrabbedObject;

    public static List<PhysGrabber> PhysGrabObjectGetPhysGrabbersGrabbing(PhysGrabObject _physGrabObject)
    {
        List<PhysGrabber> grabbers = new List<PhysGrabber>();
        if (!_physGrabObject) return grabbers;
        foreach (PhysGrabber grabber in _physGrabObject.playerGrabbing)
            if (grabber && grabber.grabbed && grabber.GrabbedObject == _physGrabObject) grabbers.Add(grabber);
        return grabbers;
    }

    public static bool PhysGrabObjectIsGrabbed(PhysGrabObject _physGrabObject) =>
        PhysGrabObjectGetPhysGrabbersGrabbing(_physGrabObject).Count > 0;

    /// <summary>True when the host has marked this game input as pressed this frame.</summary>
    public static bool InputDown(InputKey _inputKey) => InputManager.instance && InputManager.instance.IsDown(_inputKey);

    /// <summary>Replaces the input tags in a text with the bound keys, each wrapped in the given tags.</summary>
    public static string InputDisplayReplaceTags(string _text, string _tagPrefix = "", string _tagSuffix = "") =>
        _text == null ? null : _text.Replace("[interact]", _tagPrefix + "E" + _tagSuffix);

    /// <summary>Shows a focus text on the mission UI (recorded there for the host to print).</summary>
    public static void UIFocusText(string _message, Color _mainColor, Color _flashColor, float _time)
    {
        if (MissionUI.instance) MissionUI.instance.FocusTextSet(_message, _mainColor, _flashColor, _time);
    }

    public static bool Photosensitivity() => PhotosensitivityEnabled;

    public static bool NoTextInputsActive() => true;

    /// <summary>The local player's camera; Camera.main outside a level.</summary>
    public static Camera MainCamera()
    {
        PlayerAvatar local = PlayerAvatarLocal();
        Camera camera = local ? local.GetComponentInChildren<Camera>(true) : null;
        return camera ? camera : Camera.main;
    }

    public static LayerMask LayerMaskGetShouldHits() =>
        LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy", "Player");

    public static LayerMask LayerMaskGetPhysGrabObject() =>
        LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");

    /// <summary>
    /// Finds the room volume whose box colliders contain the position, and gives the position in
    /// that volume's local space.
    /// </summary>
    public static bool GetRoomVolumeAtPosition(Vector3 _position, out RoomVolume _roomVolume, out Vector3 _localPosition)
    {
        foreach (RoomVolume room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            if (!room.Contains(_position)) continue;
            _roomVolume = room;
            _localPosition = room.transform.InverseTransformPoint(_position);
            return true;
        }
        _roomVolume = null;
        _localPosition = Vector3.zero;
        return false;
    }

    /// <summary>Recalculates the total cost of the shop's shopping list.</summary>
    public static void ShopUpdateCost()
    {
        if (ShopManager.instance) ShopManager.instance.UpdateCost();
    }
}

/// <summary>The stand-in's random rolls.</summary>
internal static class GameRandom
{
    private static readonly System.Random Rolls = new System.Random();

    /// <summary>A value from min to max.</summary>
    internal static float Range(float _min, float _max) => _min + (float)Rolls.NextDouble() * (_max - _min);

    /// <summary>An integer from min up to, not including, max.</summary>
    internal static int Range(int _min, int _max) => Rolls.Next(_min, _max);
}
