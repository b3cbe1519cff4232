// Photon PUN 2 stand-in (networking: plain stand-in in one process). A room holds players with
// custom properties; the host chooses which player is local, so host and client sides run in one
// process on the same objects. The local player keeps its custom properties from room to room, so
// they are there again in the next room it makes. An RPC reaches those objects with the sender as
// info.Sender.
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object?>
    {
        public new object? this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }

    public class Room
    {
        private int _actors;

        internal Room(string name) => Name = name;

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public int PlayerCount => Players.Count;
        public Player? GetPlayer(int id) => Players.TryGetValue(id, out var player) ? player : null;

        /// <summary>Stand-in only: another player joins the room.</summary>
        public Player AddPlayer(string nickName)
        {
            var player = new Player(++_actors, nickName);
            Players.Add(player.ActorNumber, player);
            return player;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public interface IPunPrefabPool
    {
        GameObject? Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        /// <summary>Returns an inactive copy, so the caller sets it up before Awake.</summary>
        public GameObject? Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            // An id missing from ResourceCache gives null here; PUN's DefaultPool instead loads
            // that prefab from Resources and caches it.
            if (!ResourceCache.TryGetValue(prefabId, out var prefab) || prefab == null) return null;
            var wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(wasActive);
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public readonly struct PhotonMessageInfo
    {
        public readonly PhotonView photonView;

        /// <summary>
        /// The timestamp is ignored here; PUN's struct keeps it for SentServerTime.
        /// </summary>
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            photonView = view;
        }

        public Player Sender { get; }
    }

    public class PhotonTransformView : MonoBehaviour { }

    public class PhotonView : MonoBehaviour
    {
        private MonoBehaviour[]? _rpcTargets;

        public int ViewID { get; set; }
        public object[]? InstantiationData { get; set; }
        public List<Component> ObservedComponents { get; set; } = new List<Component>();
        public ViewSynchronization Synchronization { get; set; }

        /// <summary>The behaviours RPCs look in are cached at the first RPC, as PUN does.</summary>
        public void RefreshRpcMonoBehaviourCache() => _rpcTargets = GetComponents();

        private MonoBehaviour[] GetComponents() => gameObject.GetComponentsInChildren<MonoBehaviour>(true);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var others = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom!.PlayerCount > 1;
            // Apart from this skip, every target runs the method in this process at once, with the
            // local player as sender. PUN runs it locally only for the All targets, or for
            // MasterClient when this client is master, and never for Others. It also sends the
            // call to the other clients.
            if (target is RpcTarget.Others or RpcTarget.OthersBuffered && !others) return;
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, this);
            foreach (var behaviour in _rpcTargets ??= GetComponents())
                foreach (var method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || method.GetCustomAttribute<PunRPC>() == null) continue;
                    var arguments = new List<object>(parameters);
                    var expected = method.GetParameters();
                    // Methods are matched only by name and argument count here; PUN also compares
                    // the argument types with the parameter types.
                    if (expected.Length == arguments.Count + 1 && expected[arguments.Count].ParameterType == typeof(PhotonMessageInfo)) arguments.Add(info);
                    if (expected.Length == arguments.Count) method.Invoke(behaviour, arguments.ToArray());
                }
        }
    }

    public static class PhotonNetwork
    {
        private static int _viewIds;

        public static bool OfflineMode { get; set; }
        public static Room? CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new Player(-1, "");
        public static bool IsMasterClient => OfflineMode || CurrentRoom != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player? MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>Makes the room at once, with the local player in it as master.</summary>
        public static bool CreateRoom(string roomName)
        {
            CurrentRoom = new Room(roomName);
            var properties = LocalPlayer.CustomProperties;
            LocalPlayer = CurrentRoom.AddPlayer(LocalPlayer.NickName);
            LocalPlayer.SetCustomProperties(properties);
            CurrentRoom.MasterClientId = LocalPlayer.ActorNumber;
            return true;
        }

        public static bool LeaveRoom()
        {
            CurrentRoom = null;
            var left = new Player(-1, LocalPlayer.NickName);
            left.SetCustomProperties(LocalPlayer.CustomProperties);
            LocalPlayer = left;
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (CurrentRoom == null || !CurrentRoom.Players.ContainsValue(masterClientPlayer)) return false;
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            return true;
        }

        /// <summary>Stand-in only: which player of the room this process acts as.</summary>
        public static void SetLocalPlayer(Player player) => LocalPlayer = player;

        public static GameObject? InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[]? data = null)
        {
            if (!InRoom || !IsMasterClient) return null;
            var instance = PrefabPool.Instantiate(prefabName, position, rotation);
            if (instance == null) return null;
            var views = instance.GetComponentsInChildren<PhotonView>(true);
            foreach (var view in views)
            {
                // View IDs come from one shared counter here; PUN gives each owner, room objects
                // included, its own range of IDs.
                view.ViewID = ++_viewIds;
                view.InstantiationData = data;
            }
            instance.SetActive(true);
            var info = new PhotonMessageInfo(LocalPlayer, 0, views.Length > 0 ? views[0] : null!);
            foreach (var callback in instance.GetComponentsInChildren<IPunInstantiateMagicCallback>(true)) callback.OnPhotonInstantiate(info);
            return instance;
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null && (!InRoom || IsMasterClient)) PrefabPool.Destroy(targetView.gameObject);
        }
    }
}
