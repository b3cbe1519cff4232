using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CartWorkshop.Tests;

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Host> { }

/// <summary>
/// The host's part, once for all tests: the game's managers, and the plug-in added by the stand-in
/// loader with a config folder of its own. The console, where the plug-in logs, is captured.
/// </summary>
public sealed class Host
{
    private static readonly StringBuilder Output = new();

    public Host()
    {
        Console.SetOut(new Tee(Console.Out));
        ConfigDir = NewFolder();
        var game = new GameObject("Game");
        game.AddComponent<RunManager>();
        game.AddComponent<StatsManager>();
        game.AddComponent<ShopManager>();
        game.AddComponent<PunManager>();
        game.AddComponent<WorldSpaceUIValue>();
        game.AddComponent<ItemInfoUI>();
        game.AddComponent<LocalizationManager>();
        Load(ConfigDir);
    }

    public static string ConfigDir { get; private set; } = "";
    public static int Mark => Output.Length;
    public static string LogSince(int mark) => Output.ToString(mark, Output.Length - mark);

    /// <summary>Where a part saves its state for that game save: a folder of the config path, named by the save's hash.</summary>
    public static string SaveFile(string folder, string save) => Path.Combine(ConfigDir, folder,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(save))) + ".xml");

    public static string NewFolder() => Directory.CreateTempSubdirectory("cartworkshop").FullName;

    public static void Load(string configDir)
    {
        Paths.ConfigPath = configDir;
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
    }

    public static void Unload()
    {
        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        EngineLoop.Step();
    }

    /// <summary>Starts a new scene of that level, with the cursor hidden as in play.</summary>
    public static void Level(string level) => RunManager.instance.ChangeLevel(level);

    public static void Run(float seconds) => EngineLoop.Run(seconds);

    private sealed class Tee(TextWriter inner) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char value)
        {
            Output.Append(value);
            inner.Write(value);
        }
        public override void Write(string? value)
        {
            Output.Append(value);
            inner.Write(value);
        }
    }
}
