/*
 * Exercises the shop: stocking the expansion shelf, price display, checkout cost and receipt,
 * buying, shopkeeper discounts and the pocket stock limit. Shop starts a shop level with set money
 * and cart purchases, builds a checkout whose room is a 2 m trigger box, and lets setup run;
 * IntoCheckout moves items into that box so the checkout counts them. Tests then act on the
 * checkout and read the run's stats and the receipt lists.
 */
using CartChargingStation;
using UnityEngine;
using Xunit;

namespace CartWorkshop.Tests;

[Collection("Game")]
public sealed class ShopTests
{
    /// <summary>A new shop level with a stocked checkout at the origin, its room a 2 m box around it.</summary>
    private static (ExtractionPoint Checkout, ExpansionItem[] Stock) Shop(int currency = 1000, int boughtCarts = 0)
    {
        World.NewRun(RunManager.Shop);
        // Money and the number of bought medium carts are set before setup runs, since stocking
        // reads them.
        StatsManager.instance.runStats["currency"] = currency;
        StatsManager.instance.itemsPurchased["Item Cart Medium"] = boughtCarts;
        // The room must be on the RoomVolume layer with a trigger collider for items inside it to
        // be found.
        var room = new GameObject("Checkout Room") { layer = LayerMask.NameToLayer("RoomVolume") };
        room.AddComponent<RoomVolume>();
        room.AddComponent<BoxCollider>().isTrigger = true;
        room.transform.localScale = Vector3.one * 2f;
        var checkout = new GameObject("Checkout").AddComponent<ExtractionPoint>();
        checkout.isShop = true;
        checkout.roomVolume = room;
        Host.Run(1.5f);
        return (checkout, UnityEngine.Object.FindObjectsOfType<ExpansionItem>());
    }

    /// <summary>
    /// Places items 0.3 m apart starting at x = -0.3 (-0.3, 0, 0.3 for three), all inside the box's
    /// 1 m half-width, then runs so the checkout notices them.
    /// </summary>
    private static void IntoCheckout(IEnumerable<ExpansionItem> items)
    {
        var x = -0.6f;
        foreach (var item in items) item.transform.position = new Vector3(x += 0.3f, 0.3f, 0f);
        Host.Run(0.5f);
    }

