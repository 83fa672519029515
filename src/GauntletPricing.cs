/*
 * Holds the gauntlet's shop value at the configured price. A Harmony prefix on
 * ItemAttributes.GetValue replaces the random value range for this item. Refresh rewrites the
 * item's range and, on the host during a shop level, reprices each listed gauntlet while keeping
 * any other change already made to its price.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace InfinityStones;

// Keeps the gauntlet's shop value at the configured price.
[HarmonyPatch(typeof(ItemAttributes), "GetValue")]
internal static class GauntletPricing
{
    // Changes made to a listed price besides ours, kept across repricings.
    private sealed class PriceAdjustment { internal int? LastPrice; internal int Amount; }
    /// <summary>
    /// Reflection accessors for private game fields, read and written by reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemAttributes, int> CurrentValue = AccessTools.FieldRefAccess<ItemAttributes, int>("value");
    private static readonly AccessTools.FieldRef<ItemAttributes, bool> IsShopItem = AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
    private static readonly AccessTools.FieldRef<ShopManager, float> ShopMultiplier = AccessTools.FieldRefAccess<ShopManager, float>("itemValueMultiplier");
    private static readonly AccessTools.FieldRef<ShopManager, List<ItemAttributes>> ShoppingList = AccessTools.FieldRefAccess<ShopManager, List<ItemAttributes>>("shoppingList");
    /// <summary>
    /// For each listed item, stores the price Refresh last set and the sum of changes made by
    /// others; weak keys let an entry go with its item.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemAttributes, PriceAdjustment> Adjustments = new();

    // Before REPO allocates a fresh random shop value: use the configured
    // range and forget earlier adjustments of this item.
    private static void Prefix(ItemAttributes __instance,
        ref float ___itemValueMin, ref float ___itemValueMax)
    {
        // Only the gauntlet item is touched. Its configured range replaces the private min and max
        // before the random value is drawn, and the old adjustment is dropped because the fresh
        // value starts tracking anew.
        var shopItem = Content.ShopItem;
        if (shopItem && __instance.item == shopItem)
        {
            ___itemValueMin = shopItem.value.valueMin;
            ___itemValueMax = shopItem.value.valueMax;
            Adjustments.Remove(__instance);
        }
    }

    // The configured price, rounded up to a whole thousand and scaled to the
    // item's base value.
    internal static float ConfiguredBaseValue() =>
        (ModSettings.Current.GauntletPrice.Value + 999) / 1000 * 250f;

    // Applies a changed price to the item and, on the host in the shop, to
    // every gauntlet already on offer.
    internal static void Refresh()
    {
        var item = Content.ShopItem;
        if (!item) return;
        var oldValue = item.value.valueMin;
        var newValue = ConfiguredBaseValue();
        // Nothing changes when the configured value already matches. Min and max both take the new
        // value, so any later random draw can only produce that value.
        if (oldValue == newValue) return;
        item.value.valueMin = newValue;
        item.value.valueMax = newValue;

        var shopManager = ShopManager.instance;
        // Listed items are repriced only by the host or in singleplayer, and only during a shop
        // level.
        if (!shopManager || !RunManager.instance || !SemiFunc.RunIsShop() ||
            !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var multiplier = ShopMultiplier(shopManager);
        // ShopValue counts in thousands with a minimum of 1. Base 1250 with multiplier 4 gives
        // 5000, so 5; base 200 with multiplier 2 gives 400, which is raised to 1000, so 1.
        var oldCost = ShopValue(oldValue, multiplier);
        var newCost = ShopValue(newValue, multiplier);
        if (oldCost == newCost) return;

        var activeShoppingList = ShoppingList(shopManager);
        var shoppingListChanged = false;
        foreach (var attributes in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (attributes.item != item || !IsShopItem(attributes) ||
                !attributes.TryGetComponent<PhysGrabObject>(out var physGrabObject) || physGrabObject.dead) continue;
            ref var currentValue = ref CurrentValue(attributes);
            var adjustment = Adjustments.GetValue(attributes, _ => new PriceAdjustment());
            // Amount collects the difference between the current price and the price last set, or
            // the old cost on the first pass. Example: old cost 5 and current 3 give Amount -2, so
            // a new cost of 7 yields 5. That 5 is stored as LastPrice, so an untouched item adds 0
            // next time.
            adjustment.Amount += currentValue - (adjustment.LastPrice ?? oldCost);
            currentValue = System.Math.Max(0, newCost + adjustment.Amount);
            adjustment.LastPrice = currentValue;
            var view = attributes.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && view && view.ViewID != 0)
                view.RPC("GetValueRPC", RpcTarget.Others, currentValue);
            shoppingListChanged |= activeShoppingList.Contains(attributes);
        }
        // The shop cost is recalculated only when a repriced item is on the shopping list.
        if (shoppingListChanged && PunManager.instance) SemiFunc.ShopUpdateCost();
    }

    private static int ShopValue(float baseValue, float multiplier) =>
        Mathf.CeilToInt(Mathf.Max(1000f, baseValue * multiplier) / 1000f);
}
