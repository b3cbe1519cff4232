using CartChargingStation;
using UnityEngine;
using Xunit;

namespace CartWorkshop.Tests;

/// <summary>Builds the game's objects of a scene as the game's level would hold them.</summary>
internal static class World
{
    public static readonly int GrabLayer = LayerMask.NameToLayer("PhysGrabObject");

    /// <summary>A new run in a new scene of that level.</summary>
    public static void NewRun(string level)
    {
        RunManager.instance.ResetProgress();
        Host.Level(level);
    }

    public static Transform Child(GameObject parent, string name, Vector3 position, Vector3 scale)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent.transform, false);
        child.localPosition = position;
        child.localScale = scale;
        return child;
    }

    /// <summary>A cart with a floor plate, a basket box above it, a body mesh and a handle.</summary>
    public static PhysGrabCart Cart(Vector3 at, string? instanceName = null, bool small = false)
    {
        var cart = new GameObject("Cart") { layer = GrabLayer };
        cart.transform.position = at;
        cart.AddComponent<Rigidbody>().mass = 4f;
        cart.AddComponent<BoxCollider>().size = new Vector3(1f, 0.2f, 1.6f);
        cart.AddComponent<PhysGrabObject>();
        if (instanceName != null) cart.AddComponent<ItemAttributes>().instanceName = instanceName;
        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.transform.SetParent(cart.transform, false);
        body.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        body.transform.localScale = new Vector3(1f, 0.8f, 1.6f);
        var grab = cart.AddComponent<PhysGrabCart>();
        grab.isSmallCart = small;
        grab.inCart = Child(cart, "In Cart", new Vector3(0f, 0.5f, 0f), new Vector3(0.9f, 0.6f, 1.4f));
        grab.handlePoint = Child(cart, "Handle", new Vector3(0f, 0.8f, -1f), Vector3.one);
        grab.cartMesh = body.GetComponent<MeshRenderer>();
        grab.physGrabObjectGrabArea = cart.AddComponent<PhysGrabObjectGrabArea>();
        return grab;
    }

    /// <summary>A small grabbable cube; put at a cart's position it rests in the cart.</summary>
    public static GameObject Item(Vector3 at, params Type[] components)
    {
        var item = GameObject.CreatePrimitive(PrimitiveType.Cube);
        item.layer = GrabLayer;
        item.transform.position = at + Vector3.up * 0.5f;
        item.transform.localScale = Vector3.one * 0.2f;
        item.AddComponent<Rigidbody>().mass = 2f;
        item.AddComponent<PhysGrabObject>();
        foreach (var component in components) item.AddComponent(component);
        return item;
    }

    /// <summary>An expansion item as the shop and the truck make them in single player.</summary>
    public static ExpansionItem Expansion(UpgradeKind kind, Vector3 at, bool forSale = false, int price = 0)
    {
        var battery = ExpansionShop.BuildBatteryPrefab(false, kind);
        battery.transform.position = at + Vector3.up * 0.5f;
        var item = battery.GetComponent<ExpansionItem>();
        item.Kind = kind;
        item.ForSale = forSale;
        item.PriceK = price;
        battery.SetActive(true);
        return item;
    }

    /// <summary>Puts modules of those kinds in the cart and lets the workshop install them.</summary>
    public static CartUpgrades Install(PhysGrabCart cart, params UpgradeKind[] kinds)
    {
        foreach (var kind in kinds) Expansion(kind, cart.transform.position);
        Host.Run(0.5f);
        return Compressor.Status(cart)!;
    }

    public static CartBatteryState Battery(Component cart) => cart.GetComponent<CartReadout>().BatteryForDisplay();

    /// <summary>The text both side panels of the cart's readout draw, matched against the digits of text.</summary>
    public static void AssertShows(Component cart, string text)
    {
        var panels = cart.GetComponentsInChildren<MeshFilter>().Where(filter => filter.name == "Crystal charge").ToArray();
        Assert.Equal(2, panels.Length);
        var expected = new Mesh();
        ChargeDigits.Draw(expected, text, 1f, 1f);
        var want = expected.vertices;
        var drawn = panels[0].sharedMesh!.vertices;
        Assert.Equal(want.Length, drawn.Length);
        var scale = drawn[0].y / want[0].y;
        for (var i = 0; i < want.Length; i++)
            Assert.True(Vector3.Distance(drawn[i], want[i] * scale) < 1e-4f, $"{text}: vertex {i} differs");
    }
}
