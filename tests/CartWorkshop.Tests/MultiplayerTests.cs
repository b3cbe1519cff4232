/*
 * Runs the plug-in with a Photon room of a host and a client and checks what crosses between them:
 * the protocol handshake, room objects, cart charge, prices, upgrades, snapshot parsing and
 * saving. The constructor starts a run, creates the room and lets each player run once as local so
 * both publish their properties. As switches the local player and advances time; tests swap local
 * players to act on each side. Carts get fixed view IDs so the host's cart and the client's copy
 * share an ID.
 */
using CartChargingStation;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace CartWorkshop.Tests;

[Collection("Game")]
public sealed class MultiplayerTests : IDisposable
{
    /// <summary>
    /// Room members kept so tests can switch the local player between them and read their custom
    /// properties.
    /// </summary>
    private readonly Player _host, _client;

    /// <summary>A room of a host and a client, each of whom has run as the local player once.</summary>
    public MultiplayerTests()
    {
        World.NewRun(RunManager.Level);
        PhotonNetwork.CreateRoom("Cart room");
        _host = PhotonNetwork.LocalPlayer;
        _client = PhotonNetwork.CurrentRoom!.AddPlayer("Client");
        // The client runs first and the host last, so each test begins with the host as local
        // player.
        As(_client);
        As(_host);
    }

    /// <summary>
    /// Leaving the room keeps the next test from starting inside this room.
    /// </summary>
    public void Dispose() => PhotonNetwork.LeaveRoom();

    private static void As(Player player, float seconds = 0.3f)
    {
        PhotonNetwork.SetLocalPlayer(player);
        Host.Run(seconds);
    }

    /// <summary>
    /// The view ID is fixed by the caller so a copy built later on the other side carries the same
    /// ID as the original.
    /// </summary>
    private static PhysGrabCart Cart(Vector3 at, int viewId)
    {
        var cart = World.Cart(at);
        cart.gameObject.AddComponent<PhotonView>().ViewID = viewId;
        return cart;
    }

    [Fact]
    public void SessionNeedsTheProtocolOfEveryPlayerAndTheFirstMaster()
    {
        // Six prefabs are expected in the Photon resource cache after registration.
        Assert.Equal(6, ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.Count);
        Assert.Equal("workshop-8", _host.CustomProperties["ccs:protocol"]);
        Assert.Equal("workshop-8", _client.CustomProperties["ccs:protocol"]);
        Assert.True(NetworkSession.Usable);
        // A player who has not yet run has published no protocol, so the session is unusable until
        // that player runs once as local.
        var late = PhotonNetwork.CurrentRoom!.AddPlayer("Late");
        Assert.False(NetworkSession.Usable);
        As(late);
        Assert.True(NetworkSession.Usable);
        // The test expects the session to become unusable when the master client changes to
        // another player.
        PhotonNetwork.SetMasterClient(_client);
        Assert.False(NetworkSession.Usable);
    }

