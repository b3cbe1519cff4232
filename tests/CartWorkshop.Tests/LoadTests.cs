/*
 * Checks that unloading removes every Harmony patch owned by the plug-in's Guid, and that loading
 * again logs the expected startup lines, no warnings, and exactly 31 patched methods.
 */
using HarmonyLib;
using Xunit;

namespace CartWorkshop.Tests;

[Collection("Game")]
public sealed class LoadTests
{
    private static int Patched() =>
        Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));

    [Fact]
    public void LoadInstallsEveryPartAndDestroyRemovesThePatches()
    {
        // The mark limits the log check to lines written by this reload.
        var mark = Host.Mark;
        Host.Unload();
        Assert.Equal(0, Patched());
        Host.Load(Host.ConfigDir);
        var log = Host.LogSince(mark);
        Assert.Contains("Cart multiplayer prefabs registered.", log);
        Assert.Contains("Cart Workshop 0.2.23 loaded with integrated cart charging.", log);
        Assert.DoesNotContain("Warning", log);
        Assert.Equal(31, Patched());
    }
}
