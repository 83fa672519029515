/*
 * Serves as the plugin entry point: on load it prepares and cleans the config, initialises
 * settings, then applies all Harmony patches. Each frame, Update refreshes gauntlet pricing and
 * turns key presses into soul room input, stone-wheel choices, stone insertion or casting,
 * depending on what the local player holds. The wheel is cancelled whenever no gauntlet is held.
 * Other patches register content when the run manager wakes, set stone prices, give the wheel key
 * priority over the expression wheel and show gauntlet controls in the held item's prompt. Private
 * game fields are reached through cached field references.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace InfinityStones {
    [BepInPlugin(Id, Id, ReleaseVersion)]
    [BepInDependency("REPOLib", "4.5.1")]
    [HarmonyPatch]
    public sealed class InfinityStonesPlugin : BaseUnityPlugin {
        internal const string Id = "infinitystones";
        internal const string ReleaseVersion = "0.7.2";
        internal static ManualLogSource Log { get; private set; } = null!;
        /// <summary>
        /// Cached accessors into private game fields, created once and reused for every read or
        /// write.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> GrabbedObject
            = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
        internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled
            = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
        internal static readonly AccessTools.FieldRef<ItemAttributes, string> ItemInstanceName
            = AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");
        internal static readonly AccessTools.FieldRef<ValuableObject, bool> CommittedToExtraction
            = AccessTools.FieldRefAccess<ValuableObject, bool>("committedToExtraction");
        internal static readonly AccessTools.FieldRef<ValuableObject, float> ValuableAmount
            = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
        private static readonly AccessTools.FieldRef<ItemAttributes, string> ItemPrompt
            = AccessTools.FieldRefAccess<ItemAttributes, string>("promptName");
        private static readonly AccessTools.FieldRef<PlayerController, float> InputDisabled
            = AccessTools.FieldRefAccess<PlayerController, float>("InputDisableTimer");
        private static readonly AccessTools.FieldRef<MenuManager, MenuPage?> CurrentMenu
            = AccessTools.FieldRefAccess<MenuManager, MenuPage?>("currentMenuPage");
        private readonly StoneWheel stoneWheel = new StoneWheel();

        private void Awake() {
            Log = Logger;
            // Saving on every set is turned off during setup, so the migrations write the file
            // once through Config.Save. The finally block restores the earlier value even if setup
            // throws.
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try {
                bool cleaned = false;
                bool migrateControls = false;
                bool forceAbilityDefaults = false;
                bool updateCooldownDefaults = false;
                try {
                    cleaned = ConfigCleanup.PrepareActive(Config);
                    migrateControls = ConfigCleanup.NeedsControlSwap(Config);
                    forceAbilityDefaults = ConfigCleanup.NeedsAbilityUpdate(Config);
                    // A forced ability update takes precedence: the cooldown update is checked
                    // only when defaults are not being forced.
                    updateCooldownDefaults = !forceAbilityDefaults
                        && ConfigCleanup.NeedsCooldownUpdate(Config);
                } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                    Log.LogWarning($"Could not prepare the active Infinity Stones config: {exception.Message}");
                }
                ModSettings.Initialize(
                    Config, migrateControls, forceAbilityDefaults, updateCooldownDefaults);
                try {
                    Config.Save();
                    // Looks for extra config copies under the game root and the application data
                    // folder, with the active file path passed in; its warnings go to the log.
                    int removed = ConfigCleanup.DeleteDuplicates(Config.ConfigFilePath, Paths.GameRootPath,
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        new Action<string>(Log.LogWarning));
                    if (cleaned || removed > 0) {
                        Log.LogInfo($"Cleaned old Infinity Stones configuration. Removed {removed} extra file(s). Current file: {Config.ConfigFilePath}");
                    }
                } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                    Log.LogWarning($"Could not finish saving and cleaning the Infinity Stones configuration: {exception.Message}");
                }
            } finally {
                Config.SaveOnConfigSet = saveOnConfigSet;
            }
            // Patches are applied only after the settings exist, because the patched methods read
            // ModSettings.Current.
            new Harmony(Id).PatchAll();
        }
        [HarmonyPatch(typeof(RunManager), "Awake")]
        [HarmonyPostfix, HarmonyBefore("REPOLib")]
        private static void RegisterContent(RunManager __instance) {
            // Only the RunManager that is the current singleton registers content; errors are
            // logged so the game's Awake carries on.
            if (RunManager.instance != __instance) return;
            try { Content.Register(); }
            catch(Exception ex) { Log.LogError(ex); }
        }
        [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
        [HarmonyPrefix] private static void ApplyStonePrice(ValuableObject __instance, ref int ___dollarValueOverride)
            { if (__instance.TryGetComponent(out InfinityStone s)) ___dollarValueOverride = s.CanInstall ? ModSettings.Current.StonePrice(s.Definition.Kind) : ModSettings.Current.EncasedSpaceStonePrice(); }
        /// <summary>
        /// Soul room input is checked first, and when it is handled it takes the whole frame and
        /// cancels any open wheel.
        /// </summary>
        private void Update() { GauntletPricing.Refresh();
            if (ControlsAvailable() && SoulRoom.HandleLocalInput(SemiFunc.PlayerAvatarLocal())) { stoneWheel.Cancel(); return; }
            var held = ControlledHeldObject();
            if (!held) { stoneWheel.Cancel(); return; }
            if (!held.TryGetComponent(out Gauntlet gauntlet)) {
                stoneWheel.Cancel();
                // When the insert key is pressed while holding a stone, a stone that cannot be
                // installed only shows the shell message in its colour. Otherwise the stone goes
                // to a nearby gauntlet, or the player is told to bring one.
                bool insertStone = IsPressed(ModSettings.Current.InsertKey.Value);
                if (!insertStone || !held.TryGetComponent(out InfinityStone stone)) return;
                if (!stone.CanInstall) { Gauntlet.Notify(SpaceShell.InstallMessage, stone.Definition.Color); return; }
                var nearbyGauntlet = Gauntlet.FindNearbyGauntlet(stone);
                if (nearbyGauntlet) nearbyGauntlet.RequestInsert(stone);
                else Gauntlet.Notify("Bring the stone next to an Infinity Gauntlet.", Color.white);
                return;
            }
            // The wheel gets the held gauntlet first; when it handles the key, insert and cast are
            // skipped for this frame.
            if (stoneWheel.Handle(gauntlet, FindKey(ModSettings.Current.WheelKey.Value))) return;
            if (IsPressed(ModSettings.Current.InsertKey.Value)) gauntlet.RequestInsert(Gauntlet.FindNearbyStone(gauntlet));
            else if (SemiFunc.InputDown(InputKey.Interact)) gauntlet.RequestCast();
        }
        [HarmonyPatch(typeof(InputManager), nameof(InputManager.ExpressionWheelInputAllowed))]
        [HarmonyPostfix]
        private static void GiveGauntletWheelPriority(ref bool __result) {
            // Only turns an allowed result into a block: while the wheel key is down and a
            // gauntlet with stones is in hand, the expression wheel stays closed, so both wheels
            // never open on the same key.
            if (!__result || Mouse.current is null
                || FindKey(ModSettings.Current.WheelKey.Value)?.isPressed != true) return;
            var held = ControlledHeldObject();
            if (held && held.TryGetComponent(out Gauntlet gauntlet) && gauntlet.HasStones)
                __result = false;
        }
        private void OnGUI() => stoneWheel.Draw(ModSettings.Current.WheelKey.Value);
        private void OnDestroy() => stoneWheel.Dispose();
        /// <summary>
        /// True only on the frame the key goes down, so holding it does not repeat the action.
        /// </summary>
        private static bool IsPressed(Key key) => FindKey(key)?.wasPressedThisFrame == true;
        private static KeyControl FindKey(Key key) {
            Keyboard? keyboard = Keyboard.current;
            // Returns null when there is no keyboard, the key is None or below, or its value
            // exceeds the keyboard's key count, so an unbound or bad config key simply never reads
            // as pressed.
            if (keyboard is null || key <= Key.None
                || (int)key > keyboard.allKeys.Count) return null;
            return keyboard[key];
        }
        [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.ShowingInfo))]
        [HarmonyPostfix]
        private static void ShowGauntletControls(ItemAttributes __instance) {
            // Only the local player who is holding this gauntlet gets its control prompt; for
            // anyone else the prompt stays as ShowingInfo set it.
            if (__instance.item != Content.ShopItem || !GameplayActive() || !PlayerController.instance) return;
            var player = SemiFunc.PlayerAvatarLocal();
            if (player && HeldObject(player) == __instance.GetComponent<PhysGrabObject>())
                ItemPrompt(__instance) = __instance.GetComponent<Gauntlet>().GetPrompt();
        }
        /// <summary>
        /// Controls count as available only with the window focused, gameplay running, no director
        /// input block, the player's input timer at or below zero, no menu page open and no text
        /// field active.
        /// </summary>
        internal static bool ControlsAvailable() =>
            Application.isFocused && GameplayActive()
            && !GameDirector.instance.DisableInput
            && PlayerController.instance && InputDisabled(PlayerController.instance) <= 0f
            && (!MenuManager.instance || !CurrentMenu(MenuManager.instance)) && SemiFunc.NoTextInputsActive();
        private static PhysGrabObject ControlledHeldObject() {
            if (!ControlsAvailable()) return null;
            var player = SemiFunc.PlayerAvatarLocal();
            // A disabled player holds nothing as far as the controls are concerned.
            return player && !IsDisabled(player) ? HeldObject(player) : null;
        }
        /// <summary>
        /// True only in the main game state, on a generated level that is the run's current level.
        /// </summary>
        internal static bool GameplayActive() =>
            LevelGenerator.Instance && LevelGenerator.Instance.Generated
            && RunManager.instance && LevelGenerator.Instance.Level == RunManager.instance.levelCurrent
            && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
            && SemiFunc.RunIsLevel();
        internal static PhysGrabObject HeldObject(PlayerAvatar player) {
            var grab = player.physGrabber;
            // The private grabbed-object field is read only while the grabber is grabbing;
            // otherwise the result is null.
            return grab && SemiFunc.PhysGrabberIsGrabbing(grab) ? GrabbedObject(grab) : null;
        }
        /// <summary>
        /// Only Default-layer colliders block the line, and triggers are ignored.
        /// </summary>
        internal static bool CanSee(Vector3 from, Vector3 to) =>
            !Physics.Linecast(from, to, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Has no behaviour and only registers a second plugin id; its hard dependency loads it only
    /// after the main plugin, at this release or newer.
    /// </summary>
    [BepInPlugin("syvetor.repo.infinitystones", "infinitystones (upgrade compatibility)", InfinityStonesPlugin.ReleaseVersion)]
    [BepInDependency(InfinityStonesPlugin.Id, InfinityStonesPlugin.ReleaseVersion)]
    public sealed class LegacyInfinityStonesPlugin : BaseUnityPlugin { }
}
