// Stand-in for REPOLib's registration and spawning (REPOLib.Modules): registering an item,
// valuable or network prefab keeps it by its path and name (a second one with the same name is
// rejected with null); the game stand-in reads the registered items and valuables into its own
// tables; spawning copies the prefab, active, with a view id and the instantiation data.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public class PrefabRef
    {
        public GameObject Prefab { get; private set; }
        public string PrefabName => Prefab ? Prefab.name : "";
        public string ResourcePath { get; private set; } = "";
        public bool IsValid() => Prefab && !string.IsNullOrEmpty(ResourcePath);
        public void SetPrefab(GameObject prefab, string resourcePath) { Prefab = prefab; ResourcePath = resourcePath; }
        public override string ToString() => ResourcePath;
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> prefabs = new();
        /// <summary>Every registered prefab by its resource path.</summary>
        public static IReadOnlyDictionary<string, PrefabRef> All => prefabs;

        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (!prefab || prefabs.ContainsKey(prefabId) || prefabs.Values.Any(p => p.PrefabName == prefab.name)) return null;
            var reference = new PrefabRef();
            reference.SetPrefab(prefab, prefabId);
            return prefabs[prefabId] = reference;
        }

        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (prefabRef == null || !prefabRef.IsValid()) return null;
            GameObject copy = Object.Instantiate(prefabRef.Prefab, position, rotation);
            copy.name = prefabRef.PrefabName;
            if (!copy.activeSelf) copy.SetActive(true);
            foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
            {
                PhotonNetwork.AllocateViewID(view);
                view.InstantiationData = data;
            }
            return copy;
        }

        /// <summary>Stand-in control: forgets every registration, as a fresh process.</summary>
        public static void Clear() { prefabs.Clear(); Items.registered.Clear(); Valuables.registered.Clear(); }
    }

    public static class Items
    {
        internal static readonly List<(PrefabRef Prefab, ItemAttributes Item)> registered = new();
        /// <summary>The registered items, for the game's item table.</summary>
        public static IReadOnlyList<Item> RegisteredItems => registered.Select(r => r.Item.item).ToList();

        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            if (!itemAttributes || !itemAttributes.item) return null;
            PrefabRef reference = NetworkPrefabs.RegisterNetworkPrefab("Items/" + itemAttributes.gameObject.name, itemAttributes.gameObject);
            if (reference != null) registered.Add((reference, itemAttributes));
            return reference;
        }
    }

    public static class Valuables
    {
        internal static readonly List<(PrefabRef Prefab, List<string> Presets)> registered = new();
        /// <summary>The registered valuables, for the game's valuable lists by size.</summary>
        public static IReadOnlyList<PrefabRef> RegisteredValuables => registered.Select(r => r.Prefab).ToList();

        public static PrefabRef RegisterValuable(ValuableObject valuableObject, List<string> presets)
        {
            if (!valuableObject) return null;
            PrefabRef reference = NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + valuableObject.gameObject.name, valuableObject.gameObject);
            if (reference != null) registered.Add((reference, presets));
            return reference;
        }

        public static GameObject SpawnValuable(PrefabRef prefabRef, Vector3 position, Quaternion rotation) =>
            NetworkPrefabs.SpawnNetworkPrefab(prefabRef, position, rotation);
    }
}
