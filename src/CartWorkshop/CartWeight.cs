/*
 * Lowers the rigidbody mass of selected grab objects by a per-object factor while letting the
 * game's own mass logic see the unreduced mass. A prefix on OverrideTimersTick restores the
 * original mass. A postfix running last records it again and applies the factor, so each tick
 * starts from the true mass. UpdateLoads supplies the factors and restores objects that drop out;
 * if a compatible CartFix is present, its payload total is reduced to match.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static CartWorkshop.Plugin;

namespace CartWorkshop;

internal static class CartWeight
{
    private sealed class AppliedMass
    {
        internal float Original;
        internal float Reduced;
    }

    /// <summary>
    /// Applied holds the masses last set for each object; Released is a reused scratch list,
    /// because Applied cannot be changed while it is being enumerated.
    /// </summary>
    private static readonly Dictionary<Component, AppliedMass> Applied = new();
    private static readonly List<Component> Released = new();
    /// <summary>
    /// Maps each object to the fraction of its mass it keeps; UpdateLoads stores the caller's
    /// dictionary itself rather than a copy.
    /// </summary>
    private static Dictionary<Component, float> _remaining = new();
    private static FieldInfo _rigidBody, _originalMass;

    internal static void Install(Harmony harmony)
    {
        var target = GameType("PhysGrabObject");
        _rigidBody = Field(target, "rb");
        _originalMass = Field(target, "massOriginal");
        harmony.Patch(Method(target, "OverrideTimersTick"),
            prefix: new HarmonyMethod(typeof(CartWeight), nameof(BeforeMassUpdate)),
            postfix: new HarmonyMethod(typeof(CartWeight), nameof(AfterMassUpdate)) { priority = Priority.Last });
        var payload = AccessTools.TypeByName("CartFix.Patches.CartMassOverrideScalePatch");
        var method = payload == null ? null : AccessTools.Method(payload, "PayloadMass");
        if (method != null && method.ReturnType == typeof(float))
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(CartWeight), nameof(ReducePayload)));
        else
            Warn("CartFix payload adjustment unavailable: unsupported CartFix version.");
    }

    internal static void UpdateLoads(Dictionary<Component, float> remaining)
    {
        _remaining = remaining;
        Released.Clear();
        foreach (var pair in Applied)
            if (!pair.Key || !remaining.ContainsKey(pair.Key)) Released.Add(pair.Key);
        foreach (var obsolete in Released)
        {
            BeforeMassUpdate(obsolete);
            Applied.Remove(obsolete);
        }
    }

    private static void BeforeMassUpdate(Component __instance)
    {
        // Restores the mass only if it still equals the value written here, so a mass set
        // meanwhile by other code is left alone.
        if (__instance != null && Applied.TryGetValue(__instance, out var state)
            && _rigidBody.GetValue(__instance) is Rigidbody body && body
            && Mathf.Approximately(body.mass, state.Reduced))
            body.mass = state.Original;
    }

    private static void AfterMassUpdate(Component __instance)
    {
        if (!_remaining.TryGetValue(__instance, out var factor)
            || _rigidBody.GetValue(__instance) is not Rigidbody body
            || !body || body.isKinematic)
            return;
        if (!Applied.TryGetValue(__instance, out var state))
        {
            state = new AppliedMass();
            Applied.Add(__instance, state);
        }
        state.Original = body.mass;
        // Example: mass 2 with factor 0.25 gives 0.5; on the next tick the prefix sees 0.5,
        // restores 2, and the postfix reduces it again. The floor keeps the mass above zero when
        // the factor is 0.
        state.Reduced = Mathf.Max(0.0001f, state.Original * factor);
        body.mass = state.Reduced;
    }

    private static void ReducePayload(IList __0, ref float __result)
    {
        if (__0 == null || _remaining.Count == 0) return;
        foreach (var item in __0)
        {
            if (item is not Component grab || !grab || !_remaining.TryGetValue(grab, out var factor)
                || _rigidBody.GetValue(grab) is not Rigidbody body || !body)
                continue;
            // The removed share uses massOriginal when it is positive, otherwise the recorded
            // original, otherwise the current mass; for example, 4 with factor 0.25 subtracts 3.
            // The total is then kept from going below zero.
            var original = _originalMass.GetValue(grab) is float serverMass && serverMass > 0f
                ? serverMass
                : Applied.TryGetValue(grab, out var state) ? state.Original : body.mass;
            __result -= original * (1f - factor);
        }
        __result = Mathf.Max(0f, __result);
    }
}
