/*
 * Adds cart-expansion items to the game's shop and truck by patching game types through Harmony.
 * It reaches their private fields and methods through reflection handles that Install resolves
 * once and that every later hook relies on. When a shop checkout is set up, a coroutine places a
 * shelf and a grid of for-sale items beside it, then polls which tracked items sit in the checkout
 * room and asks the game to recompute its cost whenever that number changes. The cost, the
 * shopping-list RPC and the checkout query are extended with those items; at purchase their price
 * leaves run currency and each item adds one to its kind's pending count. Truck spawn points and
 * charger starts place pending and test items at most once per scene and run generation, and every
 * item is a cube primitive reshaped into a painted octagonal battery.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CartChargingStation
{
    internal static class ExpansionShop
    {
        /// <summary>
        /// Scale of every built item's root; the cylinder mesh has radius 0.4 and length 1 in local
        /// units, so an item is 0.144 across and 0.24 long.
        /// </summary>
        internal static readonly Vector3 BatteryScale = new Vector3(0.18f, 0.18f, 0.24f);
        private static Type _room;
        /// <summary>
        /// Order matters: BuildBatteryPrefab adds these in this order, index 1 is the transform
        /// view a networked PhotonView observes, 4 is the impact detector whose RPCs are patched,
        /// and 5 is the grab object used for price display and indestructibility.
        /// </summary>
        private static Type[] _grabComponents;
        private static FieldInfo _extractShop, _extractRoom, _roomExtraction, _total, _ui, _aimed, _held, _grabbed, _local, _checkoutState;
        private static MethodInfo _updateCost, _showPrice, _indestructible;
        private static Func<int> _funds;
        private static Func<int, int> _setFunds;
        private static Mesh _batteryCylinder;
        /// <summary>
        /// The checkout ExtractionPoint adopted for the current scene; only the first shop checkout
        /// per scene is kept, and AddReceipt and AddCost always read this one.
        /// </summary>
        private static Component _checkout;
        /// <summary>
        /// Items captured when a checkout click moves the checkout from state 2 to 3; Purchase uses
        /// them once and then clears this.
        /// </summary>
        private static List<ExpansionItem> _checkoutItems;
        /// <summary>
        /// Every for-sale item this class or NetworkSession has registered; entries whose objects
        /// were destroyed stay listed and are skipped by InCheckout.
        /// </summary>
        private static readonly List<ExpansionItem> Sale = new List<ExpansionItem>();
        /// <summary>
        /// One shared material per color, so items and parts of the same color reuse a material
        /// instead of allocating one each.
        /// </summary>
        private static readonly Dictionary<Color, Material> PaintedMaterials = new Dictionary<Color, Material>();
        /// <summary>
        /// Scene handle and run generation of the last truck placement; -1 lets the first placement
        /// always run.
        /// </summary>
        private static int _stockScene = -1, _stockGeneration = -1;

        /// <summary>
        /// Must run before any patched game method fires, since every hook dereferences these
        /// reflection handles without null checks.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Type extract = ChargingFeature.GameType("ExtractionPoint");
            Type shop = ChargingFeature.GameType("ShopManager");
            Type semi = ChargingFeature.GameType("SemiFunc");
            Type grabber = ChargingFeature.GameType("PhysGrabber");
            Type world = ChargingFeature.GameType("WorldSpaceUIValue");
            _room = ChargingFeature.GameType("RoomVolume");
            _grabComponents = Array.ConvertAll(new[] { "Photon.Pun.PhotonView", "Photon.Pun.PhotonTransformView", "RoomVolumeCheck", "PhysGrabObjectCollider", "PhysGrabObjectImpactDetector", "PhysGrabObject" }, ChargingFeature.GameType);
            _extractShop = ChargingFeature.Field(extract, "isShop");
            _checkoutState = ChargingFeature.Field(extract, "currentState");
            _extractRoom = ChargingFeature.Field(extract, "roomVolume");
            _roomExtraction = ChargingFeature.Field(_room, "Extraction");
            _total = ChargingFeature.Field(shop, "totalCost");
            _updateCost = ChargingFeature.Method(semi, "ShopUpdateCost", typeof(void));
            // Run-currency getter and setter are bound once as delegates, so Purchase calls them
            // without reflection; this requires both game methods to be static with exactly these
            // signatures.
            _funds = (Func<int>)ChargingFeature.Method(semi, "StatGetRunCurrency", typeof(int)).CreateDelegate(typeof(Func<int>));
            _setFunds = (Func<int, int>)ChargingFeature.Method(semi, "StatSetRunCurrency", typeof(int), typeof(int)).CreateDelegate(typeof(Func<int, int>));
            _ui = ChargingFeature.Field(world, "instance");
            _aimed = ChargingFeature.Field(grabber, "currentlyLookingAtPhysGrabObject");
            _held = ChargingFeature.Field(grabber, "grabbedPhysGrabObject");
            _grabbed = ChargingFeature.Field(grabber, "grabbed");
            _local = ChargingFeature.Field(grabber, "isLocal");
            _showPrice = ChargingFeature.Method(world, "Show", typeof(void), _grabComponents[5], typeof(int), typeof(bool), typeof(Vector3));
            _indestructible = ChargingFeature.Method(_grabComponents[5], "OverrideIndestructible", typeof(void), typeof(float));
            // Each Hook name must match a private static method below, with parameters named by
            // Harmony's conventions (__instance, __result, __state, __0 and so on).
            harmony.Patch(ChargingFeature.Method(extract, "ShopSetup", typeof(void)), postfix: Hook("ShopSetup"));
            harmony.Patch(ChargingFeature.Method(extract, "ShopHasItems", typeof(bool)), postfix: Hook("HasStockInCheckout"));
            harmony.Patch(ChargingFeature.Method(extract, "OnShopClick", typeof(void)), prefix: Hook("BeforeCheckout"), postfix: Hook("AfterCheckout"));
            harmony.Patch(ChargingFeature.Method(shop, "ShopCheck", typeof(void)), postfix: Hook("AddCost"));
            harmony.Patch(ChargingFeature.Method(ChargingFeature.GameType("PunManager"), "UpdateShoppingListRPC", typeof(void), typeof(int), typeof(string[]), typeof(int[]), ChargingFeature.GameType("Photon.Pun.PhotonMessageInfo")), prefix: Hook("AddReceipt"));
            harmony.Patch(ChargingFeature.Method(extract, "DestroyAllPhysObjectsInShoppingList", typeof(void)), postfix: Hook("Purchase"));
            harmony.Patch(ChargingFeature.Method(grabber, "ShowValue", typeof(void)), postfix: Hook("ShowPrice"));
            harmony.Patch(ChargingFeature.Method(ChargingFeature.GameType("TruckSafetySpawnPoint"), "Awake", typeof(void)), postfix: Hook("TruckAwake"));
            harmony.Patch(ChargingFeature.Method(ChargingFeature.GameType("ChargingStation"), "Start", typeof(void)), postfix: Hook("ChargerStart"));
            Type info = ChargingFeature.GameType("Photon.Pun.PhotonMessageInfo");
            foreach (string impact in new[] { "ImpactLightRPC", "ImpactMediumRPC", "ImpactHeavyRPC" })
                harmony.Patch(ChargingFeature.Method(_grabComponents[4], impact, typeof(void), typeof(float), typeof(Vector3), info), prefix: Hook("PlayNativeImpact"));
        }

        /// <summary>
        /// Harmony prefix: returning false skips the game's impact RPC for any object carrying an
        /// ExpansionItem, while other objects play it as usual.
        /// </summary>
        private static bool PlayNativeImpact(Component __instance) => !__instance.TryGetComponent<ExpansionItem>(out _);

        private static void ShopSetup(MonoBehaviour __instance)
        {
            // Only checkouts whose isShop field is a true bool get stock; other extraction points
            // are left alone.
            if (_extractShop.GetValue(__instance) is bool shop && shop)
                __instance.StartCoroutine(PlaceShopStock(__instance));
        }

        private static IEnumerator PlaceShopStock(Component checkout)
        {
            // The fixed one-second wait and the room wait give the shop scene and network session
            // time to settle before anything is spawned.
            yield return new WaitForSeconds(1f);
            yield return NetworkSession.WaitForRoom();
            // The scene check stops a second checkout in the same scene from replacing the first,
            // so stock is placed once per shop scene.
            if (checkout == null || !ChargingFeature.Shop.Invoke() || !NetworkSession.Usable || (_checkout != null && _checkout.gameObject.scene == checkout.gameObject.scene))
                yield break;
            // Recorded even on clients that cannot act, so their receipt and cost hooks still find
            // the checkout; only the host-side spawning below is skipped.
            _checkout = checkout;
            _checkoutItems = null;
            if (!NetworkSession.CanAct)
                yield break;
            Transform table = checkout.transform;
            // Flattening right onto the horizontal plane keeps the rack level even if the table is
            // tilted; forward is then horizontal and perpendicular to it.
            Vector3 right = Vector3.ProjectOnPlane(table.right, Vector3.up).normalized;
            Vector3 forward = Vector3.Cross(right, Vector3.up);
            // Stand point is 2.8 units along -right and 0.55 along forward from the table, then
            // dropped onto the floor below it.
            Vector3 standPos = table.position - right * 2.8f + forward * 0.55f;
            standPos = FloorAt(standPos, table.position.y);
            Vector3 rackPosition = standPos + Vector3.up * 0.38f;
            Quaternion rackRotation = Quaternion.LookRotation(forward);
            if (ChargingFeature.Multiplayer.Invoke())
                NetworkSession.SpawnRack(rackPosition, rackRotation);
            else
            {
                GameObject rack = BuildRack(false);
                // In single player the rack is parented to the table while keeping its world pose,
                // so it goes away with the table.
                rack.transform.SetParent(table, true);
                rack.transform.SetPositionAndRotation(rackPosition, rackRotation);
                rack.SetActive(true);
            }

            Dictionary<UpgradeKind, int> counts = new Dictionary<UpgradeKind, int>();
            UpgradeKind[] kinds = WorkshopShop.Upgrades;
            // Without a pocket limit provider this is 0, which keeps Pocket out of the sequence
            // entirely.
            int pocketLeft = WorkshopShop.PocketStockLimit?.Invoke() ?? 0;
            List<UpgradeKind> sequence = new List<UpgradeKind>();
            // With no upgrade kinds offered the shop holds only batteries, ShopCount of them; a
            // count of zero or less stocks nothing.
            if (kinds.Length == 0)
            {
                for (int i = 0; i < ChargingFeature.ShopCount.Value; i++)
                    sequence.Add(UpgradeKind.Battery);
            }
            else
            {
                // There are always two batteries, then one of each offered kind, then random picks
                // until the configured Count. With 4 kinds, a pocket limit of 1 and Count 12, that
                // gives 2 + 4 = 6 items; pocket then leaves the supply, and the last 6 are drawn
                // from batteries and the other 3 kinds. With more than Count - 2 kinds the list
                // passes Count and no random picks are made.
                sequence.Add(UpgradeKind.Battery);
                sequence.Add(UpgradeKind.Battery);
                var supply = new List<UpgradeKind> { UpgradeKind.Battery };
                foreach (UpgradeKind kind in kinds)
                    if (kind != UpgradeKind.Pocket || pocketLeft != 0)
                    {
                        sequence.Add(kind);
                        supply.Add(kind);
                        if (kind == UpgradeKind.Pocket && --pocketLeft == 0)
                            supply.Remove(kind);
                    }
                while (sequence.Count < ChargingFeature.ShopCount.Value)
                {
                    UpgradeKind pick = supply[UnityEngine.Random.Range(0, supply.Count)];
                    sequence.Add(pick);
                    if (pick == UpgradeKind.Pocket && --pocketLeft == 0)
                        supply.Remove(pick);
                }
            }

            for (int i = 0; i < sequence.Count; i++)
            {
                // Grid of 5 columns by 3 rows per layer, 0.26 apart, layers stacked 0.25 higher
                // every 15 items; for example i = 16 gives column -1, row -1 and layer 1, so it
                // sits 0.26 back along right and forward at height 0.78.
                Vector3 pos = standPos
                    + right * ((i % 5 - 2) * 0.26f)
                    + forward * ((i / 5 % 3 - 1) * 0.26f)
                    + Vector3.up * (0.53f + i / 15 * 0.25f);
                UpgradeKind kind = sequence[i];
                // Only these shop items are tracked for checkout detection; truck items are not
                // added to Sale.
                TrackSale(Spawn(pos, true, false, kind));
                int count;
                // TryGetValue leaves count at 0 for a kind seen the first time; the counts only
                // feed the log below.
                counts.TryGetValue(kind, out count);
                counts[kind] = count + 1;
            }
            foreach (KeyValuePair<UpgradeKind, int> line in counts)
                ChargingFeature.LogInfo($"SHOP stocked {line.Value} x {WorkshopShop.Label(line.Key)}.");

            int previous = -1;
            WaitForSeconds interval = new WaitForSeconds(0.2f);
            // Polling runs until the checkout is destroyed or the shop feature turns off.
            while (checkout != null && ChargingFeature.Shop.Invoke())
            {
                int current = InCheckout(checkout).Count;
                if (current != previous)
                {
                    // Starting previous at -1 forces one cost refresh on the first pass without
                    // logging when the checkout starts empty.
                    if (current > 0 || previous > 0)
                        ChargingFeature.LogInfo($"SHOP checkout detected {current} cart expansions.");
                    previous = current;
                    // ShopUpdateCost is static, hence the null target; it is called only when the
                    // number of detected items changes, not every tick.
                    _updateCost.Invoke(null, null);
                }
                yield return interval;
            }
        }

        /// <summary>
        /// Every truck spawn point starts a placement; the scene and generation guard in
        /// PlaceTruckStock lets only one per scene and generation place items.
        /// </summary>
        private static void TruckAwake(MonoBehaviour __instance) => __instance.StartCoroutine(PlaceTruckStock(__instance.transform));

        private static void ChargerStart(MonoBehaviour __instance)
        {
            // Chargers place stock only during the preparation phase, in addition to truck spawn
            // points.
            if (ChargingFeature.Preparation.Invoke())
                __instance.StartCoroutine(PlaceTruckStock(__instance.transform));
        }

        private static IEnumerator PlaceTruckStock(Transform anchor)
        {
            // Waiting one frame lets the anchor finish initialising before its position is read.
            yield return null;
            yield return NetworkSession.WaitForRoom();
            if (anchor == null || !ChargingFeature.Active || !NetworkSession.CanAct)
                yield break;
            int scene = SceneManager.GetActiveScene().handle;
            // Stamping the scene handle and generation before spawning means later anchors in the
            // same scene bail out even if this one places nothing.
            if (scene == _stockScene && RunState.Generation == _stockGeneration)
                yield break;
            _stockScene = scene;
            _stockGeneration = RunState.Generation;
            // Test Equipment grants its capacity a single time. Reloading the scene must never stack it.
            if (ChargingFeature.TestItems.Value && !RunState.TestGranted)
            {
                // Five extra banked batteries are placed by the Pending battery call below.
                RunState.Pending += 5;
                RunState.TestGranted = true;
            }
            Vector3 right = Vector3.ProjectOnPlane(anchor.right, Vector3.up).normalized;
            Vector3 forward = Vector3.Cross(right, Vector3.up);
            int index = 0;

            // index is shared by all calls, so each kind continues the same grid instead of
            // overlapping; for example index 5 starts the second row at 0.58 along -right and 0.93
            // forward.
            void Place(UpgradeKind kind, int count, bool banked)
            {
                for (int i = 0; i < count; i++)
                {
                    // Each spot is snapped to the floor first, then lifted 0.23 plus 0.28 per
                    // completed layer of 15 items.
                    Vector3 position = FloorAt(anchor.position
                        + right * ((index % 5 - 2) * 0.29f)
                        + forward * (0.65f + index / 5 % 3 * 0.28f), anchor.position.y)
                        + Vector3.up * (0.23f + index / 15 * 0.28f);
                    Spawn(position, false, banked, kind);
                    index++;
                }
                if (count > 0)
                    ChargingFeature.LogInfo($"Placed {count} {(banked ? "stored" : "test")} x {WorkshopShop.Label(kind)} in the truck.");
            }

            // Banked items are pending purchases carried into the truck; test items further down
            // are placed unbanked and only on missions.
            Place(UpgradeKind.Battery, RunState.Pending, true);
            foreach (UpgradeKind kind in WorkshopShop.Upgrades)
            {
                Place(kind, RunState.PendingOf(kind), true);
                if (ChargingFeature.Mission.Invoke())
                    Place(kind, WorkshopShop.TestCount?.Invoke(kind) ?? 0, false);
            }
            if (ChargingFeature.TestItems.Value && !ChargingFeature.Multiplayer.Invoke())
                yield return TestHandgun.Place(anchor);
        }

        /// <summary>
        /// Casts down from 0.55 above the given height for 2 units on the Default layer, ignoring
        /// triggers, so it only finds floor between height + 0.55 and height - 1.45; on a miss the
        /// position keeps its own y.
        /// </summary>
        private static Vector3 FloorAt(Vector3 position, float height)
        {
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(position.x, height + 0.55f, position.z), Vector3.down, out hit,
                2f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                position.y = hit.point.y;
            return position;
        }

        /// <summary>Creates world shop stock or safe inventory-only property on every client.</summary>
        private static ExpansionItem Spawn(Vector3 position, bool forSale, bool banked, UpgradeKind kind)
        {
            // Shop batteries use the configured Price; other kinds use WorkshopShop.PriceK when
            // set and fall back to Price; items not for sale cost 0.
            int price = forSale
                ? (kind == UpgradeKind.Battery ? ChargingFeature.Price.Value : WorkshopShop.PriceK?.Invoke(kind) ?? ChargingFeature.Price.Value)
                : 0;
            if (ChargingFeature.Multiplayer.Invoke())
                return NetworkSession.SpawnBattery(position, forSale, banked, price, kind).GetComponent<ExpansionItem>();
            GameObject battery = BuildBatteryPrefab(false, kind);
            battery.transform.position = position;
            ExpansionItem item = battery.GetComponent<ExpansionItem>();
            // Fields are set while the object is still inactive, so they are in place before its
            // components' Awake and OnEnable run on SetActive.
            item.ForSale = forSale;
            item.Banked = banked;
            item.PriceK = price;
            item.Kind = kind;
            battery.SetActive(true);
            // Must come after SetActive because it reaches the PhysGrabObject component through
            // reflection.
            ProtectBattery(battery);
            return item;
        }

        internal static GameObject BuildBatteryPrefab(bool networked, UpgradeKind kind = UpgradeKind.Battery)
        {
            // A cube primitive supplies a BoxCollider, MeshFilter and MeshRenderer; the collider
            // stays a box sized by BatteryScale after the mesh is swapped for the cylinder.
            GameObject battery = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Deactivated at once so the grab and network components added below do not initialise
            // until the caller has configured the object.
            battery.SetActive(false);
            battery.name = WorkshopShop.Label(kind);
            // Layer and tag match what the game's grab system looks for on grabbable objects.
            battery.layer = LayerMask.NameToLayer("PhysGrabObject");
            battery.tag = "Phys Grab Object";
            battery.transform.localScale = BatteryScale;
            BuildBatteryShell(battery, kind);
            battery.AddComponent<ExpansionItem>();
            battery.AddComponent<Rigidbody>();
            foreach (Type component in _grabComponents)
                battery.AddComponent(component);
            if (networked)
            {
                PhotonView view = battery.GetComponent<PhotonView>();
                // Only the transform view is synced, without ongoing updates while the object is
                // unchanged.
                view.ObservedComponents = new List<Component> { battery.GetComponent(_grabComponents[1]) };
                view.Synchronization = ViewSynchronization.UnreliableOnChange;
            }
            return battery;
        }

        private static void BuildBatteryShell(GameObject root, UpgradeKind kind)
        {
            MeshFilter rootFilter = root.GetComponent<MeshFilter>();
            // The cube mesh and primitive material are read before the root mesh is replaced, so
            // parts below can still use the cube for markings and rails.
            Mesh cube = rootFilter.sharedMesh;
            Material pickupMaterial = root.GetComponent<MeshRenderer>().sharedMaterial;
            // Built once on first use and shared by every item.
            Mesh cylinder = _batteryCylinder ?? (_batteryCylinder = BuildBatteryCylinder());
            rootFilter.sharedMesh = cylinder;

            Color stainlessSteel = new Color(0.14f, 0.16f, 0.17f);
            Color brandColor = kind == UpgradeKind.Battery ? new Color(0.16f, 0.64f, 0.47f)
                : kind == UpgradeKind.Compression ? new Color(0.58f, 0.24f, 0.84f)
                : kind == UpgradeKind.Stamina ? new Color(0.95f, 0.65f, 0.10f)
                : kind == UpgradeKind.Pocket ? new Color(0.14f, 0.62f, 0.92f)
                : new Color(0.96f, 0.35f, 0.18f);
            Color dullPartMetal = new Color(0.71f, 0.76f, 0.76f);
            Paint(root, stainlessSteel);

            Part("Colored cell band", cylinder, Vector3.zero, new Vector3(1.015f, 1.015f, 0.36f), brandColor);
            // Parts use local coordinates of the unit-length root, so caps at ±0.385 with
            // thickness 0.19 cover 0.29 to 0.48 of each half, and the terminal rings at ±0.487 sit
            // just beyond them.
            foreach (float side in new[] { -1f, 1f })
            {
                Part("Armored end cap", cylinder, new Vector3(0f, 0f, side * 0.385f), new Vector3(1.23f, 1.23f, 0.19f), stainlessSteel);
                Part("Terminal ring", cylinder, new Vector3(0f, 0f, side * 0.487f), new Vector3(0.84f, 0.84f, 0.045f), brandColor);
            }
            Part("Positive terminal", cylinder, new Vector3(0f, 0f, -0.523f), new Vector3(0.48f, 0.48f, 0.06f), dullPartMetal);
            Part("Negative contact", cylinder, new Vector3(0f, 0f, 0.515f), new Vector3(0.64f, 0.64f, 0.035f), dullPartMetal);
            // Battery mark, drawn with two slim standard cube beams.
            Part("Battery marking stroke", cube, new Vector3(0f, 0.379f, 0f), new Vector3(0.30f, 0.025f, 0.052f), Color.white);
            Part("Battery marking stem", cube, new Vector3(0f, 0.384f, 0f), new Vector3(0.075f, 0.025f, 0.19f), Color.white);
            // Four protective rails around the shell.
            for (int i = 0; i < 4; i++)
            {
                // Rotations of 45°, 135°, 225° and 315° about the length axis put the rails on the
                // four diagonals between the flat faces.
                Quaternion rotation = Quaternion.Euler(0f, 0f, 45f + i * 90f);
                Part("Protective rail", cube, rotation * (Vector3.up * 0.447f), new Vector3(0.18f, 0.13f, 0.87f), stainlessSteel, rotation);
            }

            void Part(string name, Mesh mesh, Vector3 position, Vector3 scale, Color color, Quaternion? rotation = null)
            {
                GameObject part = new GameObject(name);
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = position;
                part.transform.localScale = scale;
                part.transform.localRotation = rotation ?? Quaternion.identity;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Parts start with the primitive's material so Paint can copy it for a color not
                // yet cached.
                part.AddComponent<MeshRenderer>().sharedMaterial = pickupMaterial;
                Paint(part, color);
            }
        }

        private static Mesh BuildBatteryCylinder()
        {
            var vertices = new List<Vector3>(8 * 6);
            var triangles = new List<int>(84);
            for (int i = 0; i < 8; i++)
            {
                // The half-step offset puts corners at 22.5°, 67.5° and so on, so a flat face is
                // centred on each axis, including the top.
                float a = (i + 0.5f) * Mathf.PI * 2f / 8f;
                float next = a + Mathf.PI / 4f;
                Vector3 r0 = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.4f;
                Vector3 r1 = new Vector3(Mathf.Cos(next), Mathf.Sin(next), 0f) * 0.4f;
                Vector3 halfLength = Vector3.forward * 0.5f;
                int first = vertices.Count;
                // Six vertices per segment: two rim corners at the back end, the same two at the
                // front end, then the back and front centre points.
                vertices.AddRange(new[] { r0 - halfLength, r1 - halfLength, r1 + halfLength, r0 + halfLength,
                    -halfLength, halfLength });
                // Two triangles for the side quad, one back cap wedge to centre 4 and one front
                // cap wedge to centre 5; segments share no vertices, so neighbouring sides keep
                // separate normals.
                foreach (int local in new[] { 0, 1, 2, 0, 2, 3, 4, 1, 0, 5, 3, 2 })
                    triangles.Add(first + local);
            }
            Mesh mesh = new Mesh();
            mesh.name = "Octagonal capacity battery";
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        internal static GameObject BuildRack(bool networked)
        {
            GameObject rack = GameObject.CreatePrimitive(PrimitiveType.Cube);
            rack.SetActive(false);
            rack.name = "Cart Expansion Shelf";
            // Thin wide slab; the cube collider stays, so items placed 0.15 above it rest on it.
            rack.transform.localScale = new Vector3(1.44f, 0.09f, 0.9f);
            Paint(rack, new Color(0.12f, 0.2f, 0.23f));
            if (networked)
                rack.AddComponent<PhotonView>().Synchronization = ViewSynchronization.Off;
            return rack;
        }

        internal static void TrackSale(ExpansionItem item)
        {
            // Guarding against duplicates keeps an item from being counted and charged twice in
            // InCheckout.
            if (!Sale.Contains(item)) Sale.Add(item);
        }

        internal static void UntrackSale(ExpansionItem item)
        {
            Sale.Remove(item);
        }

        internal static void ProtectBattery(GameObject battery)
        {
            // float.MaxValue as the override duration keeps the item from breaking for as long as
            // it exists.
            _indestructible.Invoke(battery.GetComponent(_grabComponents[5]), new object[] { float.MaxValue });
        }

        private static void Paint(GameObject target, Color color)
        {
            MeshRenderer renderer = target.GetComponent<MeshRenderer>();
            // The first object painted a given color decides which base material that cached copy
            // is made from.
            if (!PaintedMaterials.TryGetValue(color, out Material material))
            {
                material = new Material(renderer.sharedMaterial);
                // Both property names are set so the tint shows whichever of the two the shader
                // uses.
                material.SetColor("_Color", color);
                material.SetColor("_BaseColor", color);
                PaintedMaterials.Add(color, material);
            }
            renderer.sharedMaterial = material;
        }

        private static List<ExpansionItem> InCheckout(Component checkout)
        {
            List<ExpansionItem> result = new List<ExpansionItem>();
            GameObject extractionRoom = checkout != null ? _extractRoom.GetValue(checkout) as GameObject : null;
            // Looks for the RoomVolume below the extraction room first, including inactive
            // children, then above it.
            Component checkoutRoom = extractionRoom != null
                ? extractionRoom.GetComponentInChildren(_room, true) ?? extractionRoom.GetComponentInParent(_room)
                : null;
            foreach (ExpansionItem item in Sale)
            {
                if (item == null || !item.gameObject.activeInHierarchy) continue;
                // The box is half the item's world scale, matching its box collider; triggers are
                // included because room volumes are trigger colliders on their own layer.
                foreach (Collider box in Physics.OverlapBox(item.transform.position, item.transform.lossyScale * 0.5f,
                    item.transform.rotation, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide))
                {
                    Component itemRoom = box.GetComponentInParent(_room);
                    // An item counts if it touches the checkout's own room, or otherwise any room
                    // whose Extraction flag is true; with no checkout room found, only extraction
                    // rooms qualify.
                    if (checkoutRoom == null || checkoutRoom != itemRoom)
                    {
                        if (itemRoom == null)
                            continue;
                        if (!(_roomExtraction.GetValue(itemRoom) is bool extraction && extraction))
                            continue;
                    }
                    result.Add(item);
                    // Break ensures an item touching several room volumes is added only once.
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Harmony prefix on the shopping-list RPC: __0 is the total, __1 the line names and __2
        /// the line prices, all replaced before the game uses them.
        /// </summary>
        private static void AddReceipt(ref int __0, ref string[] __1, ref int[] __2)
        {
            if (!ChargingFeature.Shop.Invoke() || !NetworkSession.Usable || _checkout == null)
                return;
            List<ExpansionItem> items = InCheckout(_checkout);
            if (items.Count == 0)
                return;
            int added = TotalPrice(items);
            // Adding through long and clamping keeps a large total from wrapping to a negative
            // value.
            __0 = (int)Math.Min(int.MaxValue, (long)__0 + added);
            if (__1 == null) __1 = Array.Empty<string>();
            if (__2 == null) __2 = Array.Empty<int>();
            List<string> names = new List<string>(__1);
            List<int> prices = new List<int>(__2);
            // Groups items into one receipt line per kind in enum order; for example two batteries
            // at 5 and one Pocket at 8 add two lines priced 10 and 8 and raise the total by 18.
            foreach (UpgradeKind kind in Enum.GetValues(typeof(UpgradeKind)))
            {
                int count = 0, price = 0;
                foreach (ExpansionItem item in items)
                    if (item.Kind == kind)
                    {
                        count++;
                        price += item.PriceK;
                    }
                if (count > 0)
                {
                    names.Add(string.Format("{0} x{1}", WorkshopShop.Label(kind), count));
                    prices.Add(price);
                }
            }
            __1 = names.ToArray();
            __2 = prices.ToArray();
        }

        private static void HasStockInCheckout(Component __instance, ref bool __result)
        {
            // Only ever turns false into true, so the game's own answer about its items is never
            // overridden.
            if (!__result && ChargingFeature.Shop.Invoke() && NetworkSession.Usable && _extractShop.GetValue(__instance) is bool extract && extract)
                __result = InCheckout(__instance).Count > 0;
        }

        private static void AddCost(Component __instance)
        {
            // Always prices the items of the adopted checkout, not of the patched ShopManager; the
            // long addition and clamp avoid wrapping past int.MaxValue.
            if (ChargingFeature.Shop.Invoke() && NetworkSession.Usable)
                _total.SetValue(__instance, (int)Math.Min(int.MaxValue,
                    (int)_total.GetValue(__instance) + (long)TotalPrice(InCheckout(_checkout))));
        }

        /// <summary>
        /// Harmony prefix whose __state is handed to AfterCheckout; a snapshot is taken only on the
        /// acting client, for the adopted checkout, and only in checkout state 2.
        /// </summary>
        private static void BeforeCheckout(Component __instance, out List<ExpansionItem> __state)
        {
            __state = null;
            if (NetworkSession.CanAct && ChargingFeature.Shop.Invoke() && __instance == _checkout &&
                Convert.ToInt32(_checkoutState.GetValue(__instance)) == 2)
                __state = InCheckout(__instance);
        }

        private static void AfterCheckout(Component __instance, List<ExpansionItem> __state)
        {
            if (__state != null)
                _checkoutItems = Convert.ToInt32(_checkoutState.GetValue(__instance)) == 3 ? __state
                    : null;
        }

        private static void Purchase(Component __instance)
        {
            if (!NetworkSession.CanAct || !ChargingFeature.Shop.Invoke() ||
                !(_extractShop.GetValue(__instance) is bool extract && extract))
                return;
            // Prefers the click-time snapshot so the items present when checkout began are the
            // ones charged; it is cleared right after, so it is used at most once.
            List<ExpansionItem> items = __instance == _checkout && _checkoutItems != null
                ? _checkoutItems : InCheckout(__instance);
            _checkoutItems = null;
            // Items destroyed or disabled since the snapshot are dropped before pricing.
            items.RemoveAll(item => item == null || !item.gameObject.activeInHierarchy);
            int total = TotalPrice(items);
            int funds = _funds();
            if (items.Count == 0)
                return;
            // With too little run currency nothing is charged and the items stay for sale; for
            // example 18K needed with 15K held only logs.
            if (total > funds)
            {
                ChargingFeature.LogInfo($"Cart expansion purchase needs {total}K, with {funds}K available.");
                return;
            }
            // Deducting once for the whole batch before consuming items; for example 20K held and
            // items at 5, 5 and 8 leave 2K.
            _setFunds(funds - total);
            foreach (ExpansionItem item in items)
            {
                // PendingOf returns a reference, so this increments the stored count that
                // PlaceTruckStock later reads to place banked items.
                RunState.PendingOf(item.Kind)++;
                item.Consume();
            }
            // Refreshes the shop cost now that the consumed items no longer count.
            _updateCost.Invoke(null, null);
            ChargingFeature.LogInfo($"Purchased {items.Count} cart expansions for {total}K.");
        }

        private static void ShowPrice(Component __instance)
        {
            // Only the local grabber with the cursor hidden shows a price, so other players'
            // grabbers and open menus draw nothing.
            if (!NetworkSession.Usable || !ChargingFeature.Shop.Invoke() || Cursor.visible || !(_local.GetValue(__instance) is bool local) || !local)
                return;
            object grabbed = _grabbed.GetValue(__instance);
            // A held object takes priority over the one merely aimed at.
            Component target = grabbed is bool held && held ? _held.GetValue(__instance) as Component : _aimed.GetValue(__instance) as Component;
            // Only for-sale items get the price label, drawn through the game's WorldSpaceUIValue
            // instance with the item's PriceK.
            if (target != null && target.TryGetComponent<ExpansionItem>(out var item) && item.ForSale &&
                _ui.GetValue(null) is Component display && display != null)
                _showPrice.Invoke(display, new object[] { target, item.PriceK, true, Vector3.zero });
        }

        internal static void RefreshPrice()
        {
            // Lets other classes trigger the game's cost recomputation after changing what items
            // cost or where they are.
            _updateCost.Invoke(null, null);
        }

        /// <summary>
        /// Sums PriceK of every item in the list; an empty list gives 0.
        /// </summary>
        private static int TotalPrice(List<ExpansionItem> items)
        {
            int total = 0;
            foreach (ExpansionItem item in items)
                total += item.PriceK;
            return total;
        }

        private static HarmonyMethod Hook(string name)
        {
            // Resolves the named private static method of this class for Harmony to use as a
            // prefix or postfix.
            return new HarmonyMethod(typeof(ExpansionShop), name);
        }
    }
}
