/*
 * Keeps the shop's callbacks in static fields and decides which held objects count as installable
 * modules. Register stores the price and test-count callbacks and the offered kinds, and
 * Unregister clears them along with IsStowed and PocketStockLimit. A module is any object whose
 * ExpansionItem is not for sale and is not a Battery. Installing needs CanUse and then the result
 * of that component's Consume call.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CartChargingStation;

// A module kind comes from the object's ExpansionItem component. Ordinary props simply return false.
public static class WorkshopShop
{
  internal static Func<UpgradeKind, int> TestCount = null!;
  internal static Func<UpgradeKind, int> PriceK = null!;
  internal static UpgradeKind[] Upgrades = [];
  internal static Func<GameObject, bool> IsStowed = null!;
  internal static Func<int> PocketStockLimit = null!;
  /// <summary>
  /// Becomes false as soon as Unregister nulls PriceK, whatever the network state.
  /// </summary>
  public static bool CanUse => PriceK is not null && NetworkSession.CanAct;

  // Compression routes its single price and test callbacks through the registrar's lambdas.
  public static void RegisterCompression(Func<int> priceK, Func<int> testCount) =>
    Register(_ => priceK(), _ => testCount(), UpgradeKind.Compression);
  public static void UnregisterCompression() => Unregister();

  public static bool IsCompressionModule(GameObject item) => TryGetModule(item, out UpgradeKind kind) && kind == UpgradeKind.Compression;

  // Install only a Compression module while the shop can be used.
  public static bool TryInstallCompressionModule(GameObject item) => IsCompressionModule(item) && TryInstallModule(item);

  internal static void Register(Func<UpgradeKind, int> price, Func<UpgradeKind, int> tests, params UpgradeKind[] upgrades)
  {
    PriceK = price;
    TestCount = tests;
    Upgrades = upgrades;
  }

  /// <summary>
  /// Also clears IsStowed and PocketStockLimit, which Register never sets, so those must be
  /// assigned again separately after the next Register.
  /// </summary>
  internal static void Unregister()
  {
    PriceK = null!;
    TestCount = null!;
    Upgrades = [];
    IsStowed = null!;
    PocketStockLimit = null!;
  }

  internal static bool TryGetModule(GameObject item, out UpgradeKind kind)
  {
    // For-sale and Battery expansions are not modules, so TryInstallModule can never consume them.
    if (item.TryGetComponent(out ExpansionItem expansion) && !expansion.ForSale && expansion.Kind != UpgradeKind.Battery)
    {
      kind = expansion.Kind;
      return true;
    }

    kind = default;
    return false;
  }

  /// <summary>
  /// Short-circuit order matters: Consume runs only after both checks pass, and GetComponent cannot
  /// come back empty because TryGetModule just found the component.
  /// </summary>
  internal static bool TryInstallModule(GameObject item) =>
    CanUse && TryGetModule(item, out _) && item.GetComponent<ExpansionItem>().Consume();

  public static bool IsShopItem(GameObject item) => item.TryGetComponent<ExpansionItem>(out _);
  /// <summary>
  /// Battery and any kind not listed fall through to the capacity-expansion label.
  /// </summary>
  internal static string Label(UpgradeKind kind) => kind switch
  {
    UpgradeKind.Compression => "Compression module",
    UpgradeKind.Stamina => "Stamina assist module",
    UpgradeKind.Pocket => "Pocket storage module",
    UpgradeKind.Weight => "Cargo Lightening Module",
    _ => "Cart capacity expansion",
  };
}