    [Fact]
    public void ShopSetupStocksAShelfWithBatteriesAndEachModule()
    {
        // One bought cart allows exactly one pocket module in stock.
        var (_, stock) = Shop(boughtCarts: 1);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<MeshRenderer>(), renderer => renderer.name == "Cart Expansion Shelf");
        Assert.Equal(ChargingFeature.ShopCount.Value, stock.Length);
        Assert.All(stock, item => Assert.True(item.ForSale));
        Assert.True(stock.Count(item => item.Kind == UpgradeKind.Battery) >= 2);
        Assert.All(stock.Where(item => item.Kind == UpgradeKind.Battery), item => Assert.Equal(50, item.PriceK));
        foreach (var kind in new[] { UpgradeKind.Compression, UpgradeKind.Stamina, UpgradeKind.Weight })
            Assert.Contains(stock, item => item.Kind == kind && item.PriceK == 60);
        Assert.Single(stock, item => item.Kind == UpgradeKind.Pocket);
    }

    [Fact]
    public void SecondShopSetupInTheSceneAddsNoShelf()
    {
        var (checkout, stock) = Shop();
        // With no bought carts, no pocket is stocked.
        Assert.DoesNotContain(stock, item => item.Kind == UpgradeKind.Pocket);
        // Running setup a second time in the same scene must add no shelf and no items.
        checkout.ShopSetup();
        Host.Run(1.5f);
        Assert.Equal(stock.Length, UnityEngine.Object.FindObjectsOfType<ExpansionItem>().Length);
    }

    [Fact]
    public void LookingAtAnExpansionForSaleShowsItsPrice()
    {
        var (_, stock) = Shop();
        var grabber = new GameObject("Player Grabber").AddComponent<PhysGrabber>();
        grabber.isLocal = true;
        grabber.currentlyLookingAtPhysGrabObject = stock[0].GetComponent<PhysGrabObject>();
        Host.Run(0.1f);
        var display = WorldSpaceUIValue.instance;
        Assert.Same(grabber.currentlyLookingAtPhysGrabObject, display.shownObject);
        Assert.Equal(stock[0].PriceK, display.shownValue);
        Assert.True(display.shownCost);
    }

    [Fact]
    public void ExpansionsInTheCheckoutRoomCountTowardCostAndReceipt()
    {
        var (checkout, stock) = Shop();
        Assert.Equal(ExtractionPoint.State.Idle, checkout.currentState);
        // Two batteries at 50 plus one compression module at 60 give the 160 total and the two
        // receipt lines.
        var bought = stock.Where(item => item.Kind == UpgradeKind.Battery).Take(2)
            .Append(stock.First(item => item.Kind == UpgradeKind.Compression)).ToArray();
        IntoCheckout(bought);
        Assert.Equal(ExtractionPoint.State.Active, checkout.currentState);
        Assert.Equal(160, ShopManager.instance.totalCost);
        Assert.Equal(new[] { "Cart capacity expansion x2", "Compression module x1" }, PunManager.instance.shoppingListItems);
        Assert.Equal(new[] { 100, 60 }, PunManager.instance.shoppingListPrices);
        Assert.Equal(160, PunManager.instance.shoppingListTotal);
    }

    [Fact]
    public void CheckoutClickBuysTheItemsAndTooLittleMoneyBuysNothing()
    {
        var (checkout, stock) = Shop(currency: 100);
        var bought = stock.Where(item => item.Kind == UpgradeKind.Battery).Take(2)
            .Append(stock.First(item => item.Kind == UpgradeKind.Compression)).ToArray();
        IntoCheckout(bought);
        var mark = Host.Mark;
        checkout.OnShopClick();
        Host.Run(0.1f);
        // With 100 against a 160 cost, the purchase is refused with a log line and the money and
        // items are kept.
        Assert.Contains("Cart expansion purchase needs 160K, with 100K available.", Host.LogSince(mark));
        Assert.Equal(100, SemiFunc.StatGetRunCurrency());
        Assert.All(bought, item => Assert.True(item != null));
        // After raising money to 500, a run lets the checkout see the new amount before the second
        // click.
        StatsManager.instance.runStats["currency"] = 500;
        Host.Run(0.1f);
        checkout.OnShopClick();
        Host.Run(0.1f);
        // 500 - 160 leaves 340; the bought items become pending deliveries and are destroyed.
        Assert.Equal(340, SemiFunc.StatGetRunCurrency());
        Assert.Equal(1, RunState.PendingCompression);
        Assert.Equal(2, RunState.Pending);
        Assert.All(bought, item => Assert.True(item == null));
    }

    [Fact]
    public void ShopkeeperDiscountLowersAnExpansionPrice()
    {
        var (_, stock) = Shop();
        var keeper = new GameObject("Shopkeeper").AddComponent<ShopKeeper>();
        // A fixed 0.25 discount takes 15 off the 60 price, giving 45, and the checkout total
        // follows.
        keeper.itemLikeDiscountRange = new Vector2(0.25f, 0.25f);
        var module = stock.First(item => item.Kind == UpgradeKind.Compression);
        IntoCheckout(new[] { module });
        keeper.itemReactObject = module.GetComponent<PhysGrabObject>();
        Assert.True(keeper.ItemDiscountTargetValid(keeper.itemReactObject));
        keeper.ItemDiscountApply();
        Assert.Equal(45, module.PriceK);
        Assert.Equal(15, keeper.lastDiscount);
        Assert.Equal(45, ShopManager.instance.totalCost);
        // With this minimum value, the test expects the price to fall to 0 and the item to stop
        // being a valid discount target.
        keeper.itemLikeDiscountMinimumValue = 50000;
        keeper.ItemDiscountApply();
        Assert.Equal(0, module.PriceK);
        Assert.False(keeper.ItemDiscountTargetValid(keeper.itemReactObject));
    }

    [Fact]
    public void PocketLimitCountsBoughtCartsLessPocketedPlusBareDefaultCartsLessPending()
    {
        World.NewRun(RunManager.Level);
        StatsManager.instance.itemsPurchased["Item Cart Medium"] = 2;
        StatsManager.instance.itemsPurchased["Item Cart Small"] = 1;
        World.Cart(Vector3.zero, "Item Cart Medium/1");
        World.Expansion(UpgradeKind.Pocket, Vector3.zero);
        World.Cart(new Vector3(5f, 0f, 0f));
        World.Cart(new Vector3(10f, 0f, 0f)).name = "Cart Medium";
        World.Cart(new Vector3(15f, 0f, 0f));
        RunState.PendingPocket = 1;
        Host.Run(0.5f);
        // The expected limit is written as its parts, totalling 3.
        Assert.Equal(2 - 1 + 1 + 2 - 1, WorkshopShop.PocketStockLimit());
    }
}
