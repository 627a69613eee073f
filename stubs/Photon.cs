// Stand-in for Photon PUN 2, which no registry serves: PhotonNetwork over the Realtime client, its
// room cleanup, and its handling of instantiation (202) and RPC (200) events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Pun;

using Photon.Realtime;

public static class PhotonNetwork
{
    public static LoadBalancingClient NetworkingClient { get; private set; }
    public static bool OfflineMode;

    /// <summary>Builds the game's object that an instantiation names.</summary>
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

    public static bool CreateRoom(string roomName, RoomOptions roomOptions) =>
        NetworkingClient.OpJoin(roomName, roomOptions, false);
    public static bool JoinRoom(string roomName) => NetworkingClient.OpJoin(roomName, null, false);
    public static bool RejoinRoom(string roomName) => NetworkingClient.OpJoin(roomName, null, true);
    public static bool ReconnectAndRejoin() => NetworkingClient.ReconnectAndRejoin();
    public static bool LeaveRoom(bool becomeInactive = true) => NetworkingClient.OpLeave(becomeInactive);
    public static void Disconnect() => NetworkingClient.Disconnect();

    public static bool CloseConnection(Player kickPlayer) =>
        IsMasterClient && PhotonServer.Leave(CurrentRoom.Name, kickPlayer.ActorNumber, false);

    /// <summary>Each event is printed, for a user to hand on to another run.</summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
    {
        if (!InRoom) return false;
        int[] to = raiseEventOptions.TargetActors ?? (raiseEventOptions.Receivers == ReceiverGroup.MasterClient
            ? new[] { CurrentRoom.MasterClientId }
            : CurrentRoom.Players.Keys.Where(a => raiseEventOptions.Receivers == ReceiverGroup.All || a != LocalPlayer.ActorNumber).ToArray());
        Console.WriteLine($"event {eventCode} to {string.Join(",", to)}: {JsonSerializer.Serialize(eventContent)}");
        PhotonServer.Raise(CurrentRoom.Name, LocalPlayer.ActorNumber, eventCode, eventContent, to, false);
        return true;
    }

    /// <summary>Destroys the network objects in this client once it has left the room.</summary>
    private static void LeftRoomCleanup()
    {
        foreach (PhotonView v in UnityEngine.Object.FindObjectsOfType<PhotonView>().Where(v => v.OwnerActorNr > 0))
            UnityEngine.Object.Destroy(v.gameObject);
    }

    /// <summary>Keys: 0 the prefab (202) or the view (200), 7 the new view, 3 the RPC, 4 its arguments.</summary>
    private static void OnEvent(EventData photonEvent)
    {
        if (photonEvent.CustomData is not Hashtable h) return;
        if (photonEvent.Code == 202)
        {
            PhotonView view = PrefabPool((string)h[(byte)0]).GetComponent<PhotonView>();
            view.ViewID = (int)h[(byte)7];
            view.OwnerActorNr = photonEvent.Sender;
        }
        else if (photonEvent.Code == 200)
        {
            foreach (Component c in PhotonView.Find((int)h[(byte)0]).gameObject.components)
                c.GetType().GetMethod((string)h[(byte)3], BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.Invoke(c, (object[])h[(byte)4]);
        }
    }
}

public class PhotonView : MonoBehaviour
{
    public int ViewID, OwnerActorNr;
    public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
}

/// <summary>Runs the server and the client each frame after the game's Update; as Photon's own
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
