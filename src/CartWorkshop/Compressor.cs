/*
 * Tracks every game cart as it starts. On the authoritative side it reads cart contents through
 * reflection every 0.2 seconds, installs upgrade modules loaded into carts, and asks ScalerCore to
 * shrink carried items and lighten their weight. Upgrades are stored under a save key claimed once
 * per save generation; until a cart claims one, its upgrades collect in a temporary record that is
 * merged in when the key is claimed. Each tick rebuilds the requested scale and weight maps from
 * scratch, then UpdateCompression reconciles them against the scales this component already owns,
 * and UpdateCargoCollision adjusts collision detection for compressed valuables. Install must run
 * first because it fills the reflected handles and creates the single instance; Shutdown undoes
 * the event subscription, collision changes and weight loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using CartChargingStation;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ScalerCore;

namespace CartWorkshop;

internal sealed class Compressor : MonoBehaviour
{
    /// <summary>
    /// Pairs a cart component with the save key it claimed and the save generation that claim
    /// belongs to; Temporary holds upgrades installed while no key is claimed.
    /// </summary>
    private sealed class Cart
    {
        internal readonly Component Body;
        internal string? Key;
        /// <summary>
        /// Starting at -1 makes the first ResolveId call reset the entry unless the current save
        /// generation is itself -1.
        /// </summary>
        internal int Generation = -1;
        internal CartUpgrades Temporary = new CartUpgrades();

        internal Cart(Component body)
        {
            Body = body;
        }
    }

    /// <summary>
    /// Reflected game types and fields, all assigned by Install before the instance exists.
    /// </summary>
    private static Type _valuable = null!;
    private static Type _attributes = null!;
    private static Type _cartType = null!;
    private static FieldInfo _contents = null!;
    private static FieldInfo _grabbed = null!;
    private static FieldInfo _itemId = null!;
    private static FieldInfo _statsInstance = null!;
    private static FieldInfo _purchased = null!;
    private static Compressor? _instance;
    /// <summary>
    /// Time gate that limits Update's work to one pass every 0.2 seconds.
    /// </summary>
    private float _nextTick;
    private readonly List<Cart> _carts = new List<Cart>();
    // Only scales applied by this component; manual scales remain outside this map.
    private readonly Dictionary<GameObject, float> _ownedScales = new Dictionary<GameObject, float>();
    /// <summary>
    /// Target scale factor per item for the current tick; when several carts hold the same item,
    /// the smallest factor is kept.
    /// </summary>
    private readonly Dictionary<GameObject, float> _requested = new Dictionary<GameObject, float>();
    /// <summary>
    /// Weight factor per item for the current tick, handed to CartWeight.UpdateLoads; an empty map
    /// removes every reduction.
    /// </summary>
    private readonly Dictionary<Component, float> _requestedWeight = new Dictionary<Component, float>();
    /// <summary>
    /// Scratch list, so entries are not removed from _ownedScales while it is being enumerated.
    /// </summary>
    private readonly List<GameObject> _restore = new List<GameObject>();
    /// <summary>
    /// The collision mode each switched rigidbody had before the switch, so it can be put back
    /// later.
    /// </summary>
    private readonly Dictionary<Rigidbody, CollisionDetectionMode> _cargoCollisionModes =
        new Dictionary<Rigidbody, CollisionDetectionMode>();
    /// <summary>
    /// Rebuilt on every call to UpdateCargoCollision; switched bodies missing from it get their
    /// original mode back.
    /// </summary>
    private readonly HashSet<Rigidbody> _protectedCargo = new HashSet<Rigidbody>();
    private readonly List<Rigidbody> _releasedCargo = new List<Rigidbody>();
    /// <summary>
    /// Keys claimed by default truck carts during _defaultCartGeneration; PocketStockLimit counts
    /// these.
    /// </summary>
    private readonly HashSet<string> _defaultCarts = new HashSet<string>(StringComparer.Ordinal);
    private int _defaultCartGeneration = -1;

    /// <summary>
    /// GameType and Field throw when a game member is missing, which aborts before the component is
    /// created; Plugin.Awake catches the exception and calls Shutdown, which then returns early.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        _cartType = Plugin.GameType("PhysGrabCart");
        _valuable = Plugin.GameType("ValuableObject");
        _attributes = Plugin.GameType("ItemAttributes");
        _contents = Plugin.Field(_cartType, "itemsInCart");
        _grabbed = Plugin.Field(Plugin.GameType("PhysGrabObject"), "grabbed");
        _itemId = Plugin.Field(_attributes, "instanceName");
        var statsType = Plugin.GameType("StatsManager");
        _statsInstance = Plugin.Field(statsType, "instance");
        _purchased = Plugin.Field(statsType, "itemsPurchased");
        _instance = Plugin.Instance!.gameObject.AddComponent<Compressor>();
        // ScalerCore removes old controllers on respawn and emits a fresh-object
        // event. Preserve CartWorkshop-owned scale state on that exact replacement.
        ScaleManager.ObjectRespawned += _instance.OnRespawn;
        // The postfix on the cart's Start adds each cart that starts after installation to _carts.
        harmony.Patch(Plugin.Method(_cartType, "Start"),
            postfix: new HarmonyMethod(typeof(Compressor), nameof(RegisterCart)));
    }

    /// <summary>
    /// Counts pocket modules still sellable. For each purchased "Item Cart " entry it takes the
    /// bought count minus pocket upgrades saved under that item's key prefix. It adds default carts
    /// of the current generation that have no pocket and subtracts pending pocket purchases.
    /// Example: 3 bought with 1 pocketed gives 2, one unpocketed default cart makes 3, and 1
    /// pending leaves 2.
    /// </summary>
    internal static int PocketStockLimit()
    {
        // Returns 0 when the instance, the stats singleton or its purchase dictionary is
        // unavailable.
        if (_instance == null || _statsInstance.GetValue(null) is not object stats ||
            _purchased.GetValue(stats) is not IDictionary purchases)
        {
            return 0;
        }

        const string prefix = "Item Cart ";
        var total = 0;
        foreach (DictionaryEntry entry in purchases)
        {
            if (entry.Key is not string name || !name.StartsWith(prefix, StringComparison.Ordinal) ||
                entry.Value is not int baseline || baseline <= 0)
            {
                continue;
            }

            // Clamping per entry stops an item with more saved pockets than purchases from
            // reducing the count for other items.
            total += Math.Max(0, baseline - CartSave.CountPocketUpgrades("item:" + name + "/"));
        }

        // The default-cart set counts only when it was built in the current save generation; a set
        // left from an earlier generation is ignored.
        if (_instance._defaultCartGeneration == CartSave.Generation)
        {
            foreach (var key in _instance._defaultCarts)
            {
                if (!CartSave.Get(key).Pocket)
                {
                    total++;
                }
            }
        }

        return Math.Max(0, total - RunState.PendingPocket);
    }

    /// <summary>
    /// A second call returns immediately because _instance is already null.
    /// </summary>
    internal static void Shutdown()
    {
        if (_instance == null)
        {
            return;
        }

        ScaleManager.ObjectRespawned -= _instance.OnRespawn;
        // With authority false, nothing is protected, so every switched rigidbody gets its
        // recorded mode back.
        _instance.UpdateCargoCollision(false);
        _instance._requestedWeight.Clear();
        // Pushing the cleared map makes CartWeight drop all weight reductions made by this
        // component.
        CartWeight.UpdateLoads(_instance._requestedWeight);
        UnityEngine.Object.Destroy(_instance);
        _instance = null;
    }

    private static void RegisterCart(Component __instance)
    {
        _instance?._carts.Add(new Cart(__instance));
    }

    /// <summary>
    /// The host reads local state. A client reads the networked status by the cart's view ID. The
    /// result is null when there is no usable session, the cart has no view, or the cart is not
    /// tracked.
    /// </summary>
    internal static CartUpgrades? Status(Component body)
    {
        if (_instance == null || !NetworkSession.Usable)
        {
            return null;
        }

        if (!Plugin.Authority())
        {
            var view = body.GetComponent<PhotonView>();
            return view == null ? null : WorkshopNetwork.Remote(view.ViewID);
        }

        var cart = _instance._carts.Find(entry => entry.Body == body);
        return cart == null ? null : _instance.ResolveStatus(cart);
    }

    /// <summary>
    /// Only carts with a positive view ID are written; the view ID is the key, so a repeated ID
    /// overwrites the earlier entry.
    /// </summary>
    internal static void Collect(SortedDictionary<int, CartUpgrades> destination)
    {
        if (_instance == null)
        {
            return;
        }

        foreach (var cart in _instance._carts)
        {
            if (cart.Body != null &&
                cart.Body.TryGetComponent(out PhotonView view) &&
                view.ViewID > 0)
            {
                destination[view.ViewID] = _instance.ResolveStatus(cart);
            }
        }
    }

    /// <summary>
    /// Resolving the key first makes a claimed cart read its saved upgrades and an unclaimed cart
    /// its temporary record. The derived percentages are then recomputed from the levels, for
    /// example StaminaLevel 2 with a StandingBonus of 5 gives 10.
    /// </summary>
    private CartUpgrades ResolveStatus(Cart cart)
    {
        ResolveId(cart);
        var status = cart.Key == null ? cart.Temporary : CartSave.Get(cart.Key);

        status.CompressionPercent = Settings.GlobalPercent(status.Compression);
        status.StandingBonusPercent = status.StaminaLevel * Settings.StandingBonus;
        status.CrouchBonusPercent = status.StaminaLevel * Settings.CrouchBonus;
        status.WeightReductionPercent = WeightReduction(status.WeightLevel);
        return status;
    }

    /// <summary>
    /// The order matters. Modules are installed and requests are built before UpdateCompression and
    /// UpdateCargoCollision read _requested, and CartWeight receives the weight map on every tick,
    /// which stays empty on clients.
    /// </summary>
    private void Update()
    {
        if (Time.time < _nextTick)
        {
            return;
        }
        _nextTick = Time.time + 0.2f;
        // Carts whose body was destroyed are dropped first, so later loops can use Body directly.
        _carts.RemoveAll(cart => cart.Body == null);
        // Requests start empty each tick; an owned item that is not requested again is restored in
        // UpdateCompression.
        _requested.Clear();
        _requestedWeight.Clear();

        // Installation and automatic scale decisions are authoritative.
        var authority = Plugin.Authority();
        if (authority && (Plugin.Mission() || Plugin.Preparation()))
        {
            // No purchase or installation outside run/shop.
            if (WorkshopShop.CanUse)
            {
                foreach (var cart in _carts)
                {
                    ResolveId(cart);
                    // Skip inactive or stowed carts.
                    if (!cart.Body.gameObject.activeInHierarchy || CartPocket.IsStowed(cart.Body.gameObject))
                    {
                        continue;
                    }
                    if (_contents.GetValue(cart.Body) is IList items)
                    {
                        ReadCart(cart, items);
                    }
                }
            }
        }

        if (authority)
        {
            UpdateCompression();
        }
        else
        {
            // Clients keep no ownership, so they never restore scales and UpdateCargoCollision
            // protects nothing.
            _ownedScales.Clear();
        }
        UpdateCargoCollision(authority);
        CartWeight.UpdateLoads(_requestedWeight);

        // Clients enable pockets from the host's networked status.
        if (!authority && NetworkSession.Usable)
        {
            foreach (var cart in _carts)
            {
                if (cart.Body.gameObject.activeInHierarchy &&
                    (Status(cart.Body)?.Pocket ?? false))
                {
                    // Runs on every tick for each active cart whose networked status reports a
                    // pocket.
                    CartPocket.Enable(cart.Body);
                }
            }
        }
    }

    /// <summary>
    /// Makes two passes over the cart's items: the first consumes upgrade modules, the second
    /// builds the scale and weight requests from the updated levels.
    /// </summary>
    private void ReadCart(Cart cart, IList items)
    {
        var upgrades = ResolveStatus(cart);
        foreach (var obj in items)
        {
            if (!(obj is Component item) || item == null || !item.gameObject.activeInHierarchy ||
                !WorkshopShop.TryGetModule(item.gameObject, out var module))
            {
                continue;
            }
            // A module held by a player is left alone, so it is not consumed from the player's
            // hand.
            if (_grabbed.GetValue(item) is bool held && held)
            {
                continue;
            }

            // The int.MaxValue checks keep the +1 from overflowing. If GlobalPercent(5) equals
            // GlobalPercent(4), a compression module on a level-4 cart is not installed and stays
            // in the cart.
            var upgradable = module switch
            {
                UpgradeKind.Compression =>
                    // Stops once another level would not raise the percent.
                    upgrades.Compression < int.MaxValue &&
                    Settings.GlobalPercent(upgrades.Compression + 1) >
                    Settings.GlobalPercent(upgrades.Compression),
                UpgradeKind.Stamina =>
                    upgrades.StaminaLevel < int.MaxValue,
                UpgradeKind.Pocket => !upgrades.Pocket,
                UpgradeKind.Weight =>
                    // Stops once another level would not raise the percent.
                    upgrades.WeightLevel < int.MaxValue &&
                    WeightReduction(upgrades.WeightLevel + 1) >
                    WeightReduction(upgrades.WeightLevel),
                _ => false,
            };
            if (!upgradable)
            {
                continue;
            }
            // A failed installation leaves the item loaded for a later tick.
            if (!WorkshopShop.TryInstallModule(item.gameObject))
            {
                continue;
            }
            // Levels are raised only after TryInstallModule has succeeded.
            switch (module)
            {
                case UpgradeKind.Compression:
                    upgrades.Compression++;
                    break;
                case UpgradeKind.Stamina:
                    upgrades.StaminaLevel++;
                    break;
                case UpgradeKind.Pocket:
                    upgrades.Pocket = true;
                    break;
                case UpgradeKind.Weight:
                    upgrades.WeightLevel++;
                    break;
            }
            Plugin.Log($"{WorkshopShop.Label(module)} installed on " +
                       $"{cart.Key ?? cart.Body.name}.");
        }

        // Restores persisted/bought stock carts independent of demand.
        if (upgrades.Pocket)
        {
            // Pockets are enabled on every pass for carts that have one, not only when a pocket
            // module was just installed.
            CartPocket.Enable(cart.Body);
        }

        // Nested carts and shop modules are never compressed.
        foreach (var obj in items)
        {
            if (!(obj is Component item) || item == null || !item.gameObject.activeInHierarchy ||
                item.GetComponent(_cartType) != null ||
                WorkshopShop.IsShopItem(item.gameObject))
            {
                continue;
            }

            var valuable = item.GetComponent(_valuable) != null;
            // Only valuables, or items that carry item attributes, are compressed or lightened.
            if (!valuable && item.GetComponent(_attributes) == null)
            {
                continue;
            }

            // The strongest weight reduction wins for items referenced by several carts.
            var weightFactor = 1f - WeightReduction(upgrades.WeightLevel) / 100f;
            // Example: WeightLevel 3 with a WeightReduction of 10 gives 30 percent, so the factor
            // is 0.7; a factor of 1 means no reduction and is not recorded.
            if (weightFactor < 1f &&
                (!_requestedWeight.TryGetValue(item, out var currentWeight) || weightFactor < currentWeight))
            {
                _requestedWeight[item] = weightFactor;
            }

            var percent = Settings.CompressionPercent(valuable, upgrades.Compression);
            if (percent <= 0f)
            {
                continue;
            }
            // A grabbed item stays requested only if it is already owned, so grabbing never starts
            // a new shrink but does not interrupt one that is under way.
            if (_grabbed.GetValue(item) is bool grabbed && grabbed && !_ownedScales.ContainsKey(item.gameObject))
            {
                continue;
            }
            // A smaller target wins automatically for items referenced by
            // several carts; larger requests cannot scale it upward.
            var factor = 1f - percent / 100f;
            if (!_requested.TryGetValue(item.gameObject, out var current) || factor < current)
            {
                _requested[item.gameObject] = factor;
            }
        }
    }

    /// <summary>
    /// The cap at 99 keeps the weight factor above zero; at level 12 with a setting of 10, the
    /// result is 99 and the factor is 0.01.
    /// </summary>
    private static float WeightReduction(int level) =>
        Mathf.Min(99f, level * Settings.WeightReduction);

    // Generations are checked per cart entry. Claim only one live cart per key
    // so same-named default carts never merge; later carts stay temporary.
    private void ResolveId(Cart cart)
    {
        // Fast path for a cart that has already claimed a key in this generation.
        if (cart.Generation == CartSave.Generation && cart.Key != null)
        {
            return;
        }
        // A new save generation discards the previous key and any temporary upgrades left from the
        // old generation.
        if (cart.Generation != CartSave.Generation)
        {
            cart.Generation = CartSave.Generation;
            cart.Temporary = new CartUpgrades();
            cart.Key = null;
        }

        string? key = null;
        // Carts with item attributes are keyed by their instance name. Other carts are default
        // truck carts keyed by their cleaned object name, so "Cart(Clone)" becomes
        // "truck:default:Cart".
        var attributes = cart.Body.GetComponent(_attributes);
        if (attributes != null)
        {
            var instance = _itemId.GetValue(attributes) as string;
            if (!string.IsNullOrEmpty(instance))
            {
                key = "item:" + instance;
            }
        }
        else
        {
            key = "truck:default:" + cart.Body.name.Replace("(Clone)", "").Trim();
        }
        // With no key, or a key already held by another cart in the same scene, Key stays null and
        // the claim is tried again on the next call.
        if (key == null || _carts.Exists(other => !ReferenceEquals(other, cart) &&
                other.Body != null && other.Body.gameObject.scene == cart.Body.gameObject.scene &&
                other.Key == key))
        {
            return;
        }

        cart.Key = key;
        if (attributes == null)
        {
            // The default-cart set is reset lazily, on the first default claim of a new
            // generation.
            if (_defaultCartGeneration != CartSave.Generation)
            {
                _defaultCarts.Clear();
                _defaultCartGeneration = CartSave.Generation;
            }
            _defaultCarts.Add(key);
        }
        // Merge temporary upgrades once, never overwriting an existing higher level.
        var actual = CartSave.Get(key);
        actual.Compression = Math.Max(actual.Compression, cart.Temporary.Compression);
        actual.StaminaLevel = Math.Max(actual.StaminaLevel, cart.Temporary.StaminaLevel);
        actual.WeightLevel = Math.Max(actual.WeightLevel, cart.Temporary.WeightLevel);
        actual.Pocket |= cart.Temporary.Pocket;
        cart.Temporary = new CartUpgrades();
    }

    /// <summary>
    /// First restores owned scales that are no longer needed, then applies or updates the requested
    /// ones.
    /// </summary>
    private void UpdateCompression()
    {
        _restore.Clear();
        foreach (var pair in _ownedScales)
        {
            // Restore anything no cart still needs. With KeepValuablesCompressed,
            // scaled valuables stay small after leaving the cart.
            if (pair.Key == null || (!_requested.ContainsKey(pair.Key) &&
                    (!Settings.KeepValuablesCompressed ||
                     pair.Key.GetComponent(_valuable) == null ||
                     pair.Key.GetComponent(_attributes) != null ||
                     !ScaleManager.IsScaled(pair.Key))))
            {
                _restore.Add(pair.Key);
            }
        }
        foreach (var body in _restore)
        {
            // The prior factor is read before removal; 1 minus it is the fallback restore
            // distance.
            var priorFactor = _ownedScales[body];
            _ownedScales.Remove(body);
            if (body != null)
            {
                // Restore from the current size at the configured speed.
                var controller = ScaleManager.GetController(body);
                if (controller != null && controller.IsScaled)
                {
                    var options = controller.CurrentOptions;
                    options.RestoreSpeed = TransitionSpeed(
                        body, controller, 1f, 1f - priorFactor, Settings.RestoreSeconds);
                    ScaleManager.ForceUpdateOptions(body, options);
                    ScaleManager.ForceRestore(body);
                }
            }
        }
        foreach (var request in _requested)
        {
            var body = request.Key;
            if (body == null)
            {
                continue;
            }
            var owned = _ownedScales.TryGetValue(body, out var ownedFactor);
            // Options are sent only for a new request, a changed factor, or a scale that is no
            // longer active, so identical options are not reapplied on every tick.
            if (!owned || !Mathf.Approximately(ownedFactor, request.Value) ||
                !ScaleManager.IsScaled(body))
            {
                var options = ScaleOptions.Default;
                options.Factor = request.Value;
                options.Speed = TransitionSpeed(
                    body, ScaleManager.GetController(body), request.Value,
                    Mathf.Abs((owned ? ownedFactor : 1f) - request.Value),
                    Settings.CompressSeconds);
                // Example: a factor of 0.6 with RestoreSeconds at 2 gives 0.2 per second; the
                // minimum keeps the speed positive when the factor is 1.
                options.RestoreSpeed = Mathf.Max(
                    1e-6f,
                    (1f - request.Value) / Settings.RestoreSeconds);
                // Interaction colliders remain full size.
                options.AllowedTargets = ScaleTargets.Visual | ScaleTargets.Hitbox;
                options.Duration = 0f;
                options.PreserveMass = true;
                options.SuppressValueDropExpand = true;
                options.SuppressImpactFlash = true;
                options.SuppressCameraShake = true;
                options.IgnoreBonkExpand = true;
                options.RejectExternalApply = true;
                // Ownership is recorded before applying and is removed again if ApplyIfNotScaled
                // fails.
                _ownedScales[body] = request.Value;

                if (owned)
                {
                    // An owned item is already scaled by this component, so ForceApply replaces
                    // the earlier options.
                    ScaleManager.ForceApply(body, options);
                    continue;
                }

                // ApplyIfNotScaled fails on an already-active manual scale;
                // drop ownership in that event.
                if (!ScaleManager.ApplyIfNotScaled(body, options))
                {
                    _ownedScales.Remove(body);
                }
            }
        }
    }

    /// <summary>
    /// Protects only requested, owned, non-kinematic valuables and returns every other switched
    /// body to its recorded mode.
    /// </summary>
    private void UpdateCargoCollision(bool authority)
    {
        _protectedCargo.Clear();
        if (authority)
        {
            foreach (var body in _requested.Keys)
            {
                if (body != null && _ownedScales.ContainsKey(body) &&
                    body.GetComponent(_valuable) != null && body.TryGetComponent(out Rigidbody rigidbody) &&
                    !rigidbody.isKinematic)
                {
                    _protectedCargo.Add(rigidbody);
                    // Discrete compressed valuables switch to speculative collision.
                    if (rigidbody.collisionDetectionMode == CollisionDetectionMode.Discrete &&
                        !_cargoCollisionModes.ContainsKey(rigidbody))
                    {
                        // Only Discrete bodies are switched, and the original mode is recorded
                        // once.
                        _cargoCollisionModes.Add(rigidbody, rigidbody.collisionDetectionMode);
                        rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                    }
                }
            }
        }

        // Restore the original mode for cargo that is no longer protected.
        _releasedCargo.Clear();
        foreach (var pair in _cargoCollisionModes)
        {
            var rigidbody = pair.Key;
            if (rigidbody == null || !_protectedCargo.Contains(rigidbody))
            {
                // The mode is reverted only if it is still speculative, so a mode changed
                // elsewhere in the meantime is kept.
                if (rigidbody != null && rigidbody.collisionDetectionMode == CollisionDetectionMode.ContinuousSpeculative)
                {
                    rigidbody.collisionDetectionMode = pair.Value;
                }
                _releasedCargo.Add(pair.Key);
            }
        }
        // Entries are removed after enumeration, because the dictionary cannot change while it is
        // being iterated.
        foreach (var rigidbody in _releasedCargo)
        {
            _cargoCollisionModes.Remove(rigidbody);
        }
    }

    /// <summary>
    /// Speed is the distance still to travel, normalized by the original scale's length, divided by
    /// the given seconds. Example: current scale (1,1,1) toward 0.6 is a distance of about 0.693,
    /// divided by about 1.732 gives 0.4, and over 2 seconds that is 0.2 per second. The fallback
    /// distance applies without a controller or with a near-zero original scale.
    /// </summary>
    private static float TransitionSpeed(
        GameObject body, ScaleController controller, float targetFactor, float fallbackDistance,
        float seconds)
    {
        var distance = fallbackDistance;
        if (controller != null)
        {
            var original = controller.OriginalScale;
            if (original.sqrMagnitude > 1e-6f)
            {
                var now = (controller.ScaleTarget != null ? controller.ScaleTarget : body.transform)
                    .localScale;
                distance = Vector3.Distance(now, original * targetFactor) / original.magnitude;
            }
        }
        return Mathf.Max(1e-6f, distance / seconds);
    }

    // Preserve only a CartWorkshop-owned scale onto the respawned object.
    private void OnRespawn(GameObject old, GameObject fresh, ScaleController _)
    {
        // Objects this component never scaled are ignored; for owned ones, the factor moves to the
        // fresh object.
        if (_ownedScales.TryGetValue(old, out var requestedFactor))
        {
            _ownedScales.Remove(old);
            _ownedScales[fresh] = requestedFactor;
        }
    }
}
