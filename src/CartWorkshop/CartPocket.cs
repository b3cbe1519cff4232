/*
 * Turns a cart into an item that can be stowed in an inventory slot by giving it the game's
 * equippable component and gating that component's equip requests. Install resolves the game types
 * and fields by reflection and patches the equip entry points with AllowEquip. It also adds two
 * transpilers that keep inventory code working when a cart's attributes lack an id or an icon.
 * Install must run before Enable or IsStowed, since both read the fields it resolves. Enable
 * attaches one CartPocket per cart. On the authority, each instance then logs a state snapshot
 * before, during and after a stow, and compares the first with the last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using static CartWorkshop.Plugin;

namespace CartWorkshop;

internal sealed class CartPocket : MonoBehaviour
{
    /// <summary>
    /// These are resolved once in Install, and every static member below depends on them being set.
    /// </summary>
    private static Type _cart, _equip, _grabbable, _attributes;
    private static FieldInfo _basket, _cartEquip, _attributesEquip, _icon, _id;
    private static FieldInfo _equipped, _equipping, _unequipping;
    private static Sprite _cartIcon;

    /// <summary>
    /// _body is the cart component passed to Enable, and _wrapper is the equippable found on it or
    /// added to it.
    /// </summary>
    private Component _body, _wrapper;
    /// <summary>
    /// Holds the snapshot taken before a stow and also marks that a stow cycle is open; null means
    /// no cycle is open.
    /// </summary>
    private string _before;
    private bool _loggedStored, _wasStowing;

    internal static void Install(Harmony harmony)
    {
        _cart = GameType("PhysGrabCart");
        _equip = GameType("ItemEquippable");
        _grabbable = GameType("PhysGrabObject");
        _attributes = GameType("ItemAttributes");
        _basket = Field(_cart, "inCart");
        _cartEquip = Field(_cart, "itemEquippable");
        _attributesEquip = Field(_attributes, "itemEquippable");
        _icon = Field(_attributes, "icon");
        _id = Field(_attributes, "instanceName");
        _equipped = Field(_equip, "isEquipped");
        _equipping = Field(_equip, "isEquipping");
        _unequipping = Field(_equip, "isUnequipping");

        // When the prefix returns false the original method is skipped, so a cart that fails
        // AllowEquip is refused both on the local request and on the networked RPC.
        harmony.Patch(Method(_equip, "RequestEquip", typeof(int), typeof(int)),
            new HarmonyMethod(typeof(CartPocket), nameof(AllowEquip)));
        var infoType = GameType("Photon.Pun.PhotonMessageInfo");
        harmony.Patch(Method(_equip, "RPC_RequestEquip", typeof(int), typeof(int), infoType),
            new HarmonyMethod(typeof(CartPocket), nameof(AllowEquip)));
        harmony.Patch(Method(_equip, "RPC_UpdateItemState", typeof(int), typeof(int), typeof(int), infoType),
            transpiler: new HarmonyMethod(typeof(CartPocket), nameof(AllowDefaultCartId)));
        harmony.Patch(Method(GameType("InventorySpot"), "UpdateUI"),
            transpiler: new HarmonyMethod(typeof(CartPocket), nameof(AllowDefaultCartIcon)));
        CartChargingStation.WorkshopShop.IsStowed = IsStowed;
    }

    internal static void Enable(Component cart)
    {
        // Returns early for a cart that already has a pocket, so calling Enable again adds
        // nothing.
        if (cart.TryGetComponent<CartPocket>(out _))
            return;

        // Reuses an existing equippable if there is one, then points both the cart's and its
        // attributes' itemEquippable fields at it.
        var wrapper = cart.GetComponent(_equip);
        if (wrapper == null)
            wrapper = cart.gameObject.AddComponent(_equip);
        _cartEquip.SetValue(cart, wrapper);
        var attributes = cart.GetComponent(_attributes);
        if (attributes != null)
            _attributesEquip.SetValue(attributes, wrapper);
        // The equippable may have just been added, so Photon's cached list of RPC receivers is
        // rebuilt so that it can receive the equip RPCs.
        if (cart.TryGetComponent<PhotonView>(out var view))
            view.RefreshRpcMonoBehaviourCache();

        var pocket = cart.gameObject.AddComponent<CartPocket>();
        pocket._body = cart;
        pocket._wrapper = wrapper;
    }

    /// <summary>
    /// Returns true while the wrapper is equipped or in either transition, so a cart mid-stow
    /// counts as stowed; the "is true" test makes a null or non-bool value count as false.
    /// </summary>
    internal static bool IsStowed(GameObject target)
    {
        if (target.TryGetComponent<CartPocket>(out var pocket) && pocket._wrapper != null)
        {
            return _equipped.GetValue(pocket._wrapper) is true
                || _equipping.GetValue(pocket._wrapper) is true
                || _unequipping.GetValue(pocket._wrapper) is true;
        }

        return false;
    }

    private static bool AllowEquip(Component __instance)
    {
        // Objects without a CartPocket keep the game's normal behaviour.
        if (!__instance.TryGetComponent<CartPocket>(out var pocket))
            return true;
        // A missing status counts as having no pocket upgrade, so the request is refused.
        if (Compressor.Status(pocket._body)?.Pocket != true)
            return false;
        if (HasCargo(pocket._body))
        {
            Log("Cart pocket blocked: remove the cargo first.");
            return false;
        }

        // Only the authority takes a snapshot, and only when no cycle is open, so repeated
        // requests during one stow keep the first before-state.
        if (Authority() && pocket._before == null)
        {
            pocket._before = pocket.Snapshot();
            pocket._loggedStored = false;
            pocket._wasStowing = false;
            Log("Cart pocket before: " + pocket._before + ".");
        }
        return true;
    }

    private static bool HasCargo(Component cart)
    {
        // A missing or destroyed basket transform is treated as loaded, which refuses the stow.
        if (_basket.GetValue(cart) is not Transform basket || basket == null)
            return true;

        var center = basket.position;
        // OverlapBox takes half extents, so the basket's local scale serves as the full box size;
        // for example, scale (2,1,3) gives half extents (1,0.5,1.5).
        var size = basket.localScale * 0.5f;
        foreach (var collider in Physics.OverlapBox(center, size, basket.rotation,
            LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Collide))
        {
            var grabbable = collider.GetComponentInParent(_grabbable);
            // Colliders that belong to the cart itself or to its children are not counted as
            // cargo.
            if (grabbable != null && grabbable.gameObject != cart.gameObject && !grabbable.transform.IsChildOf(cart.transform))
                return true;
        }
        return false;
    }

    private static IEnumerable<CodeInstruction> AllowDefaultCartId(IEnumerable<CodeInstruction> code)
    {
        return ReplaceField(code, _id, nameof(SafeId));
    }

    private static IEnumerable<CodeInstruction> AllowDefaultCartIcon(IEnumerable<CodeInstruction> code)
    {
        return ReplaceField(code, _icon, nameof(SafeIcon));
    }

    /// <summary>
    /// Each instruction that loads the given field is changed in place into a call to the static
    /// helper. The helper's single parameter takes the same object reference that ldfld would pop
    /// and returns the value ldfld would push, so the stack stays balanced and any labels on the
    /// instruction are kept.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceField(IEnumerable<CodeInstruction> code, FieldInfo field, string helper)
    {
        var method = AccessTools.Method(typeof(CartPocket), helper);
        foreach (var instruction in code)
        {
            if (instruction.LoadsField(field))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = method;
            }
            yield return instruction;
        }
    }

    private static string SafeId(Component attributes)
    {
        // Null attributes or a null id both read as an empty string.
        return attributes == null ? "" : _id.GetValue(attributes) as string ?? "";
    }

    private static Sprite SafeIcon(Component attributes)
    {
        // A real icon is returned when present; otherwise a 16 by 16 fallback is drawn once and
        // cached in _cartIcon.
        if (attributes != null && _icon.GetValue(attributes) is Sprite icon && icon != null)
            return icon;
        if (_cartIcon == null)
        {
            var image = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var pixels = new Color32[16 * 16];
            for (var x = 0; x < 16; x++)
                for (var y = 0; y < 16; y++)
                {
                    // body marks only the outline of the rectangle x 5 to 10, y 2 to 13, and wheel
                    // marks x 2 to 3 at y 4 and 11; pixels left unset keep the default Color32,
                    // which is fully transparent.
                    var body = x is >= 5 and <= 10 && y is >= 2 and <= 13
                        && (x is 5 or 10 || y is 2 or 13);
                    var wheel = x is >= 2 and <= 3 && y is 4 or 11;
                    if (body || wheel)
                        pixels[x * 16 + y] = new Color32(200, 234, 248, 255);
                }
            image.SetPixels32(pixels);
            // Uploads the texture without mipmaps and drops the CPU copy, since the pixels never
            // change afterwards.
            image.Apply(false, true);
            _cartIcon = Sprite.Create(image, new Rect(0, 0, 16, 16), Vector2.one * 0.5f);
        }
        return _cartIcon;
    }

    private string Snapshot()
    {
        var status = Compressor.Status(_body);
        var battery = _body.TryGetComponent<CartChargingStation.CartReadout>(out var readout)
            ? readout.BatteryForDisplay()
            : null;
        // Invariant culture and the round-trip R format make the before and after strings directly
        // comparable; null parts print as empty.
        return FormattableString.Invariant($"charge={battery?.Charge:R}/{battery?.Capacity:R}, compression={status?.Compression}, stamina={status?.StaminaLevel}, pocket={status?.Pocket}, weight={status?.WeightLevel}");
    }

    private void Update()
    {
        // Runs only on the authority, and only while a cycle opened by AllowEquip is pending.
        if (!Authority() || _before == null || _wrapper == null)
            return;

        // Latches once any stow state is seen, so the closing check below cannot fire before the
        // stow has started.
        if (IsStowed(gameObject))
            _wasStowing = true;
        if (!_loggedStored && _equipped.GetValue(_wrapper) is true)
        {
            _loggedStored = true;
            Log("Cart pocket stored: " + Snapshot() + ".");
        }
        // Once stowing has been seen and all three flags are clear again, the cycle ends. The
        // after-snapshot is compared with the before-snapshot, and _before is cleared so the next
        // request opens a new cycle.
        if (_wasStowing && !IsStowed(gameObject))
        {
            var after = Snapshot();
            Log($"Cart pocket after: {after}. State preserved: {after == _before}.");
            _before = null;
        }
    }
}
