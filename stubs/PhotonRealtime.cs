// Stand-in for Photon's Realtime client and server (none is served). The server, in this process,
// answers on a later frame; it holds rooms, actors (without a client: the host's simulated players),
// inactive slots kept for PlayerTtl, properties, and the event cache it replays to joiners.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime;

public enum ClientState { Disconnected, ConnectedToMasterServer, Joining, Joined }
public enum DisconnectCause { ClientTimeout, DisconnectByClientLogic }
public enum ReceiverGroup { Others, All, MasterClient }

public static class ErrorCode { public const short GameDoesNotExist = 32758; }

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
    public bool IsInactive, HasRejoined;
}

/// <summary>This client's view of a room.</summary>
public class Room
{
    public string Name;
    public RoomOptions Options;
    public readonly Dictionary<int, Player> Players = new();
    public Hashtable CustomProperties;
    public int MasterClientId;

    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
        // The server's own table, which every client in the room reads.
        foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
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

/// <summary>Calls every target, once the client has added the new ones.</summary>
public abstract class CallbacksContainer<T>(LoadBalancingClient client) : List<T>
{
    protected void Each(Action<T> call)
    {
        client.UpdateCallbackTargets();
        foreach (T target in ToArray()) call(target);
    }
}

public class InRoomCallbacksContainer(LoadBalancingClient c) : CallbacksContainer<IInRoomCallbacks>(c), IInRoomCallbacks
{
    public void OnPlayerEnteredRoom(Player newPlayer) => Each(t => t.OnPlayerEnteredRoom(newPlayer));
    public void OnPlayerLeftRoom(Player otherPlayer) => Each(t => t.OnPlayerLeftRoom(otherPlayer));
}

public class MatchMakingCallbacksContainer(LoadBalancingClient c) : CallbacksContainer<IMatchmakingCallbacks>(c), IMatchmakingCallbacks
{
    public void OnJoinedRoom() => Each(t => t.OnJoinedRoom());
    public void OnJoinRoomFailed(short returnCode, string message) => Each(t => t.OnJoinRoomFailed(returnCode, message));
    public void OnLeftRoom() => Each(t => t.OnLeftRoom());
}

public class ConnectionCallbacksContainer(LoadBalancingClient c) : CallbacksContainer<IConnectionCallbacks>(c), IConnectionCallbacks
{
    public void OnDisconnected(DisconnectCause cause) => Each(t => t.OnDisconnected(cause));
}

public class LoadBalancingClient
{
    public ClientState State = ClientState.ConnectedToMasterServer;
    public Room CurrentRoom;
    public Player LocalPlayer;
    public AuthenticationValues AuthValues;
    public event Action<EventData> EventReceived;
    internal event Action LeftRoom;
    internal readonly InRoomCallbacksContainer InRoomCallbackTargets;
    internal readonly MatchMakingCallbacksContainer MatchMakingCallbackTargets;
    internal readonly ConnectionCallbacksContainer ConnectionCallbackTargets;
    private readonly List<object> newTargets = new();
    private readonly Queue<Action> incoming = new();
    private readonly string randomId = Guid.NewGuid().ToString("N");
    private string lastRoom;

    public LoadBalancingClient()
    {
        InRoomCallbackTargets = new(this);
        MatchMakingCallbackTargets = new(this);
        ConnectionCallbackTargets = new(this);
    }

    /// <summary>Photon makes one up where the authentication values carry none.</summary>
    public string UserId => AuthValues?.UserId ?? randomId;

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

    /// <summary>Handles what arrived before this frame; without the network, the client drops.</summary>
    public void Service()
    {
        // The drop comes on the first Service call with the network off. A real Photon client
        // notices a lost server only after its disconnect timeout.
        if (!PhotonServer.NetworkOn) Drop(DisconnectCause.ClientTimeout);
        else for (int n = incoming.Count; n > 0 && incoming.Count > 0; n--) incoming.Dequeue()();
    }

    /// <summary>Creates (with options), joins or rejoins a room.</summary>
    internal bool OpJoin(string roomName, RoomOptions create, bool rejoin, ClientState from = ClientState.ConnectedToMasterServer)
    {
        if (State != from || roomName == null) return false;
        State = ClientState.Joining;
        Post(() => Joined(roomName, create, rejoin));
        return true;
    }

    public bool ReconnectAndRejoin() => OpJoin(lastRoom, null, true, ClientState.Disconnected);

