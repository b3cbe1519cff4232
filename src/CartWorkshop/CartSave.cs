/*
 * Keeps per-cart upgrade levels in memory, keyed by cart id, and stores them next to the game's
 * own save files. Install hooks the game's save, load, new-save and progress-reset methods as
 * postfixes, so this data is written, read and cleared at the same moments as the game's state.
 * Each file is named by a hash of the save name and stamped with the run checkpoint. A load whose
 * checkpoint differs is discarded, which leaves every cart without upgrades.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using static CartWorkshop.Plugin;

namespace CartWorkshop;

/// <summary>
/// A mutable per-cart record; Save does not write the percent fields, so after a load they keep
/// their default of zero.
/// </summary>
internal sealed class CartUpgrades
{
    internal int Compression;
    internal int StaminaLevel;
    internal int WeightLevel;
    internal float WeightReductionPercent;
    internal bool Pocket;
    internal float CompressionPercent;
    internal float StandingBonusPercent;
    internal float CrouchBonusPercent;
    internal bool Stamina => StaminaLevel > 0;
}

internal static class CartSave
{
    private static readonly Dictionary<string, CartUpgrades> Levels =
        new(StringComparer.Ordinal);
    private static FieldInfo _saveName, _saveReady;
    private static MethodInfo _checkpoint;
    /// <summary>
    /// Incremented on every Reset, including the one at the start of each Load, so a changed value
    /// means all entries were replaced.
    /// </summary>
    internal static int Generation { get; private set; }

    internal static void Install(Harmony harmony)
    {
        var saves = GameType("StatsManager");
        _saveName = Field(saves, "saveFileCurrent");
        _saveReady = Field(saves, "saveFileReady");
        _checkpoint = Method(saves, "GetRunStatSaveLevel");
        Postfix(saves, "SaveGame", "Save", typeof(string));
        Postfix(saves, "LoadGame", "Load", typeof(string), typeof(List<string>));
        Postfix(saves, "SaveFileCreate", "Reset", typeof(string), typeof(bool));
        Postfix(GameType("RunManager"), "ResetProgress", "Reset");
        void Postfix(Type type, string original, string postfix, params Type[] args) =>
            harmony.Patch(Method(type, original, args), postfix:
                new HarmonyMethod(typeof(CartSave), postfix));
    }

    /// <summary>
    /// Creates and stores a default record on a miss, so callers get the shared instance and any
    /// change to it is kept without storing it again.
    /// </summary>
    internal static CartUpgrades Get(string id)
    {
        if (!Levels.TryGetValue(id, out var upgrades))
            Levels.Add(id, upgrades = new CartUpgrades());
        return upgrades;
    }

    /// <summary>
    /// Uses an ordinal prefix match, so an empty prefix counts every cart with the pocket upgrade.
    /// </summary>
    internal static int CountPocketUpgrades(string idPrefix)
    {
        var count = 0;
        foreach (var pair in Levels)
            if (pair.Value.Pocket && pair.Key.StartsWith(idPrefix, StringComparison.Ordinal))
                count++;
        return count;
    }

    private static void Reset()
    {
        Levels.Clear();
        Generation++;
    }

    private static void Save(object __instance, string __0)
    {
        // Only the authority writes, and a blank save name is ignored.
        if (!Authority() || string.IsNullOrWhiteSpace(__0))
            return;
        // Any failure is logged rather than thrown, so the game's own save still completes.
        try
        {
            var path = SavePath(__0);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var root = new XElement("cartWorkshop",
                new XAttribute("version", 1),
                new XAttribute("checkpoint", (int)_checkpoint.Invoke(__instance, null)));
            foreach (var pair in Levels)
            {
                var upgrades = pair.Value;
                // Carts with no upgrade are left out; after a load, Get recreates them as defaults
                // anyway.
                if (upgrades.Compression <= 0 && !upgrades.Stamina
                    && !upgrades.Pocket && upgrades.WeightLevel <= 0)
                    continue;
                root.Add(new XElement("cart",
                    new XAttribute("id", pair.Key),
                    new XAttribute("modules", upgrades.Compression),
                    new XAttribute("staminaLevel", upgrades.StaminaLevel),
                    new XAttribute("pocket", upgrades.Pocket),
                    new XAttribute("weightLevel", upgrades.WeightLevel)));
            }

            // Writes to a temporary file and then swaps it in, so a write that fails partway
            // leaves the previous file intact.
            var temporary = path + ".tmp";
            root.Save(temporary);
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }
        catch (Exception ex) { Warn("Cart Workshop save failed: " + ex.GetBaseException().Message); }
    }

    private static void Load(object __instance, string __0)
    {
        // Acts only when the game reports the save as ready and the loaded name matches the
        // current one.
        if (!Authority() || string.IsNullOrWhiteSpace(__0) || _saveReady.GetValue(__instance) is not true
            || _saveName.GetValue(__instance) as string != __0)
            return;
        // Clears everything before reading, so a missing file, a mismatched checkpoint or an error
        // all leave no upgrades.
        Reset();
        try
        {
            var path = SavePath(__0);
            if (!File.Exists(path))
                return;
            var root = XElement.Load(path);
            // For example, a file saved at checkpoint 3 is rejected if the game reports 4 when
            // loading.
            if ((int?)root.Attribute("version") != 1
                || (int?)root.Attribute("checkpoint") != (int)_checkpoint.Invoke(__instance, null))
            {
                Warn("Cart Workshop state does not match the loaded checkpoint.");
                return;
            }
            foreach (var saved in root.Elements("cart"))
            {
                var id = (string)saved.Attribute("id");
                var modules = (int?)saved.Attribute("modules") ?? 0;
                // Blank ids are skipped and negative values are clamped to 0; a file with only the
                // older boolean stamina attribute maps true to level 1; for duplicate ids the last
                // entry wins.
                if (!string.IsNullOrWhiteSpace(id))
                    Levels[id] = new CartUpgrades
                    {
                        Compression = Math.Max(0, modules),
                        WeightLevel = Math.Max(0, (int?)saved.Attribute("weightLevel") ?? 0),
                        StaminaLevel = Math.Max(0, (int?)saved.Attribute("staminaLevel")
                            ?? ((bool?)saved.Attribute("stamina") == true ? 1 : 0)),
                        Pocket = (bool?)saved.Attribute("pocket") ?? false
                    };
            }
        }
        catch (Exception ex)
        {
            // A malformed attribute value makes its cast throw, which also discards any carts
            // already read.
            Levels.Clear();
            Warn("Cart Workshop load failed: " + ex.GetBaseException().Message);
        }
    }

    private static string SavePath(string save)
    {
        using var sha = SHA256.Create();
        // Builds the uppercase hex SHA-256 of the UTF-8 save name, 64 characters long, so any save
        // name becomes a valid file name under the BepInEx config folder.
        var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(save))).Replace("-", "");
        return Path.Combine(Paths.ConfigPath, "CartWorkshop", hash + ".xml");
    }
}
