/*
 * Acts as the BepInEx entry point. It binds settings, turns the game's run-state and authority
 * checks into delegates, starts the integrated charging feature, installs each feature's Harmony
 * patches, and registers the four module kinds with the workshop shop. Auto-save is off while
 * binding and one explicit Save follows, and the previous flag is restored in finally. If any step
 * throws, it shuts the compressor down, removes its patches and logs the error; OnDestroy performs
 * the same teardown and also unregisters the shop.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CartWorkshop;

[BepInPlugin(Guid, "Cart Workshop", Version)]
[BepInDependency("Calsatro.CartFix", "1.0.6")]
[BepInDependency("Calsatro.ScalerCore", "1.1.1")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.example.weaponupgradestation", BepInDependency.DependencyFlags.SoftDependency)]
// The retired standalone charging mod is merged into this one.
[BepInIncompatibility("quavito.cartchargingstation")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID also serves as the Harmony ID, so UnpatchSelf removes only the patches made under
    /// it.
    /// </summary>
    internal const string Guid = "quavito.cartworkshop";
    internal const string Version = "0.2.23";
    internal static Plugin? Instance { get; private set; }
    /// <summary>
    /// Bound in Awake from the game's static run-state methods; they stay null until then.
    /// </summary>
    internal static Func<bool> Mission = null!;
    internal static Func<bool> Preparation = null!;
    internal static Func<bool> Authority = null!;
    private Harmony? _harmony;

    private void Awake()
    {
        Instance = this;
        _harmony = new Harmony(Guid);
        var wasSaveOnConfigSet = Config.SaveOnConfigSet;
        // All bindings and key removals are saved together by the single Save call below.
        Config.SaveOnConfigSet = false;
        try
        {
            Settings.Bind(Config);
            var semiFunc = GameType("SemiFunc");
            Mission = (Func<bool>)Method(semiFunc, "RunIsLevel")
                .CreateDelegate(typeof(Func<bool>));
            Preparation = (Func<bool>)Method(semiFunc, "RunIsLobby")
                .CreateDelegate(typeof(Func<bool>));
            Authority = (Func<bool>)Method(semiFunc, "IsMasterClientOrSingleplayer")
                .CreateDelegate(typeof(Func<bool>));
            // The old standalone config is passed in when it exists, otherwise null, so earlier
            // settings can be carried over.
            CartChargingStation.ChargingFeature.Initialize(
                gameObject, Config, _harmony, Logger, "workshop-8", ReadLegacyChargeConfig());
            Settings.BindTesting(Config);
            Settings.RemoveMovedKeys(Config);
            Config.Save();
            CartSave.Install(_harmony);
            Compressor.Install(_harmony);
            CartPocket.Install(_harmony);
            CartFacing.Install(_harmony);
            CartAssist.Install(_harmony);
            CartWeight.Install(_harmony);
            gameObject.AddComponent<WorkshopNetwork>();
            CartChargingStation.WorkshopShop.Register(Settings.ModulePrice, Settings.TestCount,
                CartChargingStation.UpgradeKind.Compression,
                CartChargingStation.UpgradeKind.Stamina,
                CartChargingStation.UpgradeKind.Pocket,
                CartChargingStation.UpgradeKind.Weight);
            // Lets the shop ask the compressor how many pocket modules can still be stocked.
            CartChargingStation.WorkshopShop.PocketStockLimit = Compressor.PocketStockLimit;
            Logger.LogInfo(
                $"Cart Workshop {Version} loaded with integrated cart charging.");
        }
        catch (Exception exception)
        {
            // Shutdown returns early when the compressor was never installed.
            Compressor.Shutdown();
            _harmony.UnpatchSelf();
            Logger.LogError($"Cart Workshop could not initialize: {exception}");
        }
        finally
        {
            Config.SaveOnConfigSet = wasSaveOnConfigSet;
        }
    }

    private void OnDestroy()
    {
        CartChargingStation.WorkshopShop.Unregister();
        Compressor.Shutdown();
        _harmony?.UnpatchSelf();
    }

    // Settings of the retired standalone mod are read without saving back.
    private ConfigFile? ReadLegacyChargeConfig()
    {
        var path = Path.Combine(Paths.ConfigPath, "quavito.cartchargingstation.cfg");
        try
        {
            // Passing false for saveOnInit, together with SaveOnConfigSet false, keeps the old
            // file from being written.
            return File.Exists(path) ? new ConfigFile(path, false) { SaveOnConfigSet = false } : null;
        }
        catch (Exception exception)
        {
            Logger.LogWarning(
                $"Could not read previous cart charging settings: {exception.GetBaseException().Message}");
            return null;
        }
    }

    internal static void Log(string message) => Instance!.Logger.LogInfo(message);
    internal static void Warn(string message) => Instance!.Logger.LogWarning(message);

    /// <summary>
    /// The helpers throw named exceptions for a missing game member, so Awake fails into its catch
    /// instead of continuing with null handles.
    /// </summary>
    internal static Type GameType(string name) =>
        AccessTools.TypeByName(name) ?? throw new TypeLoadException(name);

    internal static FieldInfo Field(Type type, string name) =>
        AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);

    internal static MethodInfo Method(Type type, string name, params Type[] args) =>
        AccessTools.Method(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
}