    private void Joined(string roomName, RoomOptions create, bool rejoin)
    {
        short code = create == null ? (short)0 : PhotonServer.Create(roomName, create);
        PhotonServer.Actor me = null;
        if (code == 0) code = PhotonServer.Join(roomName, UserId, this, rejoin, out me);
        if (code != 0)
        {
            State = ClientState.ConnectedToMasterServer;
            MatchMakingCallbackTargets.OnJoinRoomFailed(code, "Photon error " + code);
            return;
        }
        PhotonServer.ServerRoom r = PhotonServer.Rooms[roomName];
        CurrentRoom = new Room { Name = roomName, Options = r.Options, MasterClientId = r.Master, CustomProperties = r.Props };
        foreach (PhotonServer.Actor a in r.Actors)
            CurrentRoom.Players[a.Nr] = new Player { ActorNumber = a.Nr, IsInactive = a.Inactive };
        LocalPlayer = CurrentRoom.Players[me.Nr];
        lastRoom = roomName;
        State = ClientState.Joined;
        MatchMakingCallbackTargets.OnJoinedRoom();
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

    /// <summary>The connection ends; the server keeps our slot inactive.</summary>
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

    /// <summary>The room is gone before Photon's cleanup and the callbacks run.</summary>
    private void LeaveLocally()
    {
        CurrentRoom = null;
        LeftRoom?.Invoke();
        MatchMakingCallbackTargets.OnLeftRoom();
    }

    internal void PlayerEntered(int actor, bool rejoined)
    {
        if (CurrentRoom == null) return;
        if (!CurrentRoom.Players.TryGetValue(actor, out Player p))
            CurrentRoom.Players[actor] = p = new Player { ActorNumber = actor };
        p.IsInactive = false;
        p.HasRejoined = rejoined;
        InRoomCallbackTargets.OnPlayerEnteredRoom(p);
    }

    internal void PlayerLeft(int actor, bool inactive, int master)
    {
        if (CurrentRoom == null || !CurrentRoom.Players.TryGetValue(actor, out Player p)) return;
        CurrentRoom.MasterClientId = master;
        p.IsInactive = inactive;
        if (!inactive) CurrentRoom.Players.Remove(actor);
        InRoomCallbackTargets.OnPlayerLeftRoom(p);
    }

    internal void Receive(EventData e)
    {
        if (CurrentRoom != null) EventReceived?.Invoke(e);
    }
}

public static class PhotonServer
{
    public class Actor
    {
        public int Nr;
        public string UserId;
        public bool Inactive;
        public float LeftAt;
        public LoadBalancingClient Client;
    }

    public class ServerRoom
    {
        public RoomOptions Options;
        public readonly List<Actor> Actors = new();
        public readonly Hashtable Props = new();
        public readonly List<EventData> Cache = new();
        public int LastActor, Master;
    }

    /// <summary>Whether clients reach the server.</summary>
    public static bool NetworkOn = true;
    public static readonly Dictionary<string, ServerRoom> Rooms = new();

    public static short Create(string room, RoomOptions options)
    {
        return Rooms.TryAdd(room, new ServerRoom { Options = options }) ? (short)0 : (short)32766;
    }

    /// <summary>A join gets a new actor unless its user id holds a slot (a null one is made up);
    /// a rejoin takes back an inactive slot.</summary>
    public static short Join(string room, string userId, LoadBalancingClient client, bool rejoin, out Actor actor)
    {
        actor = null;
        if (!Rooms.TryGetValue(room, out ServerRoom r)) return ErrorCode.GameDoesNotExist;
        Actor a = r.Actors.FirstOrDefault(x => x.UserId == userId);
        if (!rejoin && a != null) return 32749;
        if (rejoin && a?.Inactive != true) return 32748;
        if (a == null) r.Actors.Add(a = new Actor { Nr = ++r.LastActor, UserId = userId ?? "user" + r.LastActor });
        a.Inactive = false;
        a.Client = client;
        actor = a;
        if (r.Master == 0) r.Master = a.Nr;
        Notify(r, a, c => c.PlayerEntered(a.Nr, rejoin));
        return 0;
    }

    /// <summary>The slot stays inactive where asked and PlayerTtl allows; a final leave drops the
    /// actor, its cached events, and the room when nobody is left.</summary>
    public static bool Leave(string room, int actor, bool becomeInactive)
    {
        ServerRoom r = Rooms[room];
        Actor a = r.Actors.FirstOrDefault(x => x.Nr == actor);
        if (a == null) return false;
        a.Client = null;
        a.Inactive = becomeInactive && r.Options.PlayerTtl != 0;
        a.LeftAt = UnityEngine.Time.unscaledTime;
        if (!a.Inactive)
        {
            r.Actors.Remove(a);
            r.Cache.RemoveAll(e => e.Sender == actor);
            if (r.Actors.Count == 0) Rooms.Remove(room);
        }
        // A master who leaves hands over to the lowest active actor, and does not get it back.
        if (r.Master == actor) r.Master = r.Actors.Where(x => !x.Inactive).Select(x => x.Nr).DefaultIfEmpty().Min();
        Notify(r, a, c => c.PlayerLeft(a.Nr, a.Inactive, r.Master));
        return true;
    }

    /// <summary>Drops the inactive slots older than PlayerTtl.</summary>
    public static void Expire()
    {
        foreach (var (name, r) in Rooms.ToList())
            foreach (Actor a in r.Actors.Where(a => a.Inactive && r.Options.PlayerTtl > 0 &&
                         UnityEngine.Time.unscaledTime - a.LeftAt >= r.Options.PlayerTtl / 1000f).ToList())
                Leave(name, a.Nr, false);
    }

    /// <summary>Delivers to the clients among the targets (null: all), caching for later joiners.</summary>
    public static void Raise(string room, int sender, byte code, object content, int[] to, bool cache)
    {
        ServerRoom r = Rooms[room];
        var e = new EventData { Code = code, Sender = sender, CustomData = content };
        if (cache) r.Cache.Add(e);
        foreach (LoadBalancingClient c in r.Actors.Where(a => to == null || to.Contains(a.Nr)).Select(a => a.Client))
            c?.Post(() => c.Receive(e));
    }

    private static void Notify(ServerRoom r, Actor about, Action<LoadBalancingClient> message)
    {
        foreach (LoadBalancingClient c in r.Actors.Where(a => a != about).Select(a => a.Client))
            c?.Post(() => message(c));
    }
}
