/*
 * Exercises the cart held by the local player: stamina recovery while holding an upgraded cart,
 * the held item's localized name, the upgrade readout, and turning a cart toward its holder. Each
 * test starts a fresh run with World.NewRun, builds a player whose grabber points at the held
 * object, then advances simulated time with Host.Run and reads the result. Player must be built
 * after the cart exists, since it looks up the held object's PhysGrabObject at creation.
 */
using System.Globalization;
using CartChargingStation;
using UnityEngine;
using UnityEngine.Localization;
using Xunit;

namespace CartWorkshop.Tests;

[Collection("Game")]
public sealed class HeldCartTests
{
    /// <summary>The local player, holding what is given.</summary>
    private static (PlayerController Controller, PlayerAvatar Avatar) Player(Component? held)
    {
        // A null held object leaves grabbed false and no grabbed object, so the same helper also
        // builds an empty-handed player.
        var player = new GameObject("Player");
        var avatar = player.AddComponent<PlayerAvatar>();
        avatar.physGrabber = player.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        avatar.physGrabber.grabbed = held != null;
        avatar.physGrabber.grabbedPhysGrabObject = held == null ? null! : held.GetComponent<PhysGrabObject>();
        var controller = player.AddComponent<PlayerController>();
        controller.playerAvatarScript = avatar;
        return (controller, avatar);
    }

    /// <summary>
    /// Zeroes energy and runs one simulated second, so the return value is the energy regained per
    /// second in the player's current pose.
    /// </summary>
    private static float Recovered(PlayerController controller)
    {
        controller.EnergyCurrent = 0f;
        Host.Run(1f);
        return controller.EnergyCurrent;
    }

    [Fact]
    public void HoldingAStaminaCartSpeedsRecoveryStandingAndCrouched()
    {
        // The expected rates fit a base of 2 per second standing and 3 crouched or crawling,
        // raised to 3 standing and doubled to 6 crouched while the two-stamina cart is held.
        World.NewRun(RunManager.Level);
        var cart = World.Cart(Vector3.zero);
        World.Install(cart, UpgradeKind.Stamina, UpgradeKind.Stamina);
        var (controller, avatar) = Player(cart);
        Assert.Equal(3f, Recovered(controller), 1);
        avatar.isCrouching = true;
        Assert.Equal(6f, Recovered(controller), 1);
        avatar.isCrouching = false;
        avatar.isCrawling = true;
        Assert.Equal(6f, Recovered(controller), 1);
        // Releasing the cart while still crawling drops back to the base crawl rate of 3, which
        // shows the bonus depends on holding and not on pose alone.
        avatar.physGrabber.grabbed = false;
        Assert.Equal(3f, Recovered(controller), 1);
        avatar.isCrawling = false;
        Assert.Equal(2f, Recovered(controller), 1);
    }

    [Fact]
    public void HeldExpansionNamesItselfInTheLocaleLanguage()
    {
        World.NewRun(RunManager.Level);
        Player(World.Expansion(UpgradeKind.Compression, Vector3.zero));
        // Clears the locale before applying the code, so a null code measures the fallback rather
        // than whatever the previous call left.
        string Shown(string? code)
        {
            LocalizationManager.instance.ActiveLocale = null!;
            if (code != null)
            {
                LocalizationManager.instance.ActiveLocale = new GameLocale { LocaleReference = new Locale { Identifier = new LocaleIdentifier(code) } };
            }
            Host.Run(0.05f);
            return ItemInfoUI.instance.messageText;
        }
        // Both "ja" and "ja-JP" give the Japanese name while "jam" falls back to English, so
        // matching goes by whole language, not by string prefix.
        Assert.Equal("Cargo Compressor", Shown(null));
        Assert.Equal("積荷コンプレッサー", Shown("ja"));
        Assert.Equal("積荷コンプレッサー", Shown("ja-JP"));
        Assert.Equal("Cargo Compressor", Shown("jam"));
    }

