/*
 * Gives each regular cart its own crystal battery during a mission or preparation. The truck's
 * charging station fills that battery, and the battery in turn charges the items lying in the
 * cart. Install looks up game types and members by name and patches three game methods: cart Start
 * attaches a CartReadout, the station's ChargeAreaCheck prefix picks the docked cart, and the
 * ChargeItems postfix moves station energy into that cart. Each CartReadout ticks every 0.2 s,
 * fetches its state, passes it to UpdateContents on the host and draws charge/capacity as a
 * seven-segment mesh. The static Carts set is shared by registration, docking, key checks and
 * network collection. ScanDock must have chosen a cart for the same station before ChargeFromTruck
 * can transfer anything.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CartChargingStation
{
    internal static class CartCharge
    {
        /// <summary>
        /// Reflection handles filled in by Install; the patched methods and UpdateContents
        /// dereference them, so Install has to run before any of those methods is called.
        /// </summary>
        private static Type _battery = null;
        private static Type _attributes = null;
        private static FieldInfo _itemId = null;
        private static FieldInfo _small = null;
        private static FieldInfo _contents = null;
        private static FieldInfo _grabbed = null;
        private static FieldInfo _basket = null;
        private static FieldInfo _cartMesh = null;
        private static FieldInfo _stationInstance = null;
        private static FieldInfo _chargeArea = null;
        private static FieldInfo _stationCharge = null;
        private static FieldInfo _stationTotal = null;
        private static FieldInfo _crystalEnergy = null;
        private static FieldInfo _batteryCost = null;
        private static FieldInfo _unchargable = null;
        private static FieldInfo _chargerCylinder = null;
        private static MethodInfo _receiveCharge = null;
        /// <summary>
        /// Stays null unless the integration method exists; when it is set, it returns the amount
        /// the item actually accepted.
        /// </summary>
        private static Func<Component, float, float> _chargeHoragai = null;
        /// <summary>
        /// Every readout added by AttachReadout and removed in OnDestroy; entries can still be
        /// destroyed Unity objects, which is why each loop checks for null.
        /// </summary>
        private static readonly HashSet<CartReadout> Carts = new HashSet<CartReadout>();
        /// <summary>
        /// Docking state written by ScanDock and read by ChargeFromTruck; _nextDockScan throttles
        /// scans to one per 0.2 s, and _loggedTransfer is cleared whenever the docked cart changes.
        /// </summary>
        private static Component _scannedStation;
        private static CartReadout _dockedCart;
        private static float _nextDockScan;
        private static bool _loggedTransfer;

        internal static void Install(Harmony harmony)
        {
            // When the enemy integration is present, resolve its static charge entry point once so
            // cart charging of Horagai goes through that implementation.
            Type enemyBeacon = AccessTools.TypeByName("WeaponUpgradeStation.Integration.EnemyBeacon");
            // The delegate is created only when the method is static and returns float; otherwise
            // it stays null and items without a battery receive nothing.
            MethodInfo chargeProxy = enemyBeacon == null ? null : AccessTools.Method(enemyBeacon, "ReceiveCartCharge", new[] { typeof(Component), typeof(float) });
            if (chargeProxy?.IsStatic == true && chargeProxy.ReturnType == typeof(float))
                _chargeHoragai = (Func<Component, float, float>)chargeProxy.CreateDelegate(typeof(Func<Component, float, float>));

            Type cart = ChargingFeature.GameType("PhysGrabCart");
            _battery = ChargingFeature.GameType("ItemBattery");
            _attributes = ChargingFeature.GameType("ItemAttributes");
            _itemId = ChargingFeature.Field(_attributes, "instanceName");
            Type station = ChargingFeature.GameType("ChargingStation");
            _small = ChargingFeature.Field(cart, "isSmallCart");
            _contents = ChargingFeature.Field(cart, "itemsInCart");
            _basket = ChargingFeature.Field(cart, "inCart");
            _cartMesh = ChargingFeature.Field(cart, "cartMesh");
            _grabbed = ChargingFeature.Field(ChargingFeature.GameType("PhysGrabObject"), "grabbed");
            _stationInstance = ChargingFeature.Field(station, "instance");
            _chargeArea = ChargingFeature.Field(station, "chargeArea");
            _chargerCylinder = ChargingFeature.Field(station, "crystalCylinder");
            _stationCharge = ChargingFeature.Field(station, "chargeFloat");
            _stationTotal = ChargingFeature.Field(station, "chargeTotal");
            _crystalEnergy = ChargingFeature.Field(station, "energyPerCrystal");
            _batteryCost = ChargingFeature.Field(station, "batteryChargeCost");
            _unchargable = ChargingFeature.Field(_battery, "isUnchargable");
            _receiveCharge = ChargingFeature.Method(_battery, "ReceiveCharge", typeof(float), typeof(float));
            // The three patches tie the feature into cart creation, the station's area check and
            // its per-frame item charging.
            harmony.Patch(ChargingFeature.Method(cart, "Start", typeof(void)), postfix: Hook(nameof(AttachReadout)));
            harmony.Patch(ChargingFeature.Method(station, "ChargeAreaCheck", typeof(void)), prefix: Hook(nameof(ScanDock)));
            harmony.Patch(ChargingFeature.Method(station, "ChargeItems", typeof(float)), postfix: Hook(nameof(ChargeFromTruck)));
        }

        private static void AttachReadout(Component __instance)
        {
            // Readouts are only attached during a mission or preparation, and never to the
            // game's small cart.
            if (!(ChargingFeature.Mission.Invoke() || ChargingFeature.Preparation.Invoke()) ||
                _small.GetValue(__instance) is bool smallCart && smallCart)
                return;
            // The basket, mesh and attributes can each be null when the field or component is
            // missing; Initialize falls back accordingly. Registering in Carts makes the cart
            // visible to docking and network sync.
            var readout = __instance.gameObject.AddComponent<CartReadout>();
            readout.Initialize(__instance,
                _basket.GetValue(__instance) as Transform,
                _cartMesh.GetValue(__instance) as MeshRenderer,
                __instance.GetComponent(_attributes));
            Carts.Add(readout);
        }

        internal static void Unregister(CartReadout readout) => Carts.Remove(readout);
        internal static string GetNativeId(Component attributes) => _itemId.GetValue(attributes) as string;

        /// <summary>
        /// Returns true when another live cart in the same scene already uses this key;
        /// GetHostBattery uses this so two carts never share one stored battery.
        /// </summary>
        internal static bool HasCartKey(CartReadout candidate, string key)
        {
            foreach (var cart in Carts)
                if (cart != null && cart != candidate &&
                    cart.gameObject.scene == candidate.gameObject.scene && cart.StateKey == key)
                    return true;
            return false;
        }

        /// <summary>
        /// Maps view id to state for active carts that have a positive view id and a battery; a
        /// later cart with the same id overwrites an earlier one.
        /// </summary>
        internal static void CollectNetworkCarts(SortedDictionary<int, CartBatteryState> carts)
        {
            foreach (var cart in Carts)
                if (cart != null && cart.isActiveAndEnabled && cart.ViewId > 0 &&
                    cart.GetHostBattery() is CartBatteryState state)
                    carts[cart.ViewId] = state;
        }

        // Charges the items lying in a cart from the cart's own crystal battery and merges
        // crystal expansion parts into its capacity.
        internal static void UpdateContents(Component cart, CartBatteryState state, float elapsed)
        {
            // Only the host or an offline game modifies contents; stowed carts and a contents
            // field that is not an IList are left untouched.
            if (!ChargingFeature.Active || !NetworkSession.CanAct ||
                (WorkshopShop.IsStowed?.Invoke(cart.gameObject) ?? false) ||
                _contents.GetValue(cart) is not IList contents) return;

            // crystalCost is the number of cart crystals spent per unit an item receives. For
            // example, batteryChargeCost 0.5 and energyPerCrystal 25 give 0.5 * 100 / 25 = 2.
            // Without valid station values it stays at 0.01.
            float crystalCost = 0.01f;
            if (_stationInstance.GetValue(null) is Component station && station != null &&
                _crystalEnergy.GetValue(station) is int energyPerCrystal && energyPerCrystal > 0 &&
                _batteryCost.GetValue(station) is float batteryCost && batteryCost > 0f)
                crystalCost = batteryCost * 100f / energyPerCrystal;

            foreach (var any in contents)
            {
                if (!(any is Component item) || item == null) continue;
                // Items currently held by a player are skipped.
                if (_grabbed.GetValue(item) is bool grabbed && grabbed) continue;
                // A crystal upgrade merges into the cart's capacity once it can be consumed.
                if (item.TryGetComponent<ExpansionItem>(out var expansion))
                {
                    // Items for sale and non-battery expansions are skipped without charging, and
                    // a consumed part raises capacity but not charge.
                    if (!expansion.ForSale && expansion.Kind == UpgradeKind.Battery &&
                        expansion.Consume())
                    {
                        state.Capacity += ChargingFeature.ExpansionCapacity.Value;
                        ChargingFeature.LogInfo($"Cart upgraded to {state.Capacity:F2} crystals.");
                    }
                    continue;
                }

                // An empty cart still merges expansions; it just charges nothing.
                if (state.Charge <= 0f) continue;

                var battery = item.GetComponentInChildren(_battery);
                if (battery != null && _unchargable.GetValue(battery) is bool unchargable && unchargable) continue;
                // The offer is capped at 20 units per second and at what the cart can pay for.
                // With elapsed 0.2 the rate limit is 4; with Charge 0.03 and crystalCost 0.01 the
                // affordability limit is 3, so 3 is offered.
                float sourceAmount = Mathf.Min(20f * elapsed, state.Charge / crystalCost);
                // Batteries are charged through ItemBattery.ReceiveCharge; items without a battery
                // go through the Horagai charge delegate when it is available. Only the amount
                // actually received is taken from the cart.
                float received = battery == null
                    ? (_chargeHoragai?.Invoke(item, sourceAmount) ?? 0f)
                    : (float)_receiveCharge.Invoke(battery, new object[] { sourceAmount });
                // Clamping at zero keeps the charge from going negative when an item reports more
                // received than the cart could cover.
                state.Charge = Mathf.Max(0f, state.Charge - received * crystalCost);
            }
        }

        // Picks the nearest cart in the station's scene that is within reach of the charger's
        // charge area or crystal cylinder and still has room for charge.
        private static void ScanDock(Component __instance)
        {
            // The throttle applies only to a repeat call from the same station; a different
            // station is scanned immediately.
            if (!ChargingFeature.Active || !NetworkSession.CanAct ||
                (_scannedStation == __instance && Time.time < _nextDockScan)) return;
            _scannedStation = __instance;
            _nextDockScan = Time.time + 0.2f;
            CartReadout best = null;
            // The starting distance of 1.15 m is the reach limit; because the comparison is <=, a
            // later cart at an equal distance replaces an earlier one.
            float bestDistance = 1.15f;
            var chargeArea = _chargeArea.GetValue(__instance) as Transform;
            var cylinder = _chargerCylinder.GetValue(__instance) as Transform;
            foreach (var cart in Carts)
            {
                if (cart == null || !cart.isActiveAndEnabled || cart.gameObject.scene != __instance.gameObject.scene ||
                    (WorkshopShop.IsStowed?.Invoke(cart.gameObject) ?? false)) continue;
                var state = cart.GetHostBattery();
                // Full carts are excluded, so a cart that fills up stops being the docked cart on
                // the next scan.
                if (state == null || state.Charge >= state.Capacity) continue;
                // Distance is measured to the cart's body colliders, so any part of the cart
                // reaching the charger counts.
                float distance = cart.DistanceTo(chargeArea != null ? chargeArea.position : __instance.transform.position);
                if (cylinder != null) distance = Mathf.Min(distance, cart.DistanceTo(cylinder.position));
                if (distance <= bestDistance) { best = cart; bestDistance = distance; }
            }
            // The dock is logged only when a different cart becomes docked, not on every scan.
            if (best != null && best != _dockedCart &&
                best.GetHostBattery() is CartBatteryState bestState)
                ChargingFeature.LogInfo($"Cart dock detected ({bestDistance:F2} m). Charger energy: {(float)_stationCharge.GetValue(__instance):P1}. Cart: {bestState.Charge:F2}/{bestState.Capacity:F2} crystals.");
            if (best != _dockedCart) _loggedTransfer = false;
            _dockedCart = best;
        }

        private static void ChargeFromTruck(Component __instance, ref float __result)
        {
            // Energy moves only when the preceding ScanDock ran for this same station instance.
            if (!ChargingFeature.Active || !NetworkSession.CanAct || _scannedStation != __instance ||
                _dockedCart == null || (WorkshopShop.IsStowed?.Invoke(_dockedCart.gameObject) ?? false))
                return;
            var state = _dockedCart.GetHostBattery();
            if (state == null || state.Charge >= state.Capacity ||
                _crystalEnergy.GetValue(__instance) is not int energyPerCrystal || energyPerCrystal <= 0 ||
                _batteryCost.GetValue(__instance) is not float costPerCrystal || costPerCrystal <= 0f) return;

            // Moves energy from the station's charge into the docked cart, limited by the
            // transfer rate, the cart's free capacity and what the station has left.
            float originalStation = (float)_stationCharge.GetValue(__instance);
            // The transfer is the smallest of three limits. With energyPerCrystal 10,
            // sourcePerCrystal is 0.1; with station charge 0.5, deltaTime 0.02 and 2 free
            // crystals, the limits are 0.004, 2 and 5, so 0.004 crystals move and the station
            // drops to 0.4996.
            const float NativePacketPercentPerSecond = 0.2f;
            float sourcePerCrystal = energyPerCrystal / 100f;

            float crystalAmount = Mathf.Min(new[]
            {
                NativePacketPercentPerSecond * Time.deltaTime,
                state.Capacity - state.Charge,
                originalStation / sourcePerCrystal
            });
            if (crystalAmount <= 0f) return;

            float stationPercent = Mathf.Max(0f, originalStation - crystalAmount * sourcePerCrystal);
            state.Charge = Mathf.Min(state.Capacity, state.Charge + crystalAmount);
            _stationCharge.SetValue(__instance, stationPercent);
            // chargeTotal mirrors the fractional charge as a whole percent clamped to 0–100.
            _stationTotal.SetValue(__instance, Mathf.Clamp((int)(stationPercent * 100f), 0, 100));
            if (!_loggedTransfer)
            {
                _loggedTransfer = true;
                ChargingFeature.LogInfo("Truck charging station started transferring energy to the cart.");
            }
            // The station energy spent, divided by batteryChargeCost, is added to the original
            // ChargeItems result. Continuing the example with cost 0.5: 0.004 * 0.1 / 0.5 =
            // 0.0008.
            __result += crystalAmount * sourcePerCrystal / costPerCrystal;
        }

        private static HarmonyMethod Hook(string name) => new HarmonyMethod(typeof(CartCharge), name);
    }

    // One single-draw-call readout and its charger icon per side. The host reads the cart's
    // battery state directly; other clients show the replicated state for the cart's view.
    internal sealed class CartReadout : MonoBehaviour
    {
        private static readonly Color ReadoutColor = new Color(1f, 0.83f, 0.16f);
        /// <summary>
        /// -1 never matches RunState.Generation, so the first GetHostBattery call always resets and
        /// looks the state up.
        /// </summary>
        private int _batteryGeneration = -1;
        private Mesh _digits;
        private float _textWidth;
        private float _textHeight;
        private Transform _basket;
        private Component _cart;
        private Component _attributes;
        private Photon.Pun.PhotonView _view;
        private CartBatteryState _hostBattery;
        /// <summary>
        /// StateKey is null when the cart has no usable id or when its key was already taken by
        /// another cart.
        /// </summary>
        internal string StateKey { get; private set; }
        internal int ViewId => _view != null ? _view.ViewID : 0;
        private readonly List<GameObject> _panels = new List<GameObject>(2);
        private Collider[] _cartColliders = Array.Empty<Collider>();

        internal void Initialize(Component cart, Transform basket, MeshRenderer body, Component attributes)
        {
            _cart = cart;
            _attributes = attributes;
            _view = cart.GetComponent<Photon.Pun.PhotonView>();
            _basket = basket;
            _cartColliders = cart.GetComponentsInChildren<Collider>(true);
            var bounds = CartBodyBounds(body);
            // Text fits 63% of the body's length (z) and 24% of its height.
            _textWidth = bounds.size.z * 0.63f;
            _textHeight = bounds.size.y * 0.24f;
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                ChargingFeature.Warn("Cart readout shader is unavailable.");
                // Returning here leaves _digits null and _panels empty, so LateUpdate never draws
                // for this cart.
                return;
            }
            // The material is static and shared by every readout's digits and icons, so it is
            // created only once.
            if (_crystalMaterial == null)
                _crystalMaterial = new Material(shader) { mainTexture = Texture2D.whiteTexture, color = ReadoutColor };
            _digits = new Mesh { name = "Cart charge digits" };
            _digits.MarkDynamic();

            // Two panels, at side -1 and +1 on x, are placed 0.025 outside the body bounds at 43%
            // of its height and face outward.
            for (int i = 0; i < 2; i++)
            {
                int side = i == 0 ? -1 : 1;
                var panel = new GameObject("Cart side readout").transform;
                _panels.Add(panel.gameObject);
                // The initial visibility follows the feature; after that, LateUpdate shows or
                // hides the panel based on whether a state exists.
                panel.gameObject.SetActive(ChargingFeature.Active);
                panel.SetParent(transform, false);
                panel.localPosition = new Vector3(
                    bounds.center.x + side * (bounds.extents.x + 0.025f),
                    bounds.min.y + bounds.size.y * 0.43f,
                    bounds.center.z);
                panel.localRotation = Quaternion.LookRotation(Vector3.left * side, Vector3.up);

                var textObject = new GameObject("Crystal charge");
                textObject.transform.SetParent(panel, false);
                textObject.transform.localPosition = new Vector3(-bounds.size.z * 0.045f, 0f, 0f);
                textObject.AddComponent<MeshFilter>().sharedMesh = _digits;
                textObject.AddComponent<MeshRenderer>().sharedMaterial = _crystalMaterial;
                float iconSize = Mathf.Min(bounds.size.z * 0.053f, _textHeight);
                // The icon sits just past the right half of the text area.
                AddCrystalIcon(panel, _textWidth * 0.5f + bounds.size.z * 0.008f, iconSize);
            }
        }
        /// <summary>
        /// When RunState.Generation changes, the cached state and key are dropped. A blank item id
        /// returns null and is retried on the next call. Carts without attributes all share
        /// "truck:default". When the key is already in use by another cart, this cart gets a fresh,
        /// unkeyed state from NewCart.
        /// </summary>
        internal CartBatteryState GetHostBattery()
        {
            if (_batteryGeneration != RunState.Generation)
            {
                _batteryGeneration = RunState.Generation;
                _hostBattery = null;
                StateKey = null;
            }
            if (_hostBattery != null) return _hostBattery;
            if (_attributes != null)
            {
                var id = CartCharge.GetNativeId(_attributes);
                if (string.IsNullOrWhiteSpace(id)) return null;
                StateKey = "item:" + id;
            }
            else StateKey = "truck:default";
            if (CartCharge.HasCartKey(this, StateKey))
            {
                StateKey = null;
                return _hostBattery = RunState.NewCart();
            }
            return _hostBattery = RunState.GetCart(StateKey);
        }
        /// <summary>
        /// Non-host clients read the replicated state by ViewId, which is 0 when the cart has no
        /// PhotonView.
        /// </summary>
        internal CartBatteryState BatteryForDisplay() =>
            NetworkSession.CanAct ? GetHostBattery() : NetworkSession.RemoteBattery(ViewId);

        private Bounds CartBodyBounds(MeshRenderer body)
        {
            // Transform all eight corners of the body renderer's local bounds into the cart's
            // local space to get an axis-aligned box around the visible body.
            if (body == null)
                return new Bounds(_basket != null ? transform.InverseTransformPoint(_basket.position) : Vector3.up * 0.45f,
                    new Vector3(1.16f, 0.5f, 1.8f));
            var local = body.localBounds;
            // The box starts as zero-size at the centre and grows one corner at a time; for
            // example, i = 5 picks the sign (1, -1, 1).
            var r = new Bounds(transform.InverseTransformPoint(body.transform.TransformPoint(local.center)), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var sign = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                var corner = local.center + Vector3.Scale(local.extents, sign);
                r.Encapsulate(transform.InverseTransformPoint(body.transform.TransformPoint(corner)));
            }
            return r;
        }

        // Prebuilt crystal polygon; its size is supplied per icon.
        // Intentionally no black plaque: only the yellow charge digits/crystal are drawn.
        private static Mesh _crystalMesh;
        private static Material _crystalMaterial;

        private static void AddCrystalIcon(Transform panel, float x, float size)
        {
            // The diamond is 0.74 units wide and 1 unit tall, made of two triangles; it is built
            // once and sized per icon through localScale.
            if (_crystalMesh == null)
            {
                _crystalMesh = new Mesh
                {
                    vertices = new[]
                    {
                        new Vector3(-.37f,0,0), new Vector3(0,.5f,0), new Vector3(.37f,0,0), new Vector3(0,-.5f,0)
                    },
                    uv = new[] { Vector2.one, Vector2.one, Vector2.one, Vector2.one },
                    colors = new[] { Color.white, Color.white, Color.white, Color.white },
                    triangles = new[] { 0,1,2, 0,2,3 }
                };
            }
            var icon = new GameObject("Crystal icon");
            icon.transform.SetParent(panel, false);
            icon.transform.localPosition = new Vector3(x, 0f, 0f);
            icon.transform.localScale = Vector3.one * size;
            icon.AddComponent<MeshFilter>().sharedMesh = _crystalMesh;
            icon.AddComponent<MeshRenderer>().sharedMaterial = _crystalMaterial;
        }

        /// <summary>
        /// collider.bounds is a world-space axis-aligned box, so the result can be shorter than the
        /// true distance to a rotated collider.
        /// </summary>
        internal float DistanceTo(Vector3 point)
        {
            // Start from the basket (or the cart's origin) and take the closest point of any
            // active solid collider of the cart body.
            float distance = Vector3.Distance(_basket != null ? _basket.position : transform.position, point);
            foreach (var collider in _cartColliders)
                if (collider != null && collider.enabled && !collider.isTrigger &&
                    collider.gameObject.activeInHierarchy)
                    distance = Mathf.Min(distance, Vector3.Distance(collider.bounds.ClosestPoint(point), point));
            return distance;
        }

        /// <summary>
        /// Only this readout's digit mesh is destroyed; the static icon mesh and material stay for
        /// other carts.
        /// </summary>
        private void OnDestroy()
        {
            CartCharge.Unregister(this);
            if (_digits != null) Destroy(_digits);
        }

        private float _nextTick;
        private string _lastText;

        private void LateUpdate()
        {
            // The 0.2 s tick matches the elapsed time passed to UpdateContents, so charging rates
            // stay per second.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 0.2f;

            CartBatteryState state = null;
            if (ChargingFeature.Active)
            {
                // The host (or an offline game) updates the cart's contents; other clients only
                // display the replicated state.
                if (NetworkSession.CanAct)
                {
                    state = GetHostBattery();
                    if (state != null) CartCharge.UpdateContents(_cart, state, 0.2f);
                }
                else state = NetworkSession.RemoteBattery(ViewId);
            }
            // Both panels are hidden whenever there is no state, such as when the feature is off
            // or a client has not yet received one.
            foreach (var panel in _panels) panel.SetActive(state != null);
            if (state == null) return;

            // The invariant culture guarantees '.' as the decimal separator, which Draw renders.
            // Any other character draws nothing but still advances.
            string text = FormattableString.Invariant($"{state.Charge:F2}/{state.Capacity:F2}");
            // The mesh is rebuilt only when the text changes.
            if (_lastText == text || _digits == null) return;
            ChargeDigits.Draw(_digits, text, _textWidth, _textHeight);
            _lastText = text;
        }
    }

    // Seven-segment quads with a fixed total physical width. This keeps all text as one small
    // mesh under the cart while avoiding a TextMesh font material/render-target per side.
    internal static class ChargeDigits
    {
        /// <summary>
        /// Bit n of each mask lights Segments[n], indexed by digit; for example, 0x3f for 0 lights
        /// segments 0–5 and leaves out the middle bar.
        /// </summary>
        private static readonly int[] Masks = { 0x3f, 0x06, 0x5b, 0x4f, 0x66, 0x6d, 0x7d, 0x07, 0x7f, 0x6f };
        private static readonly (Vector2 A, Vector2 B)[] Segments =
        {
            (new Vector2(.09f,.43f), new Vector2(.46f,.43f)), (new Vector2(.50f,.39f), new Vector2(.50f,.06f)),
            (new Vector2(.50f,-.06f), new Vector2(.50f,-.39f)), (new Vector2(.09f,-.43f), new Vector2(.46f,-.43f)),
            (new Vector2(.05f,-.39f), new Vector2(.05f,-.06f)), (new Vector2(.05f,.06f), new Vector2(.05f,.39f)),
            (new Vector2(.09f,0), new Vector2(.46f,0))
        };
        /// <summary>
        /// Glyph units are measured first. The scale is the smaller of height and width / max(7.66,
        /// total), so short strings are not enlarged beyond the 7.66-unit size. For "1.00/2.00",
        /// total = 6 × 0.66 + 2 × 0.24 + 0.58 = 5.02, so the 7.66 floor applies. Starting x at
        /// -total/2 centres the text on the origin.
        /// </summary>
        internal static void Draw(Mesh mesh, string value, float width, float height)
        {
            float total = 0f;
            foreach (char ch in value) total += Advance(ch);
            float scale = Mathf.Min(height, width / Mathf.Max(7.66f, total));
            float x = -total / 2f;
            var vertices = new List<Vector3>(value.Length * 20);
            var triangles = new List<int>(value.Length * 30);

            // Each stroke is a quad with half-thickness 0.047 glyph units. It is offset by the
            // current pen x before scaling, so spacing scales with the glyphs.
            void AddStroke(Vector2 start, Vector2 end)
            {
                var dir = (end - start).normalized;
                var normal = new Vector2(-dir.y, dir.x) * 0.047f;
                start.x += x; end.x += x;
                int i = vertices.Count;
                vertices.Add((start - normal) * scale);
                vertices.Add((start + normal) * scale);
                vertices.Add((end + normal) * scale);
                vertices.Add((end - normal) * scale);
                triangles.AddRange(new[] { i, i+2, i+1, i, i+3, i+2 });
            }

            foreach (char ch in value)
            {
                if (ch >= '0' && ch <= '9')
                {
                    int mask = Masks[ch - '0'];
                    for (int seg = 0; seg < Segments.Length; seg++)
                        if ((mask & (1 << seg)) != 0) AddStroke(Segments[seg].A, Segments[seg].B);
                }
                else if (ch == '.') AddStroke(new Vector2(.08f,-.43f), new Vector2(.16f,-.43f));
                else if (ch == '/') AddStroke(new Vector2(.08f,-.43f), new Vector2(.44f,.43f));
                x += Advance(ch);
            }

            // UVs are all zero and colours white, leaving the material's colour to tint the text.
            var uvs = new Vector2[vertices.Count];
            var colors = new Color32[vertices.Count];
            for (int i = 0; i < colors.Length; i++) colors[i] = new Color32(255,255,255,255);
            // Clearing first prevents new vertex arrays from conflicting with triangle indices
            // left over from longer text.
            mesh.Clear();
            mesh.SetVertices(vertices); mesh.uv = uvs; mesh.colors32 = colors;
            mesh.SetTriangles(triangles, 0);
        }
        /// <summary>
        /// Advance widths are in glyph units: 0.58 for '/', 0.24 for '.', 0.66 for everything else.
        /// </summary>
        private static float Advance(char symbol) => symbol == '/' ? 0.58f : symbol == '.' ? 0.24f : 0.66f;
    }
}
