using System.Collections.Generic;
using BepInEx.Configuration;
using CartChargingStation;
using HarmonyLib;
using UnityEngine;

namespace CartWorkshop;

/// <summary>
/// Cart upgrade settings. Values are read from their entries on every use, so a changed setting
/// applies at once.
/// </summary>
internal static class Settings
{
    private static readonly UpgradeKind[] Modules =
        { UpgradeKind.Compression, UpgradeKind.Stamina, UpgradeKind.Pocket, UpgradeKind.Weight };
    private static readonly Dictionary<UpgradeKind, ConfigEntry<int>> Prices = new();
    private static readonly Dictionary<UpgradeKind, ConfigEntry<int>> Tests = new();
    /// <summary>
    /// Old places of moved keys, dropped from the file by RemoveMovedKeys.
    /// </summary>
    private static readonly List<ConfigDefinition> MovedKeys = new();
    private static ConfigEntry<float> _percentPerModule = null!, _maxPercent = null!;
    private static ConfigEntry<float> _standingBonus = null!, _crouchBonus = null!, _weightReduction = null!;
    private static ConfigEntry<float> _compressSeconds = null!, _restoreSeconds = null!;
    private static ConfigEntry<bool> _compressItems = null!, _keepValuables = null!;

    internal static float StandingBonus => _standingBonus.Value;
    internal static float CrouchBonus => _crouchBonus.Value;
    internal static float WeightReduction => _weightReduction.Value;
    internal static bool KeepValuablesCompressed => _keepValuables.Value;
    internal static float CompressSeconds => _compressSeconds.Value;
    internal static float RestoreSeconds => _restoreSeconds.Value;

    internal static void Bind(ConfigFile config)
    {
        MovedKeys.Clear();
        _percentPerModule = config.Bind("Compression", "PercentPerModule", 20f, new ConfigDescription(
            "Cargo size reduction per compression module, in percent.", new AcceptableValueRange<float>(0f, 100f)));
        _maxPercent = config.Bind("Compression", "MaxPercent", 60f, new ConfigDescription(
            "Largest cargo size reduction of one cart, in percent.", new AcceptableValueRange<float>(0f, 95f)));
        _compressItems = config.Bind("Compression", "CompressItems", true,
            "Compress items as well as valuables.");
        _keepValuables = config.Bind("Compression", "KeepValuablesCompressed", false,
            "Valuables stay compressed after they leave the cart.");
        _compressSeconds = config.Bind("Compression", "CompressSeconds", 1f, new ConfigDescription(
            "Seconds cargo takes to shrink.", new AcceptableValueRange<float>(0.05f, 30f)));
        _restoreSeconds = config.Bind("Compression", "RestoreSeconds", 1f, new ConfigDescription(
            "Seconds cargo takes to grow back.", new AcceptableValueRange<float>(0.05f, 30f)));
        _standingBonus = config.Bind("Stamina", "StandingBonus", 25f, new ConfigDescription(
            "Stamina recovery bonus per stamina level while standing, in percent.", new AcceptableValueRange<float>(0f, 500f)));
        _crouchBonus = config.Bind("Stamina", "CrouchBonus", 50f, new ConfigDescription(
            "Stamina recovery bonus per stamina level while crouching or crawling, in percent.", new AcceptableValueRange<float>(0f, 500f)));
        _weightReduction = config.Bind("Weight", "ReductionPerModule", 20f, new ConfigDescription(
            "Cargo weight reduction per weight module, in percent.", new AcceptableValueRange<float>(0f, 99f)));
        foreach (var kind in Modules)
            Prices[kind] = BindPrice(config, kind + "PriceK", kind.ToString(), 60,
                $"Price per {WorkshopShop.Label(kind)} in thousands.");
    }

    /// <summary>
    /// Binds the free test modules of each kind, placed in the truck during a mission.
    /// </summary>
    internal static void BindTesting(ConfigFile config)
    {
        foreach (var kind in Modules)
            Tests[kind] = config.Bind("Testing", kind + "Modules", 0, new ConfigDescription(
                $"Free {WorkshopShop.Label(kind)} items placed in the truck during a mission.", new AcceptableValueRange<int>(0, 10)));
    }

    internal static int ModulePrice(UpgradeKind kind) => Prices[kind].Value;

    internal static int TestCount(UpgradeKind kind) => Tests[kind].Value;

    /// <summary>
    /// A price in thousands at [section] key, moved from [Shop] key.
    /// </summary>
    internal static ConfigEntry<int> BindPrice(ConfigFile config, string key, string section, int fallback, string description) =>
        Move(config, "Shop", key, section, key, fallback,
            new ConfigDescription(description, new AcceptableValueRange<int>(0, 1000)));

    /// <summary>
    /// Binds the entry at its new place. Where the file has no value there yet, a value still at the
    /// old place is taken. The old key is remembered for RemoveMovedKeys.
    /// </summary>
    internal static ConfigEntry<T> Move<T>(ConfigFile config, string fromSection, string fromKey, string toSection,
        string toKey, T fallback, ConfigDescription description)
    {
        var orphans = Orphans(config);
        var old = new ConfigDefinition(fromSection, fromKey);
        // Bind consumes a value the file holds at the new place, so it is looked up first.
        var placed = orphans.ContainsKey(new ConfigDefinition(toSection, toKey));
        var entry = config.Bind(toSection, toKey, fallback, description);
        if (orphans.TryGetValue(old, out var value))
        {
            if (!placed)
                entry.SetSerializedValue(value);
            MovedKeys.Add(old);
        }
        return entry;
    }

    internal static void RemoveMovedKeys(ConfigFile config)
    {
        var orphans = Orphans(config);
        foreach (var old in MovedKeys)
            orphans.Remove(old);
        MovedKeys.Clear();
    }

    /// <summary>
    /// The compression percent of a cart at that level: PercentPerModule per module, capped at
    /// MaxPercent.
    /// </summary>
    internal static float GlobalPercent(int level) => Mathf.Min(_maxPercent.Value, level * _percentPerModule.Value);

    /// <summary>
    /// Items other than valuables are compressed only with CompressItems.
    /// </summary>
    internal static float CompressionPercent(bool valuable, int level) =>
        valuable || _compressItems.Value ? GlobalPercent(level) : 0f;

    private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config) =>
        (Dictionary<ConfigDefinition, string>)AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(config, null);
}
