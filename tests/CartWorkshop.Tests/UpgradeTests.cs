/*
 * Covers installing upgrade modules into a cart and their effects: install caps, compression of
 * cargo, lighter cargo, saving and loading, the pocket and registration by other plug-ins. Each
 * test starts a fresh run, builds carts and items through World, and advances simulated time so
 * the per-frame logic applies and undoes effects. Out is a spot 10 m away, used to move objects
 * outside a cart.
 */
using CartChargingStation;
using CartFix.Patches;
using UnityEngine;
using Xunit;

namespace CartWorkshop.Tests;

[Collection("Game")]
public sealed class UpgradeTests
{
    /// <summary>
    /// Offset far enough from a cart at the origin that objects moved by it count as outside.
    /// </summary>
    private static readonly Vector3 Out = new(0f, 0f, 10f);

    [Fact]
    public void RestingModulesInstallUpToTheirCap()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        var held = World.Expansion(UpgradeKind.Compression, Vector3.zero);
        // A grabbed module must not be installed even though it rests in the cart.
        held.GetComponent<PhysGrabObject>().grabbed = true;
        var status = World.Install(cart, UpgradeKind.Compression, UpgradeKind.Compression, UpgradeKind.Compression,
            UpgradeKind.Compression, UpgradeKind.Stamina, UpgradeKind.Weight, UpgradeKind.Pocket);
        // Four compression modules stop at the cap of 3, at 20% each for 60%; the extra module and
        // the held one are left.
        Assert.Equal(3, status.Compression);
        Assert.Equal(60f, status.CompressionPercent);
        Assert.Equal(1, status.StaminaLevel);
        Assert.Equal(1, status.WeightLevel);
        Assert.True(status.Pocket);
        var left = UnityEngine.Object.FindObjectsOfType<ExpansionItem>();
        Assert.Equal(2, left.Length);
        Assert.Contains(held, left);
    }

    [Fact]
    public void CompressionShrinksCargoAndRestoresItOutsideTheCart()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        World.Install(cart, UpgradeKind.Compression);
        var valuable = World.Item(Vector3.zero, typeof(ValuableObject));
        var item = World.Item(new Vector3(0.3f, 0f, 0f), typeof(ItemAttributes));
        Host.Run(1.5f);
        // With one compression level, scale 0.2 shrinks by 20% to 0.16; only the valuable switches
        // to continuous speculative collision.
        Assert.Equal(0.16f, valuable.transform.localScale.x, 3);
        Assert.Equal(0.16f, item.transform.localScale.x, 3);
        Assert.Equal(CollisionDetectionMode.ContinuousSpeculative, valuable.GetComponent<Rigidbody>().collisionDetectionMode);
        Assert.Equal(CollisionDetectionMode.Discrete, item.GetComponent<Rigidbody>().collisionDetectionMode);
        valuable.transform.position += Out;
        item.transform.position += Out;
        Host.Run(0.5f);
        // Restoring is gradual: half a second outside leaves the scale between the compressed and
        // full sizes.
        Assert.InRange(item.transform.localScale.x, 0.165f, 0.195f);
        Host.Run(1f);
        Assert.Equal(0.2f, valuable.transform.localScale.x, 3);
        Assert.Equal(0.2f, item.transform.localScale.x, 3);
        Assert.Equal(CollisionDetectionMode.Discrete, valuable.GetComponent<Rigidbody>().collisionDetectionMode);
    }

    [Fact]
    public void KeptValuablesStayCompressedOutsideTheCart()
    {
        World.NewRun(RunManager.Level);
        // Binding the same key returns the setting the plug-in reads; the finally block resets it
        // so later tests are unaffected.
        var keep = Plugin.Instance!.Config.Bind("Compression", "KeepValuablesCompressed", false);
        keep.Value = true;
        try
        {
            var cart = World.Cart(Vector3.zero);
            World.Install(cart, UpgradeKind.Compression);
            var valuable = World.Item(Vector3.zero, typeof(ValuableObject));
            var item = World.Item(new Vector3(0.3f, 0f, 0f), typeof(ItemAttributes));
            Host.Run(1.5f);
            valuable.transform.position += Out;
            item.transform.position += Out;
            Host.Run(1.5f);
            // With the setting on, the valuable stays at 0.16 outside the cart while the plain
            // item returns to 0.2.
            Assert.Equal(0.16f, valuable.transform.localScale.x, 3);
            Assert.Equal(0.2f, item.transform.localScale.x, 3);
        }
        finally { keep.Value = false; }
    }

    [Fact]
    public void WeightModuleLightensCargoWithoutCompoundingAndCartFixPayloadFollows()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        World.Install(cart, UpgradeKind.Weight);
        var cargo = World.Item(Vector3.zero, typeof(ValuableObject)).GetComponent<PhysGrabObject>();
        var payload = new List<PhysGrabObject> { cargo };
        Host.Run(0.5f);
        // One weight level takes 20% off a mass of 2, giving 1.6, and the payload mass follows the
        // lowered value.
        Assert.Equal(1.6f, cargo.rb.mass, 4);
        Assert.Equal(1.6f, CartMassOverrideScalePatch.PayloadMass(payload), 4);
        Host.Run(1f);
        // Another second at the same mass shows the reduction is applied once, not again each
        // frame.
        Assert.Equal(1.6f, cargo.rb.mass, 4);
        cargo.transform.position += Out;
        Host.Run(0.5f);
        Assert.Equal(2f, cargo.rb.mass);
        Assert.Equal(2f, CartMassOverrideScalePatch.PayloadMass(payload));
    }

    [Fact]
    public void UpgradesAreSavedAndLoadedWithTheGame()
    {
        World.NewRun(RunManager.Level);
        var stats = StatsManager.instance;
        stats.runStats["save level"] = 2;
        World.Install(World.Cart(Vector3.zero, "Item Cart Medium/1"), UpgradeKind.Compression, UpgradeKind.Pocket);
        stats.SaveGame("upgrades");
        // Creating another save file checks that loading by name picks the right one.
        stats.SaveFileCreate("other upgrades", true);
        Host.Level(RunManager.Level);
        var cart = World.Cart(Vector3.zero, "Item Cart Medium/1");
        Host.Run(0.5f);
        // A fresh level with the same cart name starts with no upgrades until the save is loaded.
        Assert.Equal(0, Compressor.Status(cart)!.Compression);
        stats.runStats["save level"] = 2;
        stats.LoadGame("upgrades", new List<string>());
        var status = Compressor.Status(cart)!;
        Assert.Equal(1, status.Compression);
        Assert.True(status.Pocket);
        // Resetting progress removes the loaded upgrades.
        RunManager.instance.ResetProgress();
        Assert.False(Compressor.Status(cart)!.Pocket);
    }

    [Fact]
    public void SameNamedDefaultCartsKeepApartAndASaveOfAnotherCheckpointLoadsNothing()
    {
        World.NewRun(RunManager.Level);
        // Both default carts share a name, yet each keeps only its own upgrade.
        var first = World.Cart(Vector3.zero);
        var second = World.Cart(Out);
        World.Install(first, UpgradeKind.Pocket);
        World.Install(second, UpgradeKind.Stamina);
        Assert.True(Compressor.Status(first)!.Pocket && !Compressor.Status(first)!.Stamina);
        Assert.True(Compressor.Status(second)!.Stamina && !Compressor.Status(second)!.Pocket);
        var stats = StatsManager.instance;
        stats.runStats["save level"] = 5;
        stats.SaveGame("checkpoint upgrades");
        // Loading a save made at level 5 while at level 6 is expected to clear the first cart's
        // pocket rather than keep or restore it.
        stats.runStats["save level"] = 6;
        stats.LoadGame("checkpoint upgrades", new List<string>());
        Assert.False(Compressor.Status(first)!.Pocket);
    }

    [Fact]
    public void EmptyPocketCartCanBeEquippedAndLogsItsState()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        World.Install(cart, UpgradeKind.Pocket);
        var equip = cart.GetComponent<ItemEquippable>();
        var spot = new GameObject("Inventory Spot").AddComponent<InventorySpot>();
        var mark = Host.Mark;
        equip.RequestEquip(1, 1);
        Assert.True(equip.isEquipped);
        // The equipped cart is expected to show an empty item name and a 16-pixel-wide icon.
        Assert.Equal("", equip.itemName);
        spot.currentItem = equip;
        spot.UpdateUI();
        Assert.Equal(16, spot.shownIcon.texture.width);
        Host.Run(0.1f);
        // A second request toggles the cart back out of the inventory.
        equip.RequestEquip(1, 1);
        Host.Run(0.1f);
        Assert.False(equip.isEquipped);
        var log = Host.LogSince(mark);
        Assert.Contains("Cart pocket before: charge=1/1, compression=0, stamina=0, pocket=True, weight=0.", log);
        Assert.Contains("Cart pocket stored: ", log);
        Assert.Contains("State preserved: True.", log);
    }

    [Fact]
    public void PocketIsRefusedWithCargoOrWithoutTheUpgrade()
    {
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        World.Install(cart, UpgradeKind.Pocket);
        var equip = cart.GetComponent<ItemEquippable>();
        var cargo = World.Item(Vector3.zero);
        // A cart holding cargo refuses the equip request.
        equip.RPC_RequestEquip(1, 1, default);
        Assert.False(equip.isEquipped);
        UnityEngine.Object.Destroy(cargo);
        // Resetting progress removes the pocket upgrade, so the request is refused even with the
        // cart empty.
        RunManager.instance.ResetProgress();
        Host.Run(0.5f);
        equip.RequestEquip(1, 1);
        Assert.False(equip.isEquipped);
    }

    [Fact]
    public void OtherPluginsRegisterAndUseCompressionModules()
    {
        try
        {
            // Starting unregistered shows that CanUse reflects registration alone.
            WorkshopShop.UnregisterCompression();
            Assert.False(WorkshopShop.CanUse);
            WorkshopShop.RegisterCompression(() => 33, () => 2);
            Assert.True(WorkshopShop.CanUse);
            World.NewRun(RunManager.Level);
            new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>();
            Host.Run(0.5f);
            var tests = UnityEngine.Object.FindObjectsOfType<ExpansionItem>();
            // The test expects two expansions at the truck, matching the second delegate's value
            // of 2.
            Assert.Equal(2, tests.Length);
            var module = tests[0].gameObject;
            Assert.True(WorkshopShop.IsShopItem(module) && WorkshopShop.IsCompressionModule(module));
            Assert.True(WorkshopShop.TryInstallCompressionModule(module));
            // A module can be installed only once; the second attempt fails.
            Assert.False(WorkshopShop.TryInstallCompressionModule(module));
            var battery = World.Expansion(UpgradeKind.Battery, Out).gameObject;
            Assert.True(WorkshopShop.IsShopItem(battery) && !WorkshopShop.IsCompressionModule(battery));
            Assert.False(WorkshopShop.IsShopItem(World.Item(-Out)));
            World.NewRun(RunManager.Shop);
            new GameObject("Checkout").AddComponent<ExtractionPoint>().isShop = true;
            Host.Run(1.5f);
            var stock = UnityEngine.Object.FindObjectsOfType<ExpansionItem>();
            Assert.Contains(stock, item => item.Kind == UpgradeKind.Compression);
            // Compression modules take the registered price of 33, and every other item in this
            // stock is expected at 50.
            Assert.All(stock, item => Assert.Equal(item.Kind == UpgradeKind.Compression ? 33 : 50, item.PriceK));
            WorkshopShop.UnregisterCompression();
            Assert.False(WorkshopShop.CanUse);
        }
        finally
        {
            // Reloading restores the plug-in's own registration for later tests.
            Host.Unload();
            Host.Load(Host.ConfigDir);
        }
    }
}
