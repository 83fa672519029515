/*
 * Places a custom Soul Chamber room into levels as a dead end. Register builds the room's template
 * once and registers it as a network prefab. After LevelGenerator.PlanModule plans a dead end, on
 * the host or in single-player, the postfix may swap that slot's prefab for the chamber. Each
 * generator gets one room roll, shared with NeedsPortalFallback, which reports a roll that
 * succeeded but never found a dead end. Register must run first, because the postfix does nothing
 * while the prefab is null.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using REPOLib.Modules;
using UnityEngine;

namespace InfinityStones
{
    [HarmonyPatch(typeof(LevelGenerator), "PlanModule")]
    internal static class SoulChamberModule
    {
        private static readonly FieldInfo ModuleSpawns = AccessTools.Field(typeof(LevelGenerator), "moduleSpawns");
        private static readonly FieldInfo PlannedPrefab = AccessTools.Field(AccessTools.Inner(typeof(LevelGenerator), "ModuleSpawn"), "prefab");
        /// <summary>
        /// Holds one roll per LevelGenerator, keyed weakly so that it lives only as long as the
        /// generator. Whichever of NeedsPortalFallback or Postfix asks first creates the roll, and
        /// both then read the same one.
        /// </summary>
        private static readonly ConditionalWeakTable<LevelGenerator, RoomRoll> RollByLevel = new ConditionalWeakTable<LevelGenerator, RoomRoll>();
        private static readonly System.Random Rolls = new System.Random();
        private static PrefabRef prefab;
        internal const string PrefabPath = "InfinityStones/Modules/Soul Chamber";

        /// <summary>
        /// Unity's bool conversion makes a null or destroyed level count as unsupported.
        /// </summary>
        internal static bool Supports(Level level) => level && (level.name == "Level - Wizard" || level.name == "Level - Manor" ||
            level.name == "Level - Museum" || level.name == "Level - Desert" || level.name == "Level - Arctic");

        internal static bool NeedsPortalFallback(LevelGenerator level)
        {
            if (!Supports(level.Level) || !ModSettings.Current.SoulRoomEnabled.Value)
            {
                return false;
            }
            // Asking may create the roll here, so this call can be the one that decides Success.
            RoomRoll roll = RollByLevel.GetValue(level, value => new RoomRoll());
            return roll.Success && !roll.Placed;
        }

        internal static void Register(Transform templates)
        {
            GameObject prepared = new GameObject("Module - Soul Chamber");
            prepared.transform.SetParent(templates, false);
            prepared.AddComponent<PhotonView>().ObservedComponents = new List<Component>();
            Module module = prepared.AddComponent<Module>();
            // The postfix swaps only slots planned as DeadEnd, so the template carries the same
            // type.
            module.type = Module.Type.DeadEnd;
            module.status = Module.Status.Intermediate;

            Transform model = SoulRoomModel.BuildConnected(prepared.transform);
            model.gameObject.AddComponent<Unity.AI.Navigation.NavMeshModifier>().applyToChildren = true;
            SoulRoom.AddConnectedRoom(prepared, model);

            GameObject volume = new GameObject("Soul Chamber room volume");
            volume.transform.SetParent(prepared.transform, false);
            BoxCollider roomCollider = volume.AddComponent<BoxCollider>();
            roomCollider.center = new Vector3(0f, 2.1f, -0.12f);
            roomCollider.size = new Vector3(10.5f, 4.5f, 14.7f);
            RoomVolume room = volume.AddComponent<RoomVolume>();
            // Only the entrance point connects to the neighbouring module and is turned by 180°.
            // The three points sit along local z at -7.05, -2.6 and 2.12, all inside the room
            // collider.
            LevelPoint entrance = AddPoint(prepared.transform, room, "Soul Chamber entrance", -7.05f, true);
            LevelPoint bridge = AddPoint(prepared.transform, room, "Soul Chamber bridge", -2.6f, false);
            LevelPoint ledge = AddPoint(prepared.transform, room, "Soul Chamber ledge", 2.12f, false);
            // Each link is added in both directions, which makes a chain: entrance, bridge, ledge.
            entrance.ConnectedPoints.Add(bridge);
            bridge.ConnectedPoints.Add(entrance);
            bridge.ConnectedPoints.Add(ledge);
            ledge.ConnectedPoints.Add(bridge);
            // On a failed registration the prefab stays null, and the postfix never places the
            // room.
            prefab = NetworkPrefabs.RegisterNetworkPrefab(PrefabPath, prepared);
            if (prefab == null)
            {
                InfinityStonesPlugin.Log.LogError("Could not register the connected Soul Chamber module.");
            }
        }

        private static LevelPoint AddPoint(Transform root, RoomVolume room, string name, float z, bool entrance)
        {
            GameObject point = new GameObject(name) { layer = LayerMask.NameToLayer("Other") };
            point.transform.SetParent(root, false);
            point.transform.localPosition = new Vector3(0f, 0.03f, z);
            if (entrance)
            {
                point.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
            SphereCollider collider = point.AddComponent<SphereCollider>();
            collider.radius = 0.12f;
            collider.isTrigger = true;
            LevelPoint levelPoint = point.AddComponent<LevelPoint>();
            levelPoint.Room = room;
            levelPoint.ConnectedPoints = new List<LevelPoint>();
            levelPoint.ModuleConnect = entrance;
            levelPoint.DebugMeshActive = false;
            return levelPoint;
        }

        private static void Postfix(LevelGenerator __instance, Module.Type _type, bool __result)
        {
            // A false __result means PlanModule planned nothing, so there is no slot to take.
            if (!__result || _type != Module.Type.DeadEnd || prefab == null ||
                !SemiFunc.IsMasterClientOrSingleplayer() || !Supports(__instance.Level) ||
                !ModSettings.Current.SoulRoomEnabled.Value)
            {
                return;
            }
            RoomRoll roll = RollByLevel.GetValue(__instance, value => new RoomRoll());
            if (!roll.Success || roll.Placed)
            {
                return;
            }
            // The last entry of moduleSpawns is taken as the spawn this PlanModule call just
            // added, and only its prefab changes.
            System.Collections.IList spawns = (System.Collections.IList)ModuleSpawns.GetValue(__instance);
            PlannedPrefab.SetValue(spawns[spawns.Count - 1], prefab);
            // Setting Placed keeps later dead ends from taking the room and makes
            // NeedsPortalFallback return false.
            roll.Placed = true;
            InfinityStonesPlugin.Log.LogInfo("Planned the Soul Chamber in a " + __instance.Level.NarrativeName + " dead end.");
        }

        private sealed class RoomRoll
        {
            /// <summary>
            /// Success is fixed when the roll is created, from a roll of 0 to 99 passed to
            /// RollSoulChamber.
            /// </summary>
            internal readonly bool Success = ModSettings.Current.RollSoulChamber(Rolls.Next(100));
            internal bool Placed;
        }
    }
}
