/*
 * Reflection handles resolved in each Install feed both the Harmony patches and the per-frame UI,
 * so Install must run before any of them executes. CartAssist rewrites two native stamina-recovery
 * methods so that each rate passes through a scaling helper. That helper looks up the held cart's
 * CartUpgrades and picks the standing or crouching bonus. The same held-object lookup drives the
 * item name pushed into the native info box and the on-screen readout. CartFacing adds a step
 * after the cart's physics update that steers its yaw toward a single grabber, but only when
 * Plugin.Authority() holds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CartChargingStation;
using HarmonyLib;
using UnityEngine;

namespace CartWorkshop;

// Scales native stamina recovery while a cart is held, names held expansion items in the native item info box and
// draws the held cart's upgrade readout.
internal sealed partial class CartAssist : MonoBehaviour
{
  private static Type _cart = null!;
  private static FieldInfo _grabber = null!, _grabbed = null!, _held = null!, _player = null!, _avatar = null!;
  private static FieldInfo _crouching = null!, _crawling = null!, _baseRecharge = null!, _crouchRecharge = null!;

  private static FieldInfo _localization = null!, _activeLocale = null!, _localeReference = null!;
  /// <summary>
  /// Nullable because the locale types may not expose these properties; IsJapanese then reports
  /// false.
  /// </summary>
  private static PropertyInfo? _localeIdentifier, _localeCode;
  private static FieldInfo _itemInfoUi = null!;
  private static MethodInfo _showItemInfo = null!;
  private static bool _loggedStanding, _loggedCrouching;

  /// <summary>
  /// Harmony runs transpilers during Patch, and they read _baseRecharge and _crouchRecharge, so
  /// those fields must be assigned before the Patch calls below.
  /// </summary>
  internal static void Install(Harmony harmony)
  {
    Type player = Plugin.GameType("PlayerController"), avatar = Plugin.GameType("PlayerAvatar"), grabber = Plugin.GameType("PhysGrabber");
    _cart = Plugin.GameType("PhysGrabCart");
    _player = Plugin.Field(avatar, "instance");
    _avatar = Plugin.Field(player, "playerAvatarScript");
    _grabber = Plugin.Field(avatar, "physGrabber");
    _crouching = Plugin.Field(avatar, "isCrouching");
    _crawling = Plugin.Field(avatar, "isCrawling");
    _grabbed = Plugin.Field(grabber, "grabbed");
    _held = Plugin.Field(grabber, "grabbedPhysGrabObject");
    _baseRecharge = Plugin.Field(player, "sprintRechargeAmount");
    _crouchRecharge = Plugin.Field(avatar, "upgradeCrouchRest");
    Type localization = Plugin.GameType("LocalizationManager");
    _localization = Plugin.Field(localization, "instance");
    _activeLocale = Plugin.Field(localization, "ActiveLocale");
    _localeReference = Plugin.Field(_activeLocale.FieldType, "LocaleReference");
    _localeIdentifier = AccessTools.Property(_localeReference.FieldType, "Identifier");
    // Code is looked up only when Identifier was found, since its declaring type comes from that
    // property.
    _localeCode = _localeIdentifier == null ? null : AccessTools.Property(_localeIdentifier.PropertyType, "Code");
    Type info = Plugin.GameType("ItemInfoUI");
    _itemInfoUi = Plugin.Field(info, "instance");
    _showItemInfo = Plugin.Method(info, "ItemInfoText", Plugin.GameType("ItemAttributes"), typeof(string), typeof(bool));

    // Scale the native recovery rates, not speed.
    harmony.Patch(Plugin.Method(player, "Update"), transpiler: new HarmonyMethod(typeof(CartAssist), nameof(StandingRecharge)));
    harmony.Patch(Plugin.Method(avatar, "CrouchRestUpgrade"), transpiler: new HarmonyMethod(typeof(CartAssist), nameof(CrouchRecharge)));
    // Attaching the component to the plugin's object is what makes LateUpdate and OnGUI run.
    Plugin.Instance.gameObject.AddComponent<CartAssist>();
  }

  private static IEnumerable<CodeInstruction> StandingRecharge(IEnumerable<CodeInstruction> code) =>
    InsertMultiplier(code, _baseRecharge, false, nameof(ScaleStanding));

  private static IEnumerable<CodeInstruction> CrouchRecharge(IEnumerable<CodeInstruction> code) =>
    InsertMultiplier(code, _crouchRecharge, true, nameof(ScaleCrouch));

  /// <summary>
  /// Patches only the first load of the field. Without afterAdd, the helper call goes right after
  /// that load, so the loaded rate is on the stack and ldarg_0 supplies the patched instance:
  /// helper(rate, this) replaces it. With afterAdd, the call goes after the first following Add,
  /// and only if a literal 1f precedes that Add, so a sequence like field, 1f, add has the whole
  /// sum scaled. Any mismatch leaves the method unchanged and logs a warning.
  /// </summary>
  private static IEnumerable<CodeInstruction> InsertMultiplier(IEnumerable<CodeInstruction> code, FieldInfo field, bool afterAdd, string helper)
  {
    List<CodeInstruction> list = new(code);
    for (int i = 0; i < list.Count; i++)
    {
      if (!list[i].LoadsField(field))
        continue;

      int insertAt = i;
      if (afterAdd)
      {
        insertAt = list.FindIndex(i + 1, instruction => instruction.opcode == OpCodes.Add);
        // FindIndex returns -1 when no Add follows, and the check against 2 rejects that too.
        if (insertAt < 2 || list[insertAt - 1].opcode != OpCodes.Ldc_R4 || !Equals(list[insertAt - 1].operand, 1f))
          break;
      }

      list.InsertRange(insertAt + 1,
      [
        new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CartAssist), helper)),
      ]);
      return list;
    }

    Plugin.Warn("Could not find the native stamina recovery rate for " + helper + ".");
    return list;
  }

  /// <summary>
  /// The instance here is the PlayerController, so the avatar is read from it. Crouching or
  /// crawling selects the crouch bonus, and without a held cart whose Stamina flag is set the rate
  /// comes back untouched.
  /// </summary>
  private static float ScaleStanding(float rate, Component controller)
  {
    if (_avatar.GetValue(controller) is not Component avatar || HeldStatus(avatar) is not { Stamina: true } status)
      return rate;
    bool crouched = _crouching.GetValue(avatar) is bool c && c || _crawling.GetValue(avatar) is bool r && r;
    return ApplyBonus(rate, crouched ? status.CrouchBonusPercent : status.StandingBonusPercent, crouched);
  }

  /// <summary>
  /// Unlike ScaleStanding this reads the crouch bonus whether or not Stamina is set, and uses 0
  /// when no cart is held.
  /// </summary>
  private static float ScaleCrouch(float rate, Component avatar) =>
    ApplyBonus(rate, HeldStatus(avatar)?.CrouchBonusPercent ?? 0f, true);

  /// <summary>
  /// For example, rate 10 with bonus 25 gives 10 × 1.25 = 12.5, and a negative bonus lowers the
  /// rate.
  /// </summary>
  internal static float WithBonus(float rate, float bonus) => rate * (1f + bonus / 100f);
  private static Component? HeldCart(Component avatar)
  {
    // Outside a mission or preparation phase, or without a usable session, no cart counts as held.
    if ((!Plugin.Mission() && !Plugin.Preparation()) || !NetworkSession.Usable)
      return null;
    Component? held = HeldObject(avatar);
    return held == null ? null : held.GetComponent(_cart);
  }

  private static Component? HeldObject(Component avatar)
  {
    // The grabbed flag must be exactly a boxed true, and an unreadable or destroyed grabber yields
    // null.
    if (avatar == null || _grabber.GetValue(avatar) is not Component grabber || grabber == null || _grabbed.GetValue(grabber) is not true)
      return null;
    Component? held = _held.GetValue(grabber) as Component;
    // The Unity equality check turns a destroyed object into a real null, so callers can use is
    // null and ?. safely.
    return held == null ? null : held;
  }
  private static CartUpgrades? HeldStatus(Component avatar) { Component? cart = HeldCart(avatar); return cart is null ? null : Compressor.Status(cart); }

  private static bool IsJapanese()
  {
    if (_localization.GetValue(null) is not Component manager || manager == null || _activeLocale.GetValue(manager) is not UnityEngine.Object locale || locale == null ||
        _localeReference.GetValue(locale) is not UnityEngine.Object reference || reference == null || _localeIdentifier?.GetValue(reference) is not { } identifier ||
        _localeCode?.GetValue(identifier) is not string code)
      return false;
    // Matches both a bare "ja" and regional forms such as "ja-JP", ignoring case.
    return code.Equals("ja", StringComparison.OrdinalIgnoreCase) || code.StartsWith("ja-", StringComparison.OrdinalIgnoreCase);
  }

  private static string ItemName(UpgradeKind kind, bool japanese) => kind switch
  {
    UpgradeKind.Battery => japanese ? "増設バッテリーパック" : "Auxiliary Battery Pack",
    UpgradeKind.Compression => japanese ? "積荷コンプレッサー" : "Cargo Compressor",
    UpgradeKind.Stamina => japanese ? "牽引アシストユニット" : "Tow Assist Unit",
    UpgradeKind.Pocket => japanese ? "携帯収納ユニット" : "Portable Storage Unit",
    UpgradeKind.Weight => japanese ? "積荷軽量化モジュール" : "Cargo Lightening Module",
    _ => WorkshopShop.Label(kind),
  };

  // While the cursor is hidden, show the held expansion's name in the native item info box.
  private void LateUpdate()
  {
    if (Cursor.visible || !NetworkSession.Usable) return;
    // Runs for any held ExpansionItem, including ones for sale. The item-attributes argument is
    // null, and the custom name is sent again every frame while the item stays held.
    if (HeldObject(_player.GetValue(null) as Component) is { } heldItem && heldItem.TryGetComponent<ExpansionItem>(out ExpansionItem item) && _itemInfoUi.GetValue(null) is Component ui && ui != null)
      _showItemInfo.Invoke(ui, [null, ItemName(item.Kind, IsJapanese()), false]);
  }

  // Draw the held cart's upgrade readout only while the game cursor is hidden.
  private void OnGUI()
  {
    // OnGUI fires several times per frame (layout, input), so drawing only on Repaint avoids
    // duplicate work.
    if (Event.current.type != EventType.Repaint || Cursor.visible || !NetworkSession.Usable) return;
    Component? avatar = _player.GetValue(null) as Component;
    // Scales from a 1080-pixel baseline: 720 gives 0.667, clamped to 0.7, and 2160 gives 2.
    float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
    Component? cartObject = HeldCart(avatar);
    // Needs both checks: is null catches a real null, and == null catches a destroyed Unity
    // component.
    if (cartObject is null || cartObject == null) return;

    CartUpgrades status = Compressor.Status(cartObject);
    if (status == null) return;

    const float width = 291f;
    const float height = 142f;
    // Anchored 24 scaled pixels from the right edge. At scale 1 on a 1920-wide screen that is x =
    // 1605, y = 150, and the box is 291 × 142.
    Rect box = new(Screen.width - (width + 24f) * scale, 150f * scale, width * scale, height * scale);

    // An empty GUIContent box paints the background while the labels supply the rows.
    GUI.Box(box, GUIContent.none);
    GUIStyle style = new(GUI.skin.label) { fontSize = Mathf.RoundToInt(15f * scale) };
    float y = box.y + 6f * scale;
    // Each row moves down 21 px while labels are 23 px tall, so neighbours overlap slightly. Six
    // rows end near 132 px, inside the 142 px box.
    void Row(string text)
    {
      GUI.Label(new Rect(box.x + 10f * scale, y, box.width - 20f * scale, 23f * scale), text, style);
      y += 21f * scale;
    }

    Row("Cart upgrades");
    // The charge row appears only when the cart has a CartReadout that returns a battery, so the
    // box holds five or six rows.
    if (cartObject.TryGetComponent(out CartReadout readout) &&
        readout.BatteryForDisplay() is { } upgradeBattery)
      Row(FormattableString.Invariant($"Charge  {upgradeBattery.Charge:F2}/{upgradeBattery.Capacity:F2}"));
    // The "0.##" format prints at most two decimals and drops trailing zeros.
    Row(FormattableString.Invariant($"Compression  Lv{status.Compression}  ({status.CompressionPercent:0.##}%)"));
    Row(FormattableString.Invariant($"Cargo weight  Lv{status.WeightLevel}  (-{status.WeightReductionPercent:0.##}%)"));

    Row(status.Stamina
      ? FormattableString.Invariant($"Stamina Lv{status.StaminaLevel}  +{status.StandingBonusPercent:0.##}% stand / +{status.CrouchBonusPercent:0.##}% crouch")
      : "Stamina  —");
    Row(status.Pocket ? "Pocket  Enabled (empty cart only)" : "Pocket  —");
  }
}

// Turn a freely moving cart held by a single grabber toward that grabber's position.
internal static class CartFacing
{
  private static FieldInfo _handle = null!, _grabPoint = null!, _cargo = null!, _body = null!;
  private static FieldInfo _area = null!, _areaGrabbers = null!, _avatar = null!;

  internal static void Install(Harmony harmony)
  {
    Type cart = Plugin.GameType("PhysGrabCart");
    _handle = Plugin.Field(cart, "handlePoint");
    _grabPoint = Plugin.Field(cart, "cartGrabPoint");
    _cargo = Plugin.Field(cart, "inCart");
    _body = Plugin.Field(cart, "rb");
    _area = Plugin.Field(cart, "physGrabObjectGrabArea");
    _areaGrabbers = Plugin.Field(Plugin.GameType("PhysGrabObjectGrabArea"), "listOfAllGrabbers");
    _avatar = Plugin.Field(Plugin.GameType("PhysGrabber"), "playerAvatar");
    harmony.Patch(Plugin.Method(cart, "FixedUpdate"),
      postfix: new HarmonyMethod(typeof(CartFacing), nameof(FaceHolder)));
  }

  /// <summary>
  /// Kinematic or stowed carts and peers without authority are skipped, so angular velocity is only
  /// written where this side drives the body's physics.
  /// </summary>
  private static void FaceHolder(Component __instance)
  {
    if (!Plugin.Authority() || CartPocket.IsStowed(__instance.gameObject) || _body.GetValue(__instance) is not Rigidbody body || body == null || body.isKinematic)
      return;

    // Only act for a single grabber. Its avatar position is the pivot.
    if (_area.GetValue(__instance) is not Component area || area == null ||
        _areaGrabbers.GetValue(area) is not System.Collections.IList { Count: 1 } grabbers ||
        grabbers[0] is not Component grabber || grabber == null ||
        _avatar.GetValue(grabber) is not Component avatar || avatar == null ||
        _cargo.GetValue(__instance) is not Transform cargo || cargo == null)
      return;

    Transform? handle = _handle.GetValue(__instance) as Transform;
    // Falls back to the grab point when the cart has no handle point.
    if (handle == null) handle = _grabPoint.GetValue(__instance) as Transform;
    if (handle == null) return;
    // Uses the world-space centre of the cargo BoxCollider when one exists, otherwise the cargo
    // transform's position.
    Vector3 cargoCenter = cargo.TryGetComponent(out BoxCollider cargoBox) ? cargo.TransformPoint(cargoBox.center) : cargo.position;
    Vector3 grabbed = handle.position - cargoCenter, holder = avatar.transform.position - cargoCenter;
    grabbed.y = holder.y = 0f; // Compare on the horizontal plane only.
    // The thresholds are squared lengths: 0.0025 is 5 cm for the handle and 0.04 is 20 cm for the
    // holder.
    if (grabbed.sqrMagnitude < 0.0025f || holder.sqrMagnitude < 0.04f) return; // No ill-defined angle for near-zero vectors.

    // Replace only the yaw component of the angular velocity, capped.
    float angle = Vector3.SignedAngle(grabbed, holder, Vector3.up);
    Vector3 angular = body.angularVelocity;
    // Gain of 3 per radian: a 30° error gives about 1.57 rad/s, and 60° gives 3.14, which is
    // capped at 2.5. The sign follows the turn from the handle direction to the holder about world
    // up.
    angular.y = Mathf.Clamp(angle * Mathf.Deg2Rad * 3f, -2.5f, 2.5f);
    body.angularVelocity = angular;
  }
}
