/*
 * Checks how settings load from the plug-in's own config file together with the legacy
 * charging-station file. LoadWith writes both files into a fresh folder, reloads the plug-in from
 * it, runs the caller's checks while it is loaded, and returns both files as they stand
 * afterwards. It always reloads from the usual config folder, so later tests see normal settings.
 */
using CartChargingStation;
using Xunit;

namespace CartWorkshop.Tests;

[Collection("Game")]
public sealed class SettingsTests
{
    /// <summary>Loads the plug-in with these files in a new config folder, then the usual one again.</summary>
    private static (string Written, string Legacy) LoadWith(string own, string legacy, Action check)
    {
        var folder = Host.NewFolder();
        File.WriteAllText(Path.Combine(folder, "quavito.cartworkshop.cfg"), own);
        File.WriteAllText(Path.Combine(folder, "quavito.cartchargingstation.cfg"), legacy);
        Host.Unload();
        Host.Load(folder);
        try
        {
            // The checks run while the custom folder is loaded, because the finally block reloads
            // the usual config.
            check();
            return (File.ReadAllText(Path.Combine(folder, "quavito.cartworkshop.cfg")),
                File.ReadAllText(Path.Combine(folder, "quavito.cartchargingstation.cfg")));
        }
        finally
        {
            Host.Unload();
            Host.Load(Host.ConfigDir);
        }
    }

    [Fact]
    public void RetiredValuesServeAsDefaultsAndMovedKeysLeaveTheirOldPlace()
    {
        const string legacy = "[Charge]\nStartingCapacity = 2.5\n\n[Shop]\nPriceK = 40\nStock = 12\n\n[Testing]\nSpawnFiveExpansions = true\n";
        var (written, retired) = LoadWith("[Shop]\nStock = 8\nCompressionPriceK = 75\n", legacy, () =>
        {
            // Values found only in the legacy file become the defaults: capacity 2.5, price 40 and
            // the test-items switch.
            Assert.Equal(2.5f, ChargingFeature.StartingCapacity.Value);
            Assert.Equal(40, ChargingFeature.Price.Value);
            Assert.True(ChargingFeature.TestItems.Value);
            // Stock = 8 from the own file's old [Shop] section wins over the legacy 12 and is
            // written back as Count under [Stock].
            Assert.Equal(8, ChargingFeature.ShopCount.Value);
            Assert.Equal(75, Settings.ModulePrice(UpgradeKind.Compression));
        });
        Assert.DoesNotContain("[Shop]", written);
        Assert.Contains("[Stock]", written);
        Assert.Contains("Count = 8", written);
        Assert.Contains("CompressionPriceK = 75", written);
        Assert.Contains("StartingCapacity = 2.5", written);
        // The legacy file is read but never rewritten.
        Assert.Equal(legacy, retired);
    }

    [Fact]
    public void OutOfRangeValuesClampAndKeysAtTheirNewPlaceWin()
    {
        var (written, _) = LoadWith("[Charge]\nCapacityPerExpansion = 500\nPriceK = 35\n\n[Shop]\nPriceK = 30\n", "[Shop]\nPriceK = 40\n", () =>
        {
            // A capacity of 500 is clamped to 100 and written back as 100.
            Assert.Equal(100f, ChargingFeature.ExpansionCapacity.Value);
            // PriceK under [Charge] gives 35, winning over the old [Shop] key in both files, and
            // the old key is removed from the own file.
            Assert.Equal(35, ChargingFeature.Price.Value);
        });
        Assert.Contains("CapacityPerExpansion = 100", written);
        Assert.DoesNotContain("PriceK = 30", written);
    }
}
