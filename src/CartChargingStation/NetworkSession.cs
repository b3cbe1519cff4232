/*
 * Shares cart battery state between a Photon room host and its clients and spawns this feature's
 * network objects. Initialize registers the prefabs through REPOLib's NetworkPrefabs by reflection
 * and patches RunManager.RestartScene to destroy spawned objects; _prefabsReady is set only if
 * every step succeeds. Update runs at most every 0.2 seconds of unscaled time. It tracks the
 * current room and its first master client, advertises the local protocol in player properties,
 * and, once the room is compatible, either publishes the host's cart snapshot string or parses the
 * host's snapshot into _remote. Usable, CanAct and CanSave let other code check this state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace CartChargingStation
{
    internal sealed class NetworkSession : MonoBehaviour
    {
        /// <summary>
        /// Keys for Photon player custom properties: the advertised protocol, the cart snapshot,
        /// and the room and scene that snapshot belongs to.
        /// </summary>
        private const string Capability = "ccs:protocol";
        private const string Snapshot = "ccs:carts";
        private const string SnapshotScene = "ccs:scene";
        private const string SnapshotRoom = "ccs:room";
        private const string BatteryPrefab = "CartChargingStation/Expansion";
        private const string CompressionPrefab = "CartChargingStation/CompressionExpansion";
        private const string StaminaPrefab = "CartWorkshop/StaminaUpgrade";
        private const string PocketPrefab = "CartWorkshop/PocketUpgrade";
        private const string WeightPrefab = "CartWorkshop/WeightUpgrade";
        private const string RackPrefab = "CartChargingStation/ShopRack";
        /// <summary>
        /// The most recently initialized component; the static members read all state through it.
        /// </summary>
        private static NetworkSession _instance;
        private readonly List<PhotonView> _objects = new List<PhotonView>();
        private Room _room;
        private string _protocol = "";
        private bool _prefabsReady;
        /// <summary>
        /// The master client id seen when the room was first entered. After a host migration
        /// CompatibleRoom returns false.
        /// </summary>
        private int _initialHost;
        private int _sceneHandle = -1;
        private float _nextTick;
        private string _snapshot;
        /// <summary>
        /// The client's copy of the host's batteries, keyed by PhotonView id and rebuilt from each
        /// new snapshot.
        /// </summary>
        private readonly Dictionary<int, CartBatteryState> _remote =
            new Dictionary<int, CartBatteryState>();
        /// <summary>
        /// Sorted by view id so that unchanged cart state always produces the same snapshot string
        /// and no property update is sent.
        /// </summary>
        private readonly SortedDictionary<int, CartBatteryState> _local =
            new SortedDictionary<int, CartBatteryState>();

        /// <summary>
        /// In single player the session is always usable. In multiplayer the room must pass
        /// CompatibleRoom.
        /// </summary>
        internal static bool Usable => !ChargingFeature.Multiplayer() || CompatibleRoom();
        internal static bool CanAct =>
            Usable && (!ChargingFeature.Multiplayer() || PhotonNetwork.IsMasterClient);
        /// <summary>
        /// Saving needs only single player or host status, not a compatible room.
        /// </summary>
        internal static bool CanSave => !ChargingFeature.Multiplayer() || PhotonNetwork.IsMasterClient;
        internal static CartBatteryState RemoteBattery(int viewId) =>
            _instance != null && _instance._remote.TryGetValue(viewId, out CartBatteryState battery) ? battery : null;

        /// <summary>
        /// Any player who lacks the protocol property or advertises another value blocks the room.
        /// That includes the empty string sent when prefab registration failed.
        /// </summary>
        private static bool CompatibleRoom()
        {
            var session = _instance; var room = PhotonNetwork.CurrentRoom;
            if (session == null || !session._prefabsReady || !PhotonNetwork.InRoom || room == null ||
                !ReferenceEquals(room, session._room) || room.MasterClientId != session._initialHost) return false;
            foreach (Player player in room.Players.Values)
                if (!player.CustomProperties.TryGetValue(Capability, out object value) ||
                    !(value is string protocol) || protocol != session._protocol) return false;
            return true;
        }

        internal void Initialize(HarmonyLib.Harmony harmony, string protocol)
        {
            _instance = this; _protocol = protocol;
            try
            {
                Type prefabs = ChargingFeature.GameType("REPOLib.Modules.NetworkPrefabs");
                System.Reflection.MethodInfo register = HarmonyLib.AccessTools.Method(prefabs, "RegisterNetworkPrefab",
                    new Type[] { typeof(string), typeof(GameObject) }) ??
                    throw new MissingMethodException(prefabs.FullName, "RegisterNetworkPrefab");
                // DontDestroyOnLoad keeps the template alive across scene loads. A null result is
                // treated as failure, and on any failure the template is destroyed and the error
                // rethrown, so the outer catch leaves _prefabsReady false.
                void Register(GameObject template, string prefabId)
                {
                    try
                    {
                        UnityEngine.Object.DontDestroyOnLoad(template);
                        if (register.Invoke(null, new object[] { prefabId, template }) == null)
                            throw new InvalidOperationException("Registration failed for " + prefabId + ".");
                    }
                    catch { UnityEngine.Object.Destroy(template); throw; }
                }
                Register(ExpansionShop.BuildBatteryPrefab(true, UpgradeKind.Battery), BatteryPrefab);
                Register(ExpansionShop.BuildBatteryPrefab(true, UpgradeKind.Compression), CompressionPrefab);
                Register(ExpansionShop.BuildBatteryPrefab(true, UpgradeKind.Stamina), StaminaPrefab);
                Register(ExpansionShop.BuildBatteryPrefab(true, UpgradeKind.Pocket), PocketPrefab);
                Register(ExpansionShop.BuildBatteryPrefab(true, UpgradeKind.Weight), WeightPrefab);
                Register(ExpansionShop.BuildRack(true), RackPrefab);
                // Patched as a prefix, so ClearSceneObjects runs before the scene restarts.
                harmony.Patch(ChargingFeature.Method(ChargingFeature.GameType("RunManager"), "RestartScene",
                    typeof(void)), new HarmonyLib.HarmonyMethod(typeof(NetworkSession), nameof(ClearSceneObjects)));
                _prefabsReady = true;
                ChargingFeature.LogInfo("Cart multiplayer prefabs registered.");
            }
            catch (Exception error)
            {
                ChargingFeature.Warn("Cart multiplayer unavailable: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// A coroutine that yields once per frame until the session becomes usable, multiplayer
        /// ends, or 30 real-time seconds pass. It does not report which of these happened.
        /// </summary>
        internal static IEnumerator WaitForRoom()
        {
            float deadline = Time.realtimeSinceStartup + 30f;
            while (ChargingFeature.Multiplayer() && !Usable && Time.realtimeSinceStartup < deadline) yield return null;
        }

        internal static GameObject SpawnBattery(
            Vector3 position, bool forSale, bool banked, int price, UpgradeKind kind)
        {
            // Any kind other than the four named ones uses the battery prefab.
            string prefab = kind == UpgradeKind.Compression ? CompressionPrefab
                : kind == UpgradeKind.Stamina ? StaminaPrefab : kind == UpgradeKind.Pocket ? PocketPrefab
                : kind == UpgradeKind.Weight ? WeightPrefab : BatteryPrefab;
            // Instantiation data order is scale x, y, z, then forSale, banked and price, then the
            // kind. Under protocol "4" the kind is sent as a bool that is true for Compression;
            // otherwise it is sent as its int value.
            return Spawn(prefab, position, Quaternion.identity, new object[] {
                ExpansionShop.BatteryScale.x, ExpansionShop.BatteryScale.y, ExpansionShop.BatteryScale.z,
                forSale, banked, price,
                _instance?._protocol == "4" ? (object)(kind == UpgradeKind.Compression) : (object)(int)kind });
        }

        internal static GameObject SpawnRack(Vector3 position, Quaternion rotation) =>
            Spawn(RackPrefab, position, rotation, null);

        /// <summary>
        /// Throws unless this client may act in a room. Spawned views are recorded so that
        /// ClearSceneObjects can destroy them later.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 position, Quaternion rotation, object[] data)
        {
            if (!CanAct || !PhotonNetwork.InRoom)
                throw new InvalidOperationException("Only a compatible room host can spawn cart objects.");
            GameObject gameObject = PhotonNetwork.InstantiateRoomObject(prefab, position, rotation, 0, data);
            if (gameObject == null) throw new InvalidOperationException("Photon could not spawn " + prefab + ".");
            if (gameObject.TryGetComponent(out PhotonView view)) _instance?._objects.Add(view);
            return gameObject;
        }

        /// <summary>
        /// Only the host destroys objects, and views without an assigned id are skipped. The list
        /// is cleared in either case.
        /// </summary>
        private static void ClearSceneObjects()
        {
            if (_instance == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            foreach (PhotonView view in _instance._objects)
                if (view != null && view.ViewID > 0) PhotonNetwork.Destroy(view);
            _instance._objects.Clear();
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.2f;
            // Offline mode counts as no room.
            Room current = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode ? PhotonNetwork.CurrentRoom : null;
            // A room change resets the initial host, the scene handle and the tracked objects, so
            // nothing carries over from another room.
            if (!ReferenceEquals(current, _room))
            {
                _room = current; _initialHost = current?.MasterClientId ?? 0; _sceneHandle = -1;
                _objects.Clear();
            }
            if (current == null || PhotonNetwork.LocalPlayer == null) return;

            // An empty capability is advertised when prefabs did not register, so other clients
            // see the room as incompatible. The property is sent only when its value differs from
            // the current one.
            string capability = _prefabsReady ? _protocol : "";
            if (!PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(Capability, out object value) ||
                !Equals(value, capability))
            {
                Hashtable props = new Hashtable();
                props.Add(Capability, capability);
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
            }
            // Never interpret another room's or older host's data as shared.
            if (!CompatibleRoom()) return;
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // A scene change discards the snapshot and remote batteries, so view ids from the
            // previous scene are never reused. Clearing the snapshot also makes the host
            // republish.
            if (scene.handle != _sceneHandle)
            {
                _sceneHandle = scene.handle;
                _snapshot = null; _remote.Clear();
            }

            if (PhotonNetwork.IsMasterClient)
            {
                _local.Clear();
                CartCharge.CollectNetworkCarts(_local);
                var builder = new StringBuilder();
                foreach (KeyValuePair<int, CartBatteryState> cart in _local)
                    builder.Append(FormattableString.Invariant(
                        $"{cart.Key},{cart.Value.Charge:F2},{cart.Value.Capacity:F2};"));
                string next = builder.ToString();
                if (_snapshot != next)
                {
                    var props = new Hashtable();
                    props.Add(Snapshot, next);
                    props.Add(SnapshotRoom, current.Name);
                    props.Add(SnapshotScene, scene.name);
                    // The snapshot is remembered only when the send succeeded, so a failed send is
                    // retried on the next tick.
                    if (PhotonNetwork.LocalPlayer.SetCustomProperties(props)) _snapshot = next;
                }
            }
            else
            {
                // The client reads only the initial host's properties, and only when their room
                // and scene names match its own, so a snapshot from another scene is ignored.
                Player host = current.GetPlayer(_initialHost);
                if (host != null
                    && host.CustomProperties.TryGetValue(SnapshotRoom, out object hostRoom)
                    && Equals(hostRoom, current.Name)
                    && host.CustomProperties.TryGetValue(SnapshotScene, out object hostScene)
                    && Equals(hostScene, scene.name)
                    && host.CustomProperties.TryGetValue(Snapshot, out object raw)
                    && raw is string data && _snapshot != data)
                {
                    _remote.Clear();
                    foreach (string item in data.Split(new[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] fields = item.Split(',');
                        // NumberStyles.None and AllowDecimalPoint reject signs and exponents. An
                        // entry that fails any check is skipped, and the remaining entries are
                        // kept.
                        if (fields.Length == 3 && int.TryParse(fields[0], NumberStyles.None,
                            CultureInfo.InvariantCulture, out int id) &&
                            float.TryParse(fields[1], NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture, out float charge) &&
                            float.TryParse(fields[2], NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture, out float capacity) &&
                            id > 0 && capacity > 0f && charge >= 0f && charge <= capacity &&
                            !float.IsInfinity(capacity))
                            _remote[id] = new CartBatteryState(charge, capacity);
                    }
                    // Storing the raw string means an unchanged snapshot is not parsed again.
                    _snapshot = data;
                }
            }
        }
    }
}
