// Stand-in for the game's shop and item bookkeeping: the shop manager (the items it may list, its
// shelves, price multiplier and shopping list), the shelves (item volumes), and the stats manager
// with the item table (which takes in the items registered through REPOLib), purchase counts and
// owned items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using REPOLib.Modules;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<Item> potentialItems = new List<Item>();
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    private float itemValueMultiplier = 4f;
    private List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    /// <summary>The price of the shopping list, in thousands.</summary>
    public int totalCost;

    internal float ItemValueMultiplier => itemValueMultiplier;

    private void Awake() => instance = this;

    /// <summary>Lists every enabled item of the item table the current number of players may buy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        if (!StatsManager.instance) return;
        StatsManager.instance.ItemDictionaryUpdate();
        int players = GameDirector.instance ? Mathf.Max(1, GameDirector.instance.PlayerList.Count) : 1;
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
            if (item && !item.disabled && item.status == Item.Status.Enabled && item.physicalItem
                && item.minPlayerCount <= players)
                potentialItems.Add(item);
    }

    /// <summary>Lists the shelves in the scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemVolumesInScene()
    {
        itemVolumes.Clear();
        itemVolumes.AddRange(FindObjectsByType<ItemVolume>(FindObjectsSortMode.None));
    }

    internal void UpdateCost()
    {
        int cost = 0;
        foreach (ItemAttributes item in shoppingList)
            if (item) cost += item.Value;
        totalCost = cost;
    }
}

/// <summary>A shelf for one size of item.</summary>
public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// <summary>The item table: every item the game knows, by its name.</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    /// <summary>How many of each item (by name) were purchased.</summary>
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    /// <summary>The owned items, by instance name.</summary>
    public Dictionary<string, Item> item = new Dictionary<string, Item>();

    private void Awake() => instance = this;

    /// <summary>Adds the items registered through REPOLib to the item table.</summary>
    internal void ItemDictionaryUpdate()
    {
        foreach (Item registered in Items.RegisteredItems)
            if (registered && !itemDictionary.ContainsKey(registered.name)) itemDictionary[registered.name] = registered;
    }

    public int GetItemPurchased(Item _item) =>
        _item && itemsPurchased.TryGetValue(_item.name, out int count) ? count : 0;

    /// <summary>Counts a purchase of the item and adds an owned instance of it. Returns the instance name.</summary>
    public string ItemPurchase(Item _item)
    {
        itemsPurchased[_item.name] = GetItemPurchased(_item) + 1;
        int number = 1;
        while (item.ContainsKey(_item.name + "/" + number)) number++;
        string instanceName = _item.name + "/" + number;
        item[instanceName] = _item;
        return instanceName;
    }
}