    [Fact]
    public void HostRoomObjectsCarryTheirDataAndOnlyTheMasterClearsThem()
    {
        // One pending expansion is delivered at the truck spawn point as a banked battery that is
        // not for sale.
        RunState.Pending = 1;
        new GameObject("Truck").AddComponent<TruckSafetySpawnPoint>();
        Host.Run(0.3f);
        var delivered = UnityEngine.Object.FindObjectsOfType<ExpansionItem>().Single();
        Assert.True(delivered.Banked && !delivered.ForSale && delivered.Kind == UpgradeKind.Battery);
        Host.Level(RunManager.Shop);
        new GameObject("Checkout").AddComponent<ExtractionPoint>().isShop = true;
        Host.Run(1.5f);
        var stock = UnityEngine.Object.FindObjectsOfType<ExpansionItem>();
        Assert.Equal(ChargingFeature.ShopCount.Value, stock.Length);
        Assert.All(stock, item => Assert.True(item.ForSale && item.GetComponent<PhotonView>().ViewID > 0));
        Assert.Contains(stock, item => item.Kind == UpgradeKind.Weight && item.PriceK == 60);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<PhotonView>(), view => view.name.StartsWith("Cart Expansion Shelf"));
        // A client restart must leave the shop stock in place.
        PhotonNetwork.SetLocalPlayer(_client);
        RunManager.instance.RestartScene();
        Host.Run(0.1f);
        Assert.Equal(stock.Length, UnityEngine.Object.FindObjectsOfType<ExpansionItem>().Length);
        // Only the host's restart clears the expansions and every PhotonView.
        PhotonNetwork.SetLocalPlayer(_host);
        RunManager.instance.RestartScene();
        Host.Run(0.1f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ExpansionItem>());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PhotonView>());
    }

    [Fact]
    public void HostCartChargeReachesTheClientReadout()
    {
        var cart = Cart(Vector3.zero, 500);
        // A battery life of 92 is expected to read as 0.92 of a 1.00 capacity once the cart has
        // run for a second.
        World.Item(Vector3.zero, typeof(ItemBattery)).GetComponent<ItemBattery>().batteryLife = 92f;
        Host.Run(1f);
        World.AssertShows(cart, "0.92/1.00");
        PhotonNetwork.SetLocalPlayer(_client);
        Host.Level(RunManager.Level);
        // The client's copy has the same view ID 500, which is how it finds the host's published
        // charge.
        var copy = Cart(Vector3.zero, 500);
        Host.Run(0.5f);
        World.AssertShows(copy, "0.92/1.00");
    }

    [Fact]
    public void OnlyTheMastersPricesReachOtherPlayers()
    {
        Host.Level(RunManager.Shop);
        new GameObject("Checkout").AddComponent<ExtractionPoint>().isShop = true;
        Host.Run(1.5f);
        var module = UnityEngine.Object.FindObjectsOfType<ExpansionItem>().First(item => item.Kind == UpgradeKind.Compression);
        var keeper = new GameObject("Shopkeeper").AddComponent<ShopKeeper>();
        // A fixed 0.5 discount on the 60 price gives 30.
        keeper.itemLikeDiscountRange = new Vector2(0.5f, 0.5f);
        keeper.itemReactObject = module.GetComponent<PhysGrabObject>();
        keeper.ItemDiscountApply();
        Assert.Equal(30, module.PriceK);
        var view = module.GetComponent<PhotonView>();
        PhotonNetwork.SetLocalPlayer(_client);
        // On the client, both the local discount and an incoming price of 1 leave the price at 30,
        // so only the master's prices count.
        keeper.ItemDiscountApply();
        view.RPC("ReceiveExpansionPrice", RpcTarget.Others, 1);
        Assert.Equal(30, module.PriceK);
        PhotonNetwork.SetLocalPlayer(_host);
        // From the host, the price RPC is applied and sets the price to 7.
        view.RPC("ReceiveExpansionPrice", RpcTarget.Others, 7);
        Assert.Equal(7, module.PriceK);
    }

    [Fact]
    public void ClientSeesTheHostsUpgradesAndEnablesItsPocket()
    {
        var cart = Cart(Vector3.zero, 600);
        World.Install(cart, UpgradeKind.Compression, UpgradeKind.Pocket);
        // The host makes a new room, where its published upgrades reach a client that joins.
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.CreateRoom("Next cart room");
        Host.Run(0.3f);
        PhotonNetwork.SetLocalPlayer(PhotonNetwork.CurrentRoom!.AddPlayer("Client"));
        Host.Level(RunManager.Level);
        var copy = Cart(Vector3.zero, 600);
        // The client avatar holds the copy so the readout is drawn and its lines can be checked.
        var avatar = new GameObject("Client").AddComponent<PlayerAvatar>();
        avatar.physGrabber = avatar.gameObject.AddComponent<PhysGrabber>();
        avatar.physGrabber.grabbed = true;
        avatar.physGrabber.grabbedPhysGrabObject = copy.GetComponent<PhysGrabObject>();
        Host.Run(0.5f);
        var status = Compressor.Status(copy)!;
        Assert.Equal(1, status.Compression);
        Assert.Equal(20f, status.CompressionPercent);
        // The pocket component is added on the client's copy from the received data alone.
        Assert.NotNull(copy.GetComponent<CartPocket>());
        Assert.Contains(GUI.LastFrame, drawn => drawn.Text == "Compression  Lv1  (20%)");
        Assert.Contains(GUI.LastFrame, drawn => drawn.Text == "Pocket  Enabled (empty cart only)");
    }

    [Fact]
    public void UnparsableSnapshotEntriesAreDroppedAndTheRestKept()
    {
        // Entries are split by semicolon and fields by comma, with the view ID first. 501 is well
        // formed; 502 has a negative charge, "x" has no fields, and 503 has charge 2.00 above its
        // 1.00 capacity. In the upgrade list, 602 has a negative field, 603 too few fields and 604
        // NaN values.
        _host.SetCustomProperties(new Hashtable
        {
            { "ccs:carts", "501,0.50,1.00;502,-1,1.00;x;503,2.00,1.00;" },
            { "cw:upgrades", "601,2,1,0,1,40,25,50,0;602,-1,0,0,0,0,0,0,0;603,1;604,1,1,0,0,NaN,NaN,NaN,0;" },
        });
        // Running as the client reads the host's properties; each bad entry is dropped alone while
        // the valid ones are still read.
        As(_client);
        Assert.Equal(0.5f, NetworkSession.RemoteBattery(501)!.Charge);
        Assert.Null(NetworkSession.RemoteBattery(502));
        Assert.Null(NetworkSession.RemoteBattery(503));
        Assert.Equal(2, WorkshopNetwork.Remote(601)!.Compression);
        Assert.True(WorkshopNetwork.Remote(601)!.Pocket);
        Assert.Null(WorkshopNetwork.Remote(602));
        Assert.Null(WorkshopNetwork.Remote(603));
        Assert.Null(WorkshopNetwork.Remote(604));
    }

    [Fact]
    public void ClientNeverSaves()
    {
        // As the client, neither the plug-in's save file nor the legacy plug-in's save file may be
        // written.
        PhotonNetwork.SetLocalPlayer(_client);
        StatsManager.instance.SaveGame("client save");
        Assert.False(File.Exists(Host.SaveFile("CartChargingStation", "client save")));
        Assert.False(File.Exists(Host.SaveFile("CartWorkshop", "client save")));
    }
}
