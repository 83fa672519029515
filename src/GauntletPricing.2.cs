using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace InfinityStones;

/// <summary>
/// Before a gauntlet's shop value is rolled, its range is reset to the item's configured value and
/// any stored adjustment is dropped.
/// </summary>
[HarmonyPatch(typeof(ItemAttributes), "GetValue")]
internal static class GauntletPricing
{
    private static readonly AccessTools.FieldRef<ItemAttributes, int> CurrentValue =
        AccessTools.FieldRefAccess<ItemAttributes, int>("value");
    private static readonly AccessTools.FieldRef<ItemAttributes, bool> IsShopItem =
        AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
    private static readonly AccessTools.FieldRef<ShopManager, float> ShopMultiplier =
        AccessTools.FieldRefAccess<ShopManager, float>("itemValueMultiplier");
    private static readonly AccessTools.FieldRef<ShopManager, System.Collections.Generic.List<ItemAttributes>>
        ShoppingList = AccessTools.FieldRefAccess<ShopManager,
            System.Collections.Generic.List<ItemAttributes>>("shoppingList");
    /// <summary>
    /// Weak keys let entries vanish with their item.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemAttributes, PriceAdjustment> Adjustments = new();

    internal static float ConfiguredBaseValue() =>
        (ModSettings.Current.GauntletPrice.Value + 999) / 1000 * 250f;

    private static void Prefix(ItemAttributes __instance, ref float ___itemValueMin, ref float ___itemValueMax)
    {
        Item shopItem = Content.ShopItem;
        if (!shopItem || __instance.item != shopItem) return;

        ___itemValueMin = shopItem.value.valueMin;
        ___itemValueMax = shopItem.value.valueMax;
        Adjustments.Remove(__instance);
    }

    internal static void Refresh()
    {
        Item item = Content.ShopItem;
        if (!item) return;
        float existingMin = item.value.valueMin;
        float configured = ConfiguredBaseValue();
        if (existingMin == configured) return;

        item.value.valueMin = configured;
        item.value.valueMax = configured;

        ShopManager manager = ShopManager.instance;
        // The item asset always takes the new price. Items already in a shop are re-priced only by
        // the host during the shop level.
        if (!manager || !RunManager.instance || !SemiFunc.RunIsShop()
            || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        float multiplier = ShopMultiplier(manager);
        int oldCost = ShopValue(existingMin, multiplier);
        int newCost = ShopValue(configured, multiplier);
        if (oldCost == newCost) return;

        var shoppingList = ShoppingList(manager);
        bool alreadyShopping = false;
        foreach (ItemAttributes attributes in UnityEngine.Object.FindObjectsByType<ItemAttributes>(
                     FindObjectsSortMode.None))
        {
            if (attributes.item != item || !IsShopItem(attributes)
                || !attributes.TryGetComponent(out PhysGrabObject physicsObject) || physicsObject.dead) continue;
            ref int currentValue = ref CurrentValue(attributes);
            PriceAdjustment adjustment = Adjustments.GetValue(attributes, _ => new PriceAdjustment());
            // Amount keeps how far the live price differs from the price last set, so other
            // changes survive. For example, last 2, current 3 and new cost 4 give 5.
            adjustment.Amount += currentValue - (adjustment.LastPrice ?? oldCost);
            currentValue = Math.Max(0, newCost + adjustment.Amount);
            adjustment.LastPrice = currentValue;

            PhotonView view = attributes.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && view && view.ViewID != 0)
                view.RPC("GetValueRPC", RpcTarget.Others, currentValue);
            alreadyShopping |= shoppingList.Contains(attributes);
        }
        // The total is recalculated only when a re-priced gauntlet is in the shopping list.
        if (alreadyShopping && PunManager.instance)
            SemiFunc.ShopUpdateCost();
    }

    private sealed class PriceAdjustment
    {
        internal int? LastPrice;
        internal int Amount;
    }

    /// <summary>
    /// The price is shown in thousands and is at least 1. A base of 500 × 4 gives 2.
    /// </summary>
    private static int ShopValue(float baseValue, float multiplier) =>
        Mathf.CeilToInt(Mathf.Max(1000f, baseValue * multiplier) / 1000f);
}
