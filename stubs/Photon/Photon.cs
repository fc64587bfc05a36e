// Stand-in for Photon PUN 2 and its realtime layer: one room held in memory. This process is one
// player; the room's other players are Player entries that the start or a test plays through
// PhotonServer. RaiseEvent records what the other players would receive.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public bool Reliability;
    }

    public sealed class Hashtable : Dictionary<object, object>
    {
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        internal Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public sealed class FriendInfo
    {
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRandomFailed(short returnCode, string message);
        void OnJoinRoomFailed(short returnCode, string message);
        void OnLeftRoom();
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        internal static readonly List<object> Targets = new List<object>();

        public static bool InRoom => PhotonServer.Local != null;

        public static bool IsMasterClient => InRoom && PhotonServer.Local == PhotonServer.Master;

        public static Player LocalPlayer => PhotonServer.Local;

        public static Player MasterClient => PhotonServer.Master;

        /// <summary>The room's shared clock: here the engine's unscaled time.</summary>
        public static double Time => Engine.Now;

        public static DefaultPool PrefabPool { get; set; } = new DefaultPool();

        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target))
                Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
                return false;
            // The event is only recorded in Sent and never reaches this player's own OnEvent
            // callbacks, even for ReceiverGroup.All, which in PUN also delivers to the sender.
            // sendOptions is ignored.
            PhotonServer.Sent.Add(new SentEvent(eventCode, eventContent, raiseEventOptions?.Receivers ?? ReceiverGroup.Others));
            return true;
        }

        /// <summary>Master only; null when the pool has no such prefab. Each PhotonView gets a new ViewID.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient)
            {
                Console.WriteLine($"[Error:Photon] Only the master client can instantiate room object '{prefabName}'.");
                return null;
            }
            GameObject prefab = PrefabPool.Load(prefabName);
            if (prefab == null)
                return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
                view.ViewID = ++PhotonServer.LastViewId;
            return go;
        }

        /// <summary>The game's item spawn: a room object from the 0_Items prefabs.</summary>
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool isRoomItem) =>
            InstantiateRoomObject("0_Items/" + itemName, position, rotation);
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;
    }

    public sealed class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        internal GameObject Load(string prefabId)
        {
            if (ResourceCache.TryGetValue(prefabId, out GameObject cached))
                return cached;
            GameObject prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                Console.WriteLine($"[Warning:Photon] DefaultPool failed to load \"{prefabId}\": no such prefab in Resources.");
                return null;
            }
            ResourceCache[prefabId] = prefab;
            return prefab;
        }
    }

    /// <summary>What the other players received: code, content and receivers.</summary>
    public sealed record SentEvent(byte Code, object Content, ReceiverGroup Receivers);

    /// <summary>
    /// Stand-in for the Photon server and the other players: the calls that make this player
    /// create, join and leave a room, and that play the other players' part.
    /// </summary>
    public static class PhotonServer
    {
        public static readonly List<SentEvent> Sent = new List<SentEvent>();
        private static readonly List<Player> Players = new List<Player>();
        internal static Player Local;
        internal static Player Master;
        internal static int LastViewId;

        public static void CreateRoom()
        {
            Local = Master = NewPlayer();
            Call<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            Call<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        /// <summary>Joins a room that another player hosts, and returns that host.</summary>
        public static Player JoinRoom()
        {
            Master = NewPlayer();
            Local = NewPlayer();
            Call<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            return Master;
        }

        public static Player PlayerEnters()
        {
            Player player = NewPlayer();
            Call<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(player));
            return player;
        }

        /// <summary>When the master leaves, the player with the lowest actor number takes over.</summary>
        public static void PlayerLeaves(Player player)
        {
            Players.Remove(player);
            Call<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(player));
            if (player == Master)
                SwitchMaster(Players[0]);
        }

        public static void SwitchMaster(Player newMaster)
        {
            Master = newMaster;
            Call<IInRoomCallbacks>(t => t.OnMasterClientSwitched(newMaster));
        }

        public static void Leave()
        {
            Players.Clear();
            Local = Master = null;
            Call<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        /// <summary>An event from another player, to every IOnEventCallback target.</summary>
        public static void Deliver(Player sender, byte code, object content)
        {
            var data = new EventData { Code = code, CustomData = content, Sender = sender.ActorNumber };
            Call<IOnEventCallback>(t => t.OnEvent(data));
        }

        public static void Reset()
        {
            Players.Clear();
            Sent.Clear();
            Local = Master = null;
            LastViewId = 0;
            PhotonNetwork.PrefabPool = new DefaultPool();
        }

        private static Player NewPlayer()
        {
            var player = new Player(Players.Count == 0 ? 1 : Players[^1].ActorNumber + 1);
            Players.Add(player);
            return player;
        }

        private static void Call<T>(Action<T> callback)
        {
            foreach (object target in PhotonNetwork.Targets.ToArray())
            {
                if (target is T match)
                    callback(match);
            }
        }
    }
}
