/*
 * Extends the shopkeeper's item-like discount to expansion items that are for sale. Install looks
 * up the shopkeeper and grabbed-object members by reflection, then patches the discount target
 * check with a postfix and the discount apply step with a prefix. The postfix only widens the
 * check, so a for-sale expansion with a positive price becomes a valid target. The prefix lets the
 * original method handle every other target. For an expansion it computes the discount in
 * thousands, lowers the price, refreshes the shop display and plays the shopkeeper's feedback.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CartChargingStation;

static class ExpansionDiscount
{
    /// <summary>
    /// Filled by Install. Both patches are applied only after every lookup has run, so the patch
    /// methods never run with these unset.
    /// </summary>
    static FieldInfo _target, _range, _minimum, _center;
    static MethodInfo _targetValid, _feedback;

    internal static void Install(Harmony harmony)
    {
        try
        {
            var shop = ChargingFeature.GameType("ShopKeeper");
            var physGrab = ChargingFeature.GameType("PhysGrabObject");
            _target = ChargingFeature.Field(shop, "itemReactObject");
            _range = ChargingFeature.Field(shop, "itemLikeDiscountRange");
            _minimum = ChargingFeature.Field(shop, "itemLikeDiscountMinimumValue");
            _center = ChargingFeature.Field(physGrab, "centerPoint");
            _targetValid = ChargingFeature.Method(shop, "ItemTargetValid", typeof(bool));
            _feedback = ChargingFeature.Method(shop, "ItemDiscountLogic", typeof(void), physGrab, typeof(Vector3), typeof(int));
            var validTarget = ChargingFeature.Method(shop, "ItemDiscountTargetValid", typeof(bool), physGrab);
            var apply = ChargingFeature.Method(shop, "ItemDiscountApply", typeof(void));
            harmony.Patch(validTarget, postfix: new HarmonyMethod(typeof(ExpansionDiscount), nameof(AllowDiscount)));
            harmony.Patch(apply, prefix: new HarmonyMethod(typeof(ExpansionDiscount), nameof(ApplyDiscount)));
        }
        catch (Exception exception) { ChargingFeature.Warn("Could not install shopkeeper discount: " + exception.GetBaseException().Message); }
    }

    /// <summary>
    /// __0 is the patched method's first argument. A result that is already true is never changed
    /// back to false.
    /// </summary>
    static void AllowDiscount(Component __0, ref bool __result)
    {
        if (!__result && GetExpansion(__0) is { PriceK: > 0 }) __result = true;
    }

    /// <summary>
    /// Returning true runs the original method. Every expansion target returns false, so the
    /// original is skipped even when no discount is given or an exception is caught.
    /// </summary>
    static bool ApplyDiscount(Component __instance)
    {
        var target = _target.GetValue(__instance) as Component;
        if (GetExpansion(target) is not { } expansion) return true;
        try
        {
            if (!NetworkSession.CanAct || expansion.PriceK <= 0 || _targetValid.Invoke(__instance, null) is not true) return false;
            var range = (Vector2)_range.GetValue(__instance);
            // The range ends may come in either order and are clamped to 0–1. For example, (0.6,
            // 0.2) draws a fraction between 0.2 and 0.6.
            float percent = UnityEngine.Random.Range(Mathf.Clamp01(Mathf.Min(range.x, range.y)), Mathf.Clamp01(Mathf.Max(range.x, range.y)));
            // The minimum is converted to thousands, rounding up, so 1500 gives 2.
            int minimumK = Mathf.CeilToInt(Mathf.Max(0, (int)_minimum.GetValue(__instance)) / 1000f);
            // With PriceK 10 and percent 0.25, ceil(2.5) is 3, max(2, 3) is 3 and min(10, 3) is 3,
            // so the price becomes 7. The discount never exceeds the price, so the price stays at
            // zero or above.
            int discountK = Mathf.Min(expansion.PriceK, Mathf.Max(minimumK, Mathf.CeilToInt(expansion.PriceK * percent)));
            if (discountK <= 0) return false;
            expansion.SetPrice(expansion.PriceK - discountK);
            ExpansionShop.RefreshPrice();
            _feedback.Invoke(__instance, [target, _center.GetValue(target), discountK]);
            ChargingFeature.LogInfo($"Shopkeeper discounted an expansion battery by {discountK}K to {expansion.PriceK}K.");
        }
        catch (Exception exception) { ChargingFeature.Warn("Shopkeeper discount failed: " + exception.GetBaseException().Message); }
        return false;
    }

    /// <summary>
    /// Yields null outside the shop, when the network session is not usable, or when the object is
    /// not an expansion for sale.
    /// </summary>
    static ExpansionItem GetExpansion(Component target) => target != null && ChargingFeature.Shop() && NetworkSession.Usable && target.TryGetComponent<ExpansionItem>(out var expansion) && expansion.ForSale ? expansion : null;
}
