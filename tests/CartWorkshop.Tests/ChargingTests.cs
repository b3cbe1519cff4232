/*
 * Integration tests for the cart charging feature. Each test starts a fresh run with World.NewRun,
 * builds carts, items, expansions and stations, and steps frames with Host.Run. It then asserts on
 * cart batteries, item charge, consumed expansions, saved run state and items placed at the truck.
 * Several tests change shared config values or RunState statics, and they restore them in finally
 * blocks or check that a reset clears them, so later tests start from defaults.
 */
using CartChargingStation;
using UnityEngine;
using WeaponUpgradeStation.Integration;
using Xunit;

namespace CartWorkshop.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters here because the engine's
/// object list, the config entries and RunState are all static and shared by every test.
/// </summary>
[Collection("Game")]
public sealed class ChargingTests
{
    /// <summary>
    /// Keeps a second or third object (placed at Far or -Far) apart from the cart at the origin.
    /// </summary>
    private static readonly Vector3 Far = new(20f, 0f, 0f);

    /// <summary>
    /// The station's charge area is a unit-size child placed at the station itself, so an object
    /// counts as docked by where it sits relative to Far, not to the origin.
    /// </summary>
    private static ChargingStation Station(Vector3 at)
    {
        var station = new GameObject("Charging Station");
        station.transform.position = at;
        var charger = station.AddComponent<ChargingStation>();
        charger.chargeArea = World.Child(station, "Charge Area", Vector3.zero, Vector3.one);
        return charger;
    }

