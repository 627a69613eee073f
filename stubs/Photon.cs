// Stand-in for Photon PUN 2 and its Realtime client, which no registry serves: a LoadBalancingClient
// that talks to the in-process PhotonServer, its callback containers, and PhotonNetwork with its
// room cleanup and its handling of instantiation (202) and RPC (200) events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ExitGames.Client.Photon;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ClientState { Disconnected, ConnectingToMasterServer, ConnectedToMasterServer, Joining, Joined }
    public enum DisconnectCause { ClientTimeout, DisconnectByClientLogic }
    public enum ReceiverGroup { Others, All, MasterClient }

    public class AuthenticationValues
    {
        public string UserId;
        public AuthenticationValues(string userId) => UserId = userId;
    }

    public class RoomOptions
    {
        public int PlayerTtl;
        public bool PublishUserId;
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        public int ActorNumber;
        public string UserId;
        public bool IsLocal, IsInactive, HasRejoined;
    }

    /// <summary>This client's view of a room.</summary>
    public class Room
    {
        public string Name;
        public int PlayerTtl;
        public bool PublishUserId;
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();
        public readonly Hashtable CustomProperties = new Hashtable();

        /// <summary>The server's rule: the lowest active actor.</summary>
        public int MasterClientId => Players.Values.Where(p => !p.IsInactive).Select(p => p.ActorNumber).DefaultIfEmpty().Min();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet)
                CustomProperties[kv.Key] = PhotonServer.Rooms[Name].Props[kv.Key] = kv.Value;
            return true;
        }
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
    }

    public interface IMatchmakingCallbacks
    {
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IConnectionCallbacks
    {
        void OnDisconnected(DisconnectCause cause);
    }

    /// <summary>Calls every target in turn, after the client has applied pending target changes.</summary>
    public abstract class CallbacksContainer<T> : List<T>
    {
        private readonly LoadBalancingClient client;
        protected CallbacksContainer(LoadBalancingClient client) => this.client = client;

        protected void Each(Action<T> call)
        {
            client.UpdateCallbackTargets();
            foreach (T target in ToArray()) call(target);
        }
    }

    public class InRoomCallbacksContainer : CallbacksContainer<IInRoomCallbacks>, IInRoomCallbacks
    {
        public InRoomCallbacksContainer(LoadBalancingClient client) : base(client) { }
        public void OnPlayerEnteredRoom(Player newPlayer) => Each(t => t.OnPlayerEnteredRoom(newPlayer));
        public void OnPlayerLeftRoom(Player otherPlayer) => Each(t => t.OnPlayerLeftRoom(otherPlayer));
    }

    public class MatchMakingCallbacksContainer : CallbacksContainer<IMatchmakingCallbacks>, IMatchmakingCallbacks
    {
        public MatchMakingCallbacksContainer(LoadBalancingClient client) : base(client) { }
        public void OnJoinedRoom() => Each(t => t.OnJoinedRoom());
        public void OnJoinRoomFailed(short returnCode, string message) => Each(t => t.OnJoinRoomFailed(returnCode, message));
        public void OnLeftRoom() => Each(t => t.OnLeftRoom());
    }

    public class ConnectionCallbacksContainer : CallbacksContainer<IConnectionCallbacks>, IConnectionCallbacks
    {
        public ConnectionCallbacksContainer(LoadBalancingClient client) : base(client) { }
        public void OnDisconnected(DisconnectCause cause) => Each(t => t.OnDisconnected(cause));
    }

    /// <summary>The client: operations go to the server and are answered on a later frame, in
    /// Service; while the network is off, a connected client drops.</summary>
    public class LoadBalancingClient
    {
        public ClientState State;
        public Room CurrentRoom;
        public Player LocalPlayer;
        public string UserId;
        public AuthenticationValues AuthValues;
        public event Action<EventData> EventReceived;
        internal event Action LeftRoom;
        internal readonly InRoomCallbacksContainer InRoomCallbackTargets;
        internal readonly MatchMakingCallbacksContainer MatchMakingCallbackTargets;
        internal readonly ConnectionCallbacksContainer ConnectionCallbackTargets;
        private readonly List<object> newTargets = new List<object>();
        private readonly Queue<Action> incoming = new Queue<Action>();
        private string lastRoom;

        public LoadBalancingClient()
        {
            InRoomCallbackTargets = new InRoomCallbacksContainer(this);
            MatchMakingCallbackTargets = new MatchMakingCallbacksContainer(this);
            ConnectionCallbackTargets = new ConnectionCallbacksContainer(this);
        }

        public void AddCallbackTarget(object target) => newTargets.Add(target);

        internal void UpdateCallbackTargets()
        {
            foreach (object t in newTargets)
            {
                if (t is IInRoomCallbacks r) InRoomCallbackTargets.Add(r);
                if (t is IMatchmakingCallbacks m) MatchMakingCallbackTargets.Add(m);
                if (t is IConnectionCallbacks c) ConnectionCallbackTargets.Add(c);
            }
            newTargets.Clear();
        }

        internal void Post(Action message) => incoming.Enqueue(message);

        /// <summary>Handles what arrived before this frame.</summary>
        public void Service()
        {
            if (!PhotonServer.NetworkOn)
            {
                Drop(DisconnectCause.ClientTimeout);
                return;
            }
            for (int n = incoming.Count; n > 0 && incoming.Count > 0; n--) incoming.Dequeue()();
        }

        public bool Connect()
        {
            State = ClientState.ConnectingToMasterServer;
            Post(() =>
            {
                UserId = AuthValues?.UserId ?? Guid.NewGuid().ToString("N");
                State = ClientState.ConnectedToMasterServer;
            });
            return true;
        }

        /// <summary>Create (with options), join or rejoin a room on the next frame.</summary>
        internal bool OpJoin(string roomName, RoomOptions create, bool rejoin)
        {
            if (State != ClientState.ConnectedToMasterServer) return false;
            State = ClientState.Joining;
            Post(() => Joined(roomName, create, rejoin));
            return true;
        }

        public bool ReconnectAndRejoin()
        {
            if (State != ClientState.Disconnected || lastRoom == null) return false;
            State = ClientState.Joining;
            Post(() => Joined(lastRoom, null, true));
            return true;
        }

        private void Joined(string roomName, RoomOptions create, bool rejoin)
        {
            short code = create == null ? (short)0 : PhotonServer.Create(roomName, create);
            PhotonServer.Actor me = null;
            if (code == 0) code = PhotonServer.Join(roomName, UserId, this, rejoin, out me);
            if (code != 0)
            {
                State = ClientState.ConnectedToMasterServer;
                MatchMakingCallbackTargets.OnJoinRoomFailed(code, PhotonServer.Message(code));
                return;
            }
            PhotonServer.ServerRoom r = PhotonServer.Rooms[roomName];
            CurrentRoom = new Room { Name = roomName, PlayerTtl = r.Options.PlayerTtl, PublishUserId = r.Options.PublishUserId };
            foreach (var kv in r.Props) CurrentRoom.CustomProperties[kv.Key] = kv.Value;
            foreach (PhotonServer.Actor a in r.Actors)
                CurrentRoom.Players[a.Nr] = new Player { ActorNumber = a.Nr, UserId = a.UserId, IsInactive = a.Inactive, IsLocal = a == me };
            LocalPlayer = CurrentRoom.Players[me.Nr];
            lastRoom = roomName;
            State = ClientState.Joined;
            MatchMakingCallbackTargets.OnJoinedRoom();
            // The server replays its cache to a client that joins or rejoins.
            foreach (EventData e in r.Cache.ToList()) Receive(e);
        }

        internal bool OpLeave(bool becomeInactive)
        {
            if (State != ClientState.Joined) return false;
            Post(() =>
            {
                PhotonServer.Leave(CurrentRoom.Name, LocalPlayer.ActorNumber, becomeInactive);
                State = ClientState.ConnectedToMasterServer;
                LeaveLocally();
            });
            return true;
        }

        public void Disconnect() => Drop(DisconnectCause.DisconnectByClientLogic);

        /// <summary>The connection ends; the server keeps our slot for the room's PlayerTtl.</summary>
        public void Drop(DisconnectCause cause)
        {
            if (State == ClientState.Disconnected) return;
            incoming.Clear();
            State = ClientState.Disconnected;
            if (CurrentRoom != null)
            {
                PhotonServer.Leave(CurrentRoom.Name, LocalPlayer.ActorNumber, true);
                LeaveLocally();
            }
            ConnectionCallbackTargets.OnDisconnected(cause);
        }

        /// <summary>Photon has left the room before its cleanup and the callbacks run.</summary>
        private void LeaveLocally()
        {
            CurrentRoom = null;
            LeftRoom?.Invoke();
            MatchMakingCallbackTargets.OnLeftRoom();
        }

        internal void PlayerEntered(int actor, string userId, bool rejoined)
        {
            if (CurrentRoom == null) return;
            if (!CurrentRoom.Players.TryGetValue(actor, out Player p))
                CurrentRoom.Players[actor] = p = new Player { ActorNumber = actor, UserId = userId };
            p.IsInactive = false;
            p.HasRejoined = rejoined;
            InRoomCallbackTargets.OnPlayerEnteredRoom(p);
        }

        internal void PlayerLeft(int actor, bool inactive)
        {
            if (CurrentRoom == null || !CurrentRoom.Players.TryGetValue(actor, out Player p)) return;
            p.IsInactive = inactive;
            if (!inactive) CurrentRoom.Players.Remove(actor);
            InRoomCallbackTargets.OnPlayerLeftRoom(p);
        }

        internal void Receive(EventData e)
        {
            if (CurrentRoom != null) EventReceived?.Invoke(e);
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; private set; }
        public static bool OfflineMode;

        /// <summary>Builds the object that an instantiation event names (the game's prefabs).</summary>
        public static Func<string, GameObject> PrefabPool;

        public static ClientState NetworkClientState => NetworkingClient.State;
        public static bool IsConnected => NetworkClientState != ClientState.Disconnected;
        public static bool InRoom => NetworkClientState == ClientState.Joined;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        public static AuthenticationValues AuthValues
        {
            get => NetworkingClient.AuthValues;
            set => NetworkingClient.AuthValues = value;
        }

        /// <summary>Host side: a game that starts gets a new client and its PhotonMono object.</summary>
        public static void NewClient()
        {
            NetworkingClient = new LoadBalancingClient();
            NetworkingClient.EventReceived += OnEvent;
            NetworkingClient.LeftRoom += LeftRoomCleanup;
            NetworkingClient.AddCallbackTarget(new GameObject("PhotonMono").AddComponent<PhotonHandler>());
        }

        public static bool ConnectUsingSettings() => NetworkingClient.Connect();
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null) =>
            NetworkingClient.OpJoin(roomName, roomOptions ?? new RoomOptions(), false);
        public static bool JoinRoom(string roomName) => NetworkingClient.OpJoin(roomName, null, false);
        public static bool RejoinRoom(string roomName) => NetworkingClient.OpJoin(roomName, null, true);
        public static bool ReconnectAndRejoin() => NetworkingClient.ReconnectAndRejoin();
        public static bool LeaveRoom(bool becomeInactive = true) => NetworkingClient.OpLeave(becomeInactive);
        public static void Disconnect() => NetworkingClient.Disconnect();

        public static bool CloseConnection(Player kickPlayer) =>
            IsMasterClient && PhotonServer.Leave(CurrentRoom.Name, kickPlayer.ActorNumber, false);

        /// <summary>Sends an event through the server; each is printed, as the host shows it.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            RaiseEventOptions o = raiseEventOptions ?? new RaiseEventOptions();
            int[] to = o.TargetActors ?? (o.Receivers == ReceiverGroup.MasterClient
                ? new[] { CurrentRoom.MasterClientId }
                : CurrentRoom.Players.Keys.Where(a => o.Receivers == ReceiverGroup.All || a != LocalPlayer.ActorNumber).ToArray());
            Console.WriteLine($"event {eventCode} to {string.Join(",", to)}: {JsonSerializer.Serialize(eventContent)}");
            PhotonServer.Raise(CurrentRoom.Name, LocalPlayer.ActorNumber, eventCode, eventContent, to, false);
            return true;
        }

        /// <summary>Destroys this client's network objects once it has left the room.</summary>
        private static void LeftRoomCleanup()
        {
            foreach (PhotonView v in UnityEngine.Object.FindObjectsOfType<PhotonView>().Where(v => v.OwnerActorNr > 0))
                UnityEngine.Object.Destroy(v.gameObject);
        }

        /// <summary>202 creates the object it names; 200 calls the RPC on the view's components.
        /// Keys: 0 prefab or view id, 7 the new view id, 3 the method, 4 its arguments.</summary>
        private static void OnEvent(EventData photonEvent)
        {
            if (!(photonEvent.CustomData is Hashtable h)) return;
            if (photonEvent.Code == 202)
            {
                PhotonView view = PrefabPool((string)h[(byte)0]).GetComponent<PhotonView>();
                view.ViewID = (int)h[(byte)7];
                view.OwnerActorNr = photonEvent.Sender;
            }
            else if (photonEvent.Code == 200 && PhotonView.Find((int)h[(byte)0]) is PhotonView target)
            {
                foreach (Component c in target.gameObject.components)
                    c.GetType().GetMethod((string)h[(byte)3], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(c, (object[])h[(byte)4]);
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID, OwnerActorNr;
        public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }

    /// <summary>Photon's own object: runs the server and the client each frame, and, as Photon's own
    /// callback target, removes the objects of a player who left for good.</summary>
    public class PhotonHandler : MonoBehaviour, IInRoomCallbacks
    {
        private void LateUpdate()
        {
            PhotonServer.Expire();
            PhotonNetwork.NetworkingClient.Service();
        }

        public void OnPlayerEnteredRoom(Player newPlayer) { }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            if (otherPlayer.IsInactive) return;
            foreach (PhotonView v in FindObjectsOfType<PhotonView>().Where(v => v.OwnerActorNr == otherPlayer.ActorNumber))
                Destroy(v.gameObject);
        }
    }
}
