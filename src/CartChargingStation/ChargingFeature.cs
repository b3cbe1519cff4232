/*
 * Sets up a cart battery feature inside a BepInEx plugin and keeps its per-run state across game
 * saves. Initialize binds the config values, using an optional legacy config file only to supply
 * their defaults. It then resolves the game's SemiFunc predicates by reflection, resets and
 * installs RunState, installs the CartCharge, ExpansionShop and ExpansionDiscount patches, and
 * adds a NetworkSession component to the host object. RunState holds battery states keyed by
 * string id plus pending upgrade counters, and writes them to an XML file after the game saves,
 * reads them back after it loads, and clears them when a save is created or progress is reset. The
 * reflection helpers throw when a game type, field or method with the expected return type is
 * absent, so a mismatched game fails inside Initialize.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CartChargingStation
{
    internal static class ChargingFeature
    {
        private static ManualLogSource _log;
        internal static ConfigEntry<float> StartingCapacity;
        internal static ConfigEntry<float> ExpansionCapacity;
        internal static ConfigEntry<bool> TestItems;
        internal static ConfigEntry<int> Price;
        internal static ConfigEntry<int> ShopCount;
        internal static Func<bool> Mission;
        internal static Func<bool> Preparation;
        internal static Func<bool> Shop;
        internal static Func<bool> Multiplayer;
        /// <summary>
        /// True only when NetworkSession reports the session usable and the game reports a level or
        /// the lobby. It invokes the delegates set in Initialize, so reading it earlier throws a
        /// NullReferenceException.
        /// </summary>
        internal static bool Active => NetworkSession.Usable && (Mission() || Preparation());

        /// <summary>
        /// Initialize must run before the other members, because Active, LogInfo and Warn all
        /// depend on fields assigned here.
        /// </summary>
        internal static void Initialize(
            GameObject host, ConfigFile config, Harmony harmony, ManualLogSource log, string protocol = "4",
            ConfigFile legacy = null)
        {
            // Without a legacy file this returns the fallback. With one, it returns that file's
            // value for the same section and key, which then becomes the default in the new
            // config.
            T Old<T>(string section, string key, T fallback) =>
                legacy != null ? legacy.Bind(section, key, fallback).Value : fallback;

            _log = log;
            // AcceptableValueRange limits both capacities to 0.01–100 crystal units.
            StartingCapacity = config.Bind("Charge", "StartingCapacity", Old("Charge", "StartingCapacity", 1f), new ConfigDescription(
                "Initial maximum energy in crystal units.", new AcceptableValueRange<float>(0.01f, 100f)));
            ExpansionCapacity = config.Bind("Charge", "CapacityPerExpansion", Old("Charge", "CapacityPerExpansion", 0.5f), new ConfigDescription(
                "Capacity gained per expansion in crystal units.", new AcceptableValueRange<float>(0.01f, 100f)));
            // Price and stock defaults come from the legacy "Shop" section, so an older config
            // carries its values across.
            int oldPrice = Old("Shop", "PriceK", 50);
            Price = CartWorkshop.Settings.BindPrice(config, "PriceK", "Charge", oldPrice,
                "Price per battery expansion in thousands.");
            int oldCount = Old("Shop", "Stock", 10);
            var count = new ConfigDescription("Total number of cart upgrades offered per Shop.",
                new AcceptableValueRange<int>(1, 30));
            // The stock count is bound through CartWorkshop.Settings.Move, with the legacy stock
            // value as its default and a range of 1–30.
            ShopCount = CartWorkshop.Settings.Move(config, "Shop", "Stock", "Stock", "Count", oldCount, count);
            TestItems = config.Bind("Testing", "SpawnFiveExpansions", Old("Testing", "SpawnFiveExpansions", false), "Grant five free battery expansions once per run for testing.");

            Mission = Procedure("RunIsLevel");
            Preparation = Procedure("RunIsLobby");
            Shop = Procedure("RunIsShop");
            Multiplayer = Procedure("IsMultiplayer");
            // Reset runs before the save hooks are installed, so each Initialize starts from empty
            // state and moves Generation from 0 to 1.
            RunState.Reset();
            RunState.Install(harmony);
            CartCharge.Install(harmony);
            ExpansionShop.Install(harmony);
            ExpansionDiscount.Install(harmony);
            host.AddComponent<NetworkSession>().Initialize(harmony, protocol);
        }

        internal static void LogInfo(string message) => _log.LogInfo(message);
        internal static void Warn(string message) => _log.LogWarning(message);

        /// <summary>
        /// Method is called with no argument types, so it finds the parameterless overload.
        /// CreateDelegate to Func&lt;bool&gt; also requires that overload to be static.
        /// </summary>
        private static Func<bool> Procedure(string name) => (Func<bool>)Method(GameType("SemiFunc"), name, typeof(bool)).CreateDelegate(typeof(Func<bool>));

        internal static Type GameType(string name) =>
            AccessTools.TypeByName(name) ?? throw new TypeLoadException(name);
        internal static FieldInfo Field(Type type, string name) =>
            AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
        internal static MethodInfo Method(Type type, string name, Type result, params Type[] args)
        {
            MethodInfo value = AccessTools.Method(type, name, args);
            // A missing method gives a null ReturnType, which never equals result. This one check
            // therefore rejects both a missing method and a wrong return type.
            if (value?.ReturnType != result) throw new MissingMethodException(type.FullName, name);
            return value;
        }
    }

    /// <summary>
    /// A mutable battery shared by reference. Changes to a state returned by GetCart are what Save
    /// later writes. Load clamps Charge into 0..Capacity.
    /// </summary>
    internal sealed class CartBatteryState
    {
        internal float Charge;
        internal float Capacity;
        internal CartBatteryState(float charge, float capacity)
        {
            Charge = charge;
            Capacity = capacity;
        }
    }

    internal static class RunState
    {
        /// <summary>
        /// A single battery from saves that had no per-cart ids. GetCart hands it to the first cart
        /// id requested and then clears it.
        /// </summary>
        private static CartBatteryState _legacyCart;
        private static readonly Dictionary<string, CartBatteryState> Carts = new Dictionary<string, CartBatteryState>(StringComparer.Ordinal);
        /// <summary>
        /// Pending holds the battery count, and the other four counters hold one UpgradeKind each;
        /// PendingOf maps kinds to these fields.
        /// </summary>
        internal static int Pending;
        internal static int PendingCompression;
        internal static int PendingStamina;
        internal static int PendingWeight;
        internal static int PendingPocket;
        internal static bool TestGranted;
        private static FieldInfo _saveName;
        private static FieldInfo _saveReady;
        private static MethodInfo _checkpoint;
        /// <summary>
        /// Increments on every Reset, so a changed value means the run state was cleared in
        /// between.
        /// </summary>
        internal static int Generation { get; private set; }

        /// <summary>
        /// Each hook is a postfix, so it runs after the game's own save, load, new-save or reset
        /// logic. __0 in Save and Load is Harmony's name for the first argument, the save name.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Type saves = ChargingFeature.GameType("StatsManager");
            _saveName = ChargingFeature.Field(saves, "saveFileCurrent");
            _saveReady = ChargingFeature.Field(saves, "saveFileReady");
            _checkpoint = ChargingFeature.Method(saves, "GetRunStatSaveLevel", typeof(int));
            harmony.Patch(ChargingFeature.Method(saves, "SaveGame", typeof(void), typeof(string)), postfix: Hook(nameof(Save)));
            harmony.Patch(ChargingFeature.Method(saves, "LoadGame", typeof(void), typeof(string), typeof(List<string>)), postfix: Hook(nameof(Load)));
            harmony.Patch(ChargingFeature.Method(saves, "SaveFileCreate", typeof(void), typeof(string), typeof(bool)), postfix: Hook(nameof(NewSave)));
            harmony.Patch(ChargingFeature.Method(ChargingFeature.GameType("RunManager"), "ResetProgress", typeof(void)), postfix: Hook(nameof(Reset)));
        }

        /// <summary>
        /// Called by Initialize, by the ResetProgress and SaveFileCreate hooks, and at the start of
        /// Load.
        /// </summary>
        internal static void Reset()
        {
            Carts.Clear();
            _legacyCart = null;
            Pending = PendingCompression = PendingStamina = PendingWeight = PendingPocket = 0;
            TestGranted = false;
            Generation++;
        }

        /// <summary>
        /// Charge starts at the lesser of one crystal and the capacity. A capacity of 0.5 starts at
        /// 0.5, and a capacity of 3 starts at 1.
        /// </summary>
        internal static CartBatteryState NewCart() =>
            new CartBatteryState(Mathf.Min(1f, ChargingFeature.StartingCapacity.Value), ChargingFeature.StartingCapacity.Value);

        /// <summary>
        /// The first lookup of an unknown id creates and stores its state; later lookups return
        /// that same object. Only the first new id receives a leftover legacy battery.
        /// </summary>
        internal static CartBatteryState GetCart(string id)
        {
            if (!Carts.TryGetValue(id, out CartBatteryState cart))
            {
                cart = _legacyCart ?? NewCart();
                if (_legacyCart != null) ChargingFeature.LogInfo("Assigned the previous shared cart state to " + id + ".");
                _legacyCart = null;
                Carts.Add(id, cart);
            }
            return cart;
        }
        private static void NewSave() => Reset();

        /// <summary>
        /// The ref return lets callers increment the counter in place. Battery and any unlisted
        /// kind map to Pending.
        /// </summary>
        internal static ref int PendingOf(UpgradeKind kind)
        {
            switch (kind)
            {
                case UpgradeKind.Compression: return ref PendingCompression;
                case UpgradeKind.Stamina: return ref PendingStamina;
                case UpgradeKind.Pocket: return ref PendingPocket;
                case UpgradeKind.Weight: return ref PendingWeight;
                default: return ref Pending;
            }
        }

        /// <summary>
        /// Runs only in single player or on the host. It writes to a .tmp file first and then
        /// replaces or moves it over the real file, so a failed write leaves the previous file
        /// intact.
        /// </summary>
        private static void Save(object __instance, string __0)
        {
            if (!NetworkSession.CanSave || string.IsNullOrEmpty(__0)) return;
            try
            {
                string path = PathFor(__0);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                string temporary = path + ".tmp";
                // The game's run stat save level is stored as checkpoint so that Load can reject a
                // cart file from a different point in the run.
                var root = new System.Xml.Linq.XElement("cart",
                    new System.Xml.Linq.XAttribute("checkpoint", (int)_checkpoint.Invoke(__instance, null)),
                    new System.Xml.Linq.XAttribute("version", 2),
                    new System.Xml.Linq.XAttribute("pending", Pending),
                    new System.Xml.Linq.XAttribute("testGranted", TestGranted),
                    new System.Xml.Linq.XAttribute("pendingCompression", PendingCompression),
                    new System.Xml.Linq.XAttribute("pendingStamina", PendingStamina),
                    new System.Xml.Linq.XAttribute("pendingPocket", PendingPocket),
                    new System.Xml.Linq.XAttribute("pendingWeight", PendingWeight));
                foreach (KeyValuePair<string, CartBatteryState> cart in Carts)
                    root.Add(WriteBattery("battery", cart.Value, new System.Xml.Linq.XAttribute("id", cart.Key)));
                // A legacy battery that no cart has claimed yet is kept under its own element so
                // that it survives another save.
                if (_legacyCart != null) root.Add(WriteBattery("legacyBattery", _legacyCart));
                root.Save(temporary);
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temporary, path, null);
                else System.IO.File.Move(temporary, path);
            }
            catch (Exception error) { ChargingFeature.Warn("Cart save failed: " + error.GetBaseException().Message); }
        }
        /// <summary>
        /// Loads only when the game reports its save as ready and the current save name equals the
        /// one just loaded.
        /// </summary>
        private static void Load(object __instance, string __0)
        {
            if (!NetworkSession.CanSave || string.IsNullOrEmpty(__0) ||
                _saveReady.GetValue(__instance) is not bool ready || !ready ||
                !string.Equals(_saveName.GetValue(__instance) as string, __0, StringComparison.Ordinal)) return;
            // Reset happens before any file checks. A missing, mismatched or invalid file
            // therefore leaves fresh empty state rather than the previous run's.
            Reset();
            try
            {
                string path = PathFor(__0);
                if (!System.IO.File.Exists(path)) return;
                var document = System.Xml.Linq.XElement.Load(path);
                int? checkpoint = (int?)document.Attribute("checkpoint");
                // A missing checkpoint attribute reads as null, which never equals an int, so such
                // a file is rejected as a mismatch.
                if (checkpoint != (int)_checkpoint.Invoke(__instance, null))
                {
                    ChargingFeature.Warn("Cart save does not match the selected game checkpoint.");
                    return;
                }
                int pending = (int?)document.Attribute("pending") ?? 0;
                int pendingCompression = (int?)document.Attribute("pendingCompression") ?? 0;
                int pendingStamina = (int?)document.Attribute("pendingStamina") ?? 0;
                int pendingPocket = (int?)document.Attribute("pendingPocket") ?? 0;
                int pendingWeight = (int?)document.Attribute("pendingWeight") ?? 0;
                bool tested = (bool?)document.Attribute("testGranted") == true;
                if (pending < 0 || pendingCompression < 0 || pendingStamina < 0 || pendingPocket < 0 || pendingWeight < 0)
                    throw new System.IO.InvalidDataException("Invalid cart state.");
                // Files without a version attribute are treated as version 1.
                int version = (int?)document.Attribute("version") ?? 1;
                if (version != 1 && version != 2) throw new System.IO.InvalidDataException("Unsupported cart state version.");
                // All values are parsed into locals and a temporary dictionary first. Any
                // InvalidDataException is thrown before shared state is assigned, so a bad file
                // leaves only the reset state.
                var loaded = new Dictionary<string, CartBatteryState>(StringComparer.Ordinal);
                foreach (System.Xml.Linq.XElement data in document.Elements("battery"))
                {
                    string id = (string)data.Attribute("id");
                    if (string.IsNullOrWhiteSpace(id) || loaded.ContainsKey(id))
                        throw new System.IO.InvalidDataException("Missing or duplicate cart ID.");
                    loaded.Add(id, ReadBattery(data));
                }
                System.Xml.Linq.XElement legacyData = document.Element("legacyBattery");
                // Version 1 files stored charge and capacity on the root element itself, so the
                // root is read as the legacy battery.
                CartBatteryState legacy = legacyData != null ? ReadBattery(legacyData)
                    : version == 1 ? ReadBattery(document) : null;
                foreach (KeyValuePair<string, CartBatteryState> cart in loaded) Carts.Add(cart.Key, cart.Value);
                _legacyCart = legacy;
                Pending = pending; PendingCompression = pendingCompression; PendingStamina = pendingStamina;
                PendingPocket = pendingPocket; PendingWeight = pendingWeight;
                TestGranted = tested;
                ChargingFeature.LogInfo($"Restored {Carts.Count} individual carts, pending expansions {Pending}.");
            }
            catch (Exception error) { ChargingFeature.Warn("Cart load failed: " + error.GetBaseException().Message); }
        }

        private static System.Xml.Linq.XElement WriteBattery(string name, CartBatteryState battery, params System.Xml.Linq.XAttribute[] attributes)
        {
            return new System.Xml.Linq.XElement(name, attributes,
                new System.Xml.Linq.XAttribute("charge", battery.Charge),
                new System.Xml.Linq.XAttribute("capacity", battery.Capacity));
        }

        /// <summary>
        /// Capacity must be finite and above zero, and charge must be finite. Charge is then
        /// clamped, so charge 2.5 with capacity 1.5 loads as 1.5, and charge −1 loads as 0.
        /// </summary>
        private static CartBatteryState ReadBattery(System.Xml.Linq.XElement data)
        {
            float capacity = (float?)data.Attribute("capacity") ?? throw new System.IO.InvalidDataException("Missing cart capacity.");
            float charge = (float?)data.Attribute("charge") ?? throw new System.IO.InvalidDataException("Missing cart charge.");
            if (float.IsNaN(capacity) || float.IsInfinity(capacity) || capacity <= 0f || float.IsNaN(charge) || float.IsInfinity(charge))
                throw new System.IO.InvalidDataException("Invalid cart battery.");
            return new CartBatteryState(Mathf.Clamp(charge, 0f, capacity), capacity);
        }
        private static HarmonyMethod Hook(string name) => new HarmonyMethod(typeof(RunState), name);
        /// <summary>
        /// The file name is the uppercase hex SHA-256 of the UTF-8 save name, 64 characters long,
        /// so any save name gives a valid file name inside a CartChargingStation folder under the
        /// BepInEx config path.
        /// </summary>
        private static string PathFor(string name)
        {
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                string id = BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name))).Replace("-", "");
                return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "CartChargingStation", id + ".xml");
            }
        }
    }
}
