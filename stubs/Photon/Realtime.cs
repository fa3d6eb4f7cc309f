// Stand-in for Photon's realtime layer (Photon.Realtime, ExitGames.Client.Photon; the server is not
// rebuilt): one local room, its players and their properties; events are delivered locally.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => key != null && TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions();
    }
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ReceiverGroup : byte { Others, All, MasterClient }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4, RemoveFromRoomCache = 6 }
    public enum ClientState { PeerCreated, Joining, Joined, Leaving, Disconnecting, Disconnected, ConnectedToMasterServer }
    public enum DisconnectCause { None, Exception, ServerTimeout, ClientTimeout, DisconnectByServerLogic, DisconnectByClientLogic, ApplicationQuit }
    public class WebFlags { }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
        public EventCaching CachingOption;
        public byte InterestGroup;
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsOpen = true, IsVisible = true;
        public Hashtable CustomRoomProperties;
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
    public interface IMatchmakingCallbacks { void OnJoinedRoom(); void OnLeftRoom(); }
    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public event Action<ClientState, ClientState> StateChanged;
        ClientState? state;
        /// <summary>
        /// Unless set, State here only reports Joined or Disconnected from PhotonNetwork.InRoom,
        /// where the real client tracks its whole connection sequence.
        /// </summary>
        public ClientState State
        {
            get => state ?? (PhotonNetwork.InRoom ? ClientState.Joined : ClientState.Disconnected);
            set { var old = State; state = value; if (old != value) StateChanged?.Invoke(old, value); }
        }
        public DisconnectCause DisconnectedCause { get; set; }
        public Room CurrentRoom => PhotonNetwork.CurrentRoom;
        internal void Raise(EventData e) => EventReceived?.Invoke(e);
    }

    public class Player
    {
        public Player(string nick, int actor) { NickName = nick; ActorNumber = actor; UserId = "user" + actor; }
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsInactive { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        /// <summary>
        /// Here expectedValues and webFlags are ignored, and the change and
        /// OnPlayerPropertiesUpdate happen at once, where Photon sends the change to the server
        /// first.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null) return false;
            var changed = Room.Apply(CustomProperties, propertiesToSet);
            PhotonNetwork.Fire<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(this, changed));
            return true;
        }
        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class Room
    {
        public Room(string name) { Name = name; }
        public string Name { get; internal set; }
        public int MaxPlayers { get; set; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public int MasterClientId { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out var p) ? p : null;
        }
        /// <summary>
        /// Here too expectedProperties and webFlags are ignored, and the change and
        /// OnRoomPropertiesUpdate happen before this returns, without going through the server.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null) return false;
            var changed = Apply(CustomProperties, propertiesToSet);
            PhotonNetwork.Fire<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(changed));
            return true;
        }
        internal static Hashtable Apply(Hashtable into, Hashtable set)
        {
            var changed = new Hashtable();
            foreach (var kv in set.ToList()) { if (kv.Value == null) into.Remove(kv.Key); else into[kv.Key] = kv.Value; changed[kv.Key] = kv.Value; }
            return changed;
        }
        public override string ToString() => "'" + Name + "' " + PlayerCount + "/" + MaxPlayers;
    }
}