    [Fact]
    public void HeldUpgradedCartDrawsItsReadoutInInvariantCulture()
    {
        World.NewRun(RunManager.Level);
        var culture = CultureInfo.CurrentCulture;
        // German formats decimals with a comma, so a readout built with the current culture would
        // show "1,00" and fail the invariant "1.00" below.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var cart = World.Cart(Vector3.zero);
            World.Install(cart, UpgradeKind.Compression, UpgradeKind.Weight, UpgradeKind.Stamina, UpgradeKind.Pocket);
            var (_, avatar) = Player(cart);
            // A cart that is not grabbed must draw nothing, which also shows GUI.LastFrame holds
            // only the latest frame.
            avatar.physGrabber.grabbed = false;
            Host.Run(0.02f);
            Assert.Empty(GUI.LastFrame);
            avatar.physGrabber.grabbed = true;
            Host.Run(0.02f);
            Assert.Equal(new[]
            {
                "", "Cart upgrades", "Charge  1.00/1.00", "Compression  Lv1  (20%)", "Cargo weight  Lv1  (-20%)",
                "Stamina Lv1  +25% stand / +50% crouch", "Pocket  Enabled (empty cart only)",
            }, GUI.LastFrame.Select(drawn => drawn.Text));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    /// <summary>A cart at that place, held by one player standing at the offset from it.</summary>
    private static (PhysGrabCart Cart, Rigidbody Body) HeldBy(Vector3 at, Vector3 holder)
    {
        var cart = World.Cart(at);
        var (_, avatar) = Player(cart);
        avatar.transform.position = at + holder;
        // Adding the grabber to the grab area's list is what makes the cart count as held by this
        // player for the turning logic.
        cart.physGrabObjectGrabArea.listOfAllGrabbers.Add(avatar.physGrabber);
        var body = cart.GetComponent<Rigidbody>();
        body.angularVelocity = new Vector3(0.5f, 0f, 0.25f);
        return (cart, body);
    }

    [Fact]
    public void CartHeldByOneGrabberTurnsTowardIt()
    {
        World.NewRun(RunManager.Level);
        var (_, body) = HeldBy(Vector3.zero, new Vector3(1f, 0f, -1f));
        var (_, behind) = HeldBy(new Vector3(5f, 0f, 0f), new Vector3(0f, 0f, 3f));
        Host.Run(0.02f);
        // The holder sits at 45 degrees off, so the expected yaw rate is -45 × Deg2Rad × 3, about
        // -2.356 rad/s.
        Assert.Equal(-45f * Mathf.Deg2Rad * 3f, body.angularVelocity.y, 3);
        Assert.Equal(0.5f, body.angularVelocity.x);
        Assert.Equal(0.25f, body.angularVelocity.z);
        // The holder on the +z side is expected to give 2.5, not the angle rule's value.
        Assert.Equal(2.5f, behind.angularVelocity.y);
    }

    [Fact]
    public void CartHeldByTwoStowedOrKinematicIsLeftAlone()
    {
        World.NewRun(RunManager.Level);
        var holder = new Vector3(1f, 0f, -1f);
        var (shared, sharedBody) = HeldBy(Vector3.zero, holder);
        // A second player's grabber joins the same area, so this cart has two holders.
        shared.physGrabObjectGrabArea.listOfAllGrabbers.Add(Player(shared).Avatar.physGrabber);
        var (_, kinematic) = HeldBy(new Vector3(5f, 0f, 0f), holder);
        kinematic.isKinematic = true;
        var (stowed, stowedBody) = HeldBy(new Vector3(10f, 0f, 0f), holder);
        World.Install(stowed, UpgradeKind.Pocket);
        stowed.GetComponent<ItemEquippable>().RequestEquip(1, 1);
        // Spin is set again after equipping, so any change the equip made cannot hide whether the
        // turning logic left the body alone.
        stowedBody.angularVelocity = new Vector3(0.5f, 0f, 0.25f);
        Host.Run(0.02f);
        foreach (var body in new[] { sharedBody, kinematic, stowedBody })
            Assert.Equal(new Vector3(0.5f, 0f, 0.25f), body.angularVelocity);
    }
}
