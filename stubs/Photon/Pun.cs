// Stand-in for Photon PUN (Photon.Pun; the game's server is not rebuilt): one local client in a
// local room. RPCs and events run locally when their target includes this client and are all
// recorded in StandIn.Rpcs / StandIn.Events; the StandIn class is the test driver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; SentServerTimestamp = timestamp; photonView = view; }
        public readonly Player Sender;
        public readonly PhotonView photonView;
        public readonly int SentServerTimestamp;
        public double SentServerTime => (uint)SentServerTimestamp / 1000.0;
        public double timestamp => SentServerTime;
    }

    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; internal set; }
        public static Player LocalPlayer { get; internal set; } = new Player("Host", 1);
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => InRoom || OfflineMode;
        public static bool OfflineMode { get; set; }
        public static bool IsMessageQueueRunning { get; set; } = true;
        public static bool IsMasterClient => OfflineMode || LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        /// <summary>
        /// Counts time from this process's start by Unity's realtime clock, where PUN gives the
        /// server's synchronized clock.
        /// </summary>
        public static int ServerTimestamp => (int)(UnityEngine.Time.realtimeSinceStartup * 1000);
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        /// <summary>
        /// Always 20 here, where PUN returns the measured round-trip time to the server.
        /// </summary>
        public static int GetPing() => 20;

        static Hashtable removeFilter = new Hashtable();
        static readonly byte keyByteSeven = 7;
        static RaiseEventOptions ServerCleanOptions = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache };
        static readonly List<object> targets = new List<object>();

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);
        internal static void Fire<T>(Action<T> call)
        {
            foreach (var t in targets.ToList())
                if (t is T c && !(t is Object o && o == null)) call(c);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
            => RaiseEventInternal(eventCode, eventContent, raiseEventOptions, sendOptions);

        static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var o = raiseEventOptions ?? RaiseEventOptions.Default;
            if (!StandIn.CanSend("event " + eventCode)) return false;
            object rec = eventContent;
            if (eventContent is Hashtable h) { var n = new Hashtable(); foreach (var kv in h) n[kv.Key] = kv.Value; rec = n; }
            StandIn.Events.Add((eventCode, rec, new RaiseEventOptions { Receivers = o.Receivers, TargetActors = o.TargetActors, CachingOption = o.CachingOption, InterestGroup = o.InterestGroup }));
            bool me = o.TargetActors != null ? o.TargetActors.Contains(LocalPlayer.ActorNumber)
                : o.Receivers == ReceiverGroup.All || o.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (me && o.CachingOption != EventCaching.RemoveFromRoomCache) Deliver(LocalPlayer, eventCode, eventContent);
            return true;
        }

        internal static void Deliver(Player from, byte code, object content)
        {
            var e = new EventData { Code = code, Sender = from?.ActorNumber ?? 0, CustomData = content };
            NetworkingClient.Raise(e);
            Fire<IOnEventCallback>(t => t.OnEvent(e));
        }

        /// <summary>
        /// Here the player is removed, and OnPlayerLeftRoom fires, before this returns; PUN only
        /// asks the server to drop that client, and the leave arrives later.
        /// </summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient || kickPlayer == null || kickPlayer.IsLocal) return false;
            RaiseEventInternal(203, null, new RaiseEventOptions { TargetActors = new[] { kickPlayer.ActorNumber } }, SendOptions.SendReliable);
            StandIn.RemovePlayer(kickPlayer);
            return true;
        }

        /// <summary>
        /// Here the switch and OnMasterClientSwitched happen at once, where PUN sends a request and
        /// the change comes back from the server.
        /// </summary>
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || masterClientPlayer == null || CurrentRoom.GetPlayer(masterClientPlayer.ActorNumber) == null) return false;
            StandIn.SwitchMaster(masterClientPlayer);
            return true;
        }

        /// <summary>
        /// callersActorNumbers is ignored here, where PUN also filters by the callers' actor
        /// numbers.
        /// </summary>
        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
            => StandIn.Buffered.RemoveAll(r => (viewId == 0 || r.View.ViewID == viewId) && (methodName == null || r.Method == methodName));

        /// <summary>
        /// Here group and data are ignored. A missing prefab yields an empty GameObject named after
        /// it, and a prefab without a PhotonView gets one added. PUN logs an error for both and
        /// does not instantiate.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient) return null;
            var go = StandIn.Prefabs.TryGetValue(prefabName, out var pre) && pre != null
                ? Object.Instantiate(pre, position, rotation) : new GameObject(prefabName);
            if (go.GetComponent<PhotonView>() == null) go.AddComponent<PhotonView>();
            go.transform.position = position; go.transform.rotation = rotation;
            var views = go.GetComponentsInChildren<PhotonView>(true);
            foreach (var v in views) { v.InstantiationId = views[0].ViewID; v.OwnerActorNr = 0; v.isRuntimeInstantiated = true; }
            StandIn.Events.Add((202, prefabName, new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache }));
            return go;
        }

        /// <summary>
        /// No ownership check here; PUN refuses unless the client owns the view or is master
        /// client.
        /// </summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            var v = targetGo.GetComponent<PhotonView>();
            if (v != null) StandIn.Events.Add((204, v.InstantiationId, new RaiseEventOptions()));
            Object.Destroy(targetGo);
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null) => Enter(roomName, roomOptions);
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions) => Enter(roomName, roomOptions);
        public static bool JoinRandomOrCreateRoom(Hashtable expectedCustomRoomProperties = null, string roomName = null, RoomOptions roomOptions = null) => Enter(roomName, roomOptions);
        /// <summary>
        /// Here joining is immediate, OnJoinedRoom fires before this returns, the local client
        /// always becomes master, and JoinRandomOrCreateRoom ignores expectedCustomRoomProperties;
        /// PUN only starts the operation and joins later.
        /// </summary>
        static bool Enter(string name, RoomOptions o)
        {
            if (InRoom) return false;
            StandIn.Join(name ?? "room", true, LocalPlayer.NickName);
            if (o != null)
            {
                CurrentRoom.MaxPlayers = o.MaxPlayers; CurrentRoom.IsOpen = o.IsOpen; CurrentRoom.IsVisible = o.IsVisible;
                if (o.CustomRoomProperties != null) foreach (var kv in o.CustomRoomProperties) CurrentRoom.CustomProperties[kv.Key] = kv.Value;
            }
            return true;
        }

        /// <summary>
        /// becomeInactive is ignored here, and OnLeftRoom fires before this returns, where PUN
        /// leaves asynchronously.
        /// </summary>
        public static bool LeaveRoom(bool becomeInactive = true) { if (!InRoom) return false; StandIn.Leave(); return true; }
    }

    public class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        internal static int next = 1;
        int viewID;
        internal bool isRuntimeInstantiated;
        bool removedFromLocalViewList;

        public int ViewID
        {
            get => viewID;
            set
            {
                if (viewID != 0 && views.TryGetValue(viewID, out var o) && o == this) views.Remove(viewID);
                viewID = value;
                if (value != 0) views[value] = this;
            }
        }
        public int InstantiationId { get; set; }
        public int OwnerActorNr { get; set; }
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr, true);
        public Player Controller => Owner ?? PhotonNetwork.MasterClient;
        public bool IsRoomView => OwnerActorNr == 0;
        public bool IsMine => !PhotonNetwork.InRoom || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        void Awake() { ViewID = viewID == 0 || Find(viewID) != null && Find(viewID) != this ? next++ : viewID; }
        void OnDestroy() { removedFromLocalViewList = true; if (views.TryGetValue(viewID, out var o) && ReferenceEquals(o, this)) views.Remove(viewID); }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v != null ? v : null;
        public static PhotonView Get(Component component) => component == null ? null : component.GetComponent<PhotonView>();
        public static PhotonView Get(GameObject gameObj) => gameObj == null ? null : gameObj.GetComponent<PhotonView>();

        /// <summary>
        /// Here AllViaServer and AllBufferedViaServer run locally at once, as All does, without the
        /// server round trip PUN uses for them.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!StandIn.CanSend("RPC " + methodName)) return;
            StandIn.Rpcs.Add((this, methodName, target, null, parameters));
            if (target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered || target == RpcTarget.AllBufferedViaServer) StandIn.Buffered.Add((this, methodName, target, null, parameters));
            if (target != RpcTarget.Others && target != RpcTarget.OthersBuffered && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient))
                StandIn.Invoke(this, methodName, PhotonNetwork.LocalPlayer, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (!StandIn.CanSend("RPC " + methodName)) return;
            StandIn.Rpcs.Add((this, methodName, RpcTarget.Others, targetPlayer, parameters));
            if (targetPlayer != null && targetPlayer.IsLocal) StandIn.Invoke(this, methodName, PhotonNetwork.LocalPlayer, parameters);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView pv;
        public PhotonView photonView => pv != null ? pv : (pv = GetComponent<PhotonView>());
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks, IMatchmakingCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
    }
}