    [Fact]
    public void CartInALevelShowsItsChargeOnBothSides()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        var small = World.Cart(Far, small: true);
        var unnamed = World.Cart(-Far, instanceName: "");
        Host.Run(0.3f);
        World.AssertShows(cart, "1.00/1.00");
        Assert.Null(small.GetComponent<CartReadout>());
        Assert.DoesNotContain(unnamed.GetComponentsInChildren<MeshFilter>(), filter => filter.name == "Crystal charge");
    }

    [Fact]
    public void CartChargesBatteriesAndBeaconsRestingInIt()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        var battery = World.Item(Vector3.zero, typeof(ItemBattery)).GetComponent<ItemBattery>();
        battery.batteryLife = 50f;
        var beacon = World.Item(new Vector3(0.3f, 0f, 0f), typeof(EnemyBeacon)).GetComponent<EnemyBeacon>();
        Host.Run(1f);
        // Sums what both items gained: the battery's rise above 50 plus the beacon's whole charge.
        var received = battery.batteryLife - 50f + beacon.charge;
        Assert.True(battery.batteryLife > 50f && beacon.charge > 0f);
        // The cart loses 0.01 for each unit it hands out. For example, if the battery gained 30
        // and the beacon 10, then 40 were received and the cart should sit at 1 - 0.4 = 0.6, to
        // four decimal places.
        Assert.Equal(1f - received * 0.01f, World.Battery(cart).Charge, 4);
    }

    [Fact]
    public void HeldOrUnchargableItemsAreNotCharged()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        var held = World.Item(Vector3.zero, typeof(ItemBattery));
        held.GetComponent<PhysGrabObject>().grabbed = true;
        held.GetComponent<ItemBattery>().batteryLife = 10f;
        var unchargable = World.Item(new Vector3(0.3f, 0f, 0f), typeof(ItemBattery)).GetComponent<ItemBattery>();
        unchargable.batteryLife = 10f;
        unchargable.isUnchargable = true;
        Host.Run(1f);
        Assert.Equal(10f, held.GetComponent<ItemBattery>().batteryLife);
        Assert.Equal(10f, unchargable.batteryLife);
        Assert.Equal(1f, World.Battery(cart).Charge);
    }

    [Fact]
    public void BatteryExpansionInACartRaisesItsCapacity()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        var expansion = World.Expansion(UpgradeKind.Battery, Vector3.zero);
        var forSale = World.Expansion(UpgradeKind.Battery, new Vector3(0.3f, 0f, 0f), forSale: true, price: 50);
        Host.Run(0.5f);
        // Uses == so that a destroyed Unity object counts as null; Assert.Null would only check
        // the reference, which still exists.
        Assert.True(expansion == null);
        Assert.True(forSale != null);
        Assert.Equal(1.5f, World.Battery(cart).Capacity);
        World.AssertShows(cart, "1.00/1.50");
    }

    [Fact]
    public void TruckChargerFillsADockedCartFromItsOwnEnergy()
    {
        World.NewRun(RunManager.Level);
        // Capacity 2 leaves the docked cart room to fill. The value is a shared config entry, so
        // the finally block puts it back to 1.
        ChargingFeature.StartingCapacity.Value = 2f;
        try
        {
            var station = Station(Far);
            var cart = World.Cart(Far + new Vector3(0.8f, 0f, 0f));
            Host.Run(1f);
            // After one second the cart should be partly filled and the station partly drained;
            // after six more, the cart is full at 2 and the station's chargeFloat has settled at
            // 0.9.
            Assert.InRange(World.Battery(cart).Charge, 1.1f, 1.9f);
            Assert.InRange(station.chargeFloat, 0.91f, 0.99f);
            Host.Run(6f);
            Assert.Equal(2f, World.Battery(cart).Charge);
            Assert.Equal(0.9f, station.chargeFloat, 3);
            Assert.Equal(89, station.chargeTotal);
        }
        finally { ChargingFeature.StartingCapacity.Value = 1f; }
    }

    [Fact]
    public void SecondCartOfAKeyGetsItsOwnBatteryAndAFullCartIsNotDocked()
    {
        // The first cart sits in the station's area but is already full, so the station's
        // chargeFloat must stay at 1. The second cart pays into an empty battery at the origin and
        // must drop below 1 on its own battery.
        World.NewRun(RunManager.Level);
        var station = Station(Far);
        var first = World.Cart(Far + new Vector3(0.8f, 0f, 0f));
        var second = World.Cart(Vector3.zero);
        World.Item(Vector3.zero, typeof(ItemBattery)).GetComponent<ItemBattery>().batteryLife = 0f;
        Host.Run(1f);
        Assert.Equal(1f, World.Battery(first).Charge);
        Assert.True(World.Battery(second).Charge < 1f);
        Assert.Equal(1f, station.chargeFloat);
    }

    [Fact]
    public void RunStateIsSavedAndLoadedWithTheGame()
    {
        World.NewRun(RunManager.Level);
        var stats = StatsManager.instance;
        stats.runStats["save level"] = 3;
        var cart = World.Cart(Vector3.zero);
        World.Item(Vector3.zero, typeof(ItemBattery)).GetComponent<ItemBattery>().batteryLife = 90f;
        Host.Run(0.5f);
        var charge = World.Battery(cart).Charge;
        RunState.PendingCompression = 2;
        stats.SaveGame("run state");
        stats.SaveFileCreate("another run", true);
        Assert.Equal(0, RunState.PendingCompression);
        // The save level is set back to 3 before loading, because a save made at another
        // checkpoint is rejected, as the next test shows.
        stats.runStats["save level"] = 3;
        stats.LoadGame("run state", new List<string>());
        Assert.Equal(2, RunState.PendingCompression);
        Host.Level(RunManager.Level);
        cart = World.Cart(Vector3.zero);
        Host.Run(0.1f);
        Assert.Equal(charge, World.Battery(cart).Charge);
        RunManager.instance.ResetProgress();
        Assert.Equal(0, RunState.PendingCompression);
    }

    [Fact]
    public void SaveOfAnotherCheckpointOrABrokenOneLoadsNothing()
    {
        World.NewRun(RunManager.Level);
        var stats = StatsManager.instance;
        stats.runStats["save level"] = 3;
        RunState.Pending = 4;
        stats.SaveGame("checkpoint");
        stats.runStats["save level"] = 4;
        // LogSince(mark) looks only at log lines written after this point, so messages from
        // earlier tests cannot satisfy the assertions.
        var mark = Host.Mark;
        stats.LoadGame("checkpoint", new List<string>());
        Assert.Equal(0, RunState.Pending);
        Assert.Contains("Cart save does not match the selected game checkpoint.", Host.LogSince(mark));
        stats.runStats["save level"] = 3;
        File.WriteAllText(Host.SaveFile("CartChargingStation", "checkpoint"), "<cart checkpoint=\"3\" pending=\"4\"><battery id=\"truck:default\" /></cart>");
        stats.LoadGame("checkpoint", new List<string>());
        Assert.Equal(0, RunState.Pending);
        Assert.Contains("Cart load failed", Host.LogSince(mark));
    }

    [Fact]
    public void TruckGetsPendingTestAndFreeItemsOncePerRun()
    {
        World.NewRun(RunManager.Level);
        RunState.Pending = 2;
        RunState.PendingWeight = 1;
        var staminaTests = Plugin.Instance!.Config.Bind("Testing", "StaminaModules", 0);
        staminaTests.Value = 1;
        ChargingFeature.TestItems.Value = true;
        try
        {
            var handgun = new GameObject("Item Gun Handgun");
            handgun.transform.position = -Far;
            handgun.AddComponent<ItemBattery>();
            StatsManager.instance.itemDictionary["Item Gun Handgun"] = new Item { prefab = new PrefabRef { Prefab = handgun } };
            new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>();
            Host.Run(0.5f);
            var placed = UnityEngine.Object.FindObjectsOfType<ExpansionItem>();
            Assert.Equal(7, placed.Count(item => item.Kind == UpgradeKind.Battery && item.Banked));
            Assert.Equal(1, placed.Count(item => item.Kind == UpgradeKind.Weight && item.Banked));
            Assert.Equal(1, placed.Count(item => item.Kind == UpgradeKind.Stamina && !item.Banked));
            Assert.Equal(9, placed.Length);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemBattery>(), battery => battery.batteryLife == 20f);
            Host.Level(RunManager.Level);
            new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>();
            Host.Run(0.5f);
            Assert.Equal(7, UnityEngine.Object.FindObjectsOfType<ExpansionItem>().Count(item => item.Kind == UpgradeKind.Battery));
        }
        finally
        {
            staminaTests.Value = 0;
            ChargingFeature.TestItems.Value = false;
        }
    }

    [Fact]
    public void ExpansionItemsSkipImpactEffects()
    {
        World.NewRun(RunManager.Level);
        var expansion = World.Expansion(UpgradeKind.Battery, Far).GetComponent<PhysGrabObjectImpactDetector>();
        var crate = World.Item(-Far, typeof(PhysGrabObjectImpactDetector)).GetComponent<PhysGrabObjectImpactDetector>();
        foreach (var detector in new[] { expansion, crate })
        {
            detector.ImpactLightRPC(1f, Vector3.zero);
            detector.ImpactMediumRPC(2f, Vector3.zero);
            detector.ImpactHeavyRPC(3f, Vector3.zero);
        }
        Assert.Equal(0, expansion.impacts);
        Assert.Equal(3, crate.impacts);
    }
}
