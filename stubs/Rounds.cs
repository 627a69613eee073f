// Stand-in for ROUNDS' own classes (the game; none is served): players, cards, maps, the match,
// the time scale, the game's Photon callbacks and Steam's state. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new();
    public bool playersSimulated;
    private void Awake() => instance = this;
    public void SetPlayersSimulated(bool simulated) => playersSimulated = simulated;
}

public class Player : MonoBehaviour
{
    public int playerID, teamID;
    public CharacterData data;

    /// <summary>Colours follow the team; the stand-in draws nothing.</summary>
    public void SetColors() { }

    private void OnDestroy() => PlayerManager.instance?.players.Remove(this);
}

public class CharacterData : MonoBehaviour
{
    public PhotonView view;
    public List<CardInfo> currentCards = new();
}

public class CardInfo : MonoBehaviour
{
    public string cardName;
    public CardInfo sourceCard;
}

public class ApplyCardStats : MonoBehaviour
{
    public void OFFLINE_Pick(Player[] players)
    {
        foreach (Player p in players) p.data.currentCards.Add(GetComponent<CardInfo>());
    }
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards;
    private void Awake() => instance = this;

    /// <summary>The RPC that ends a pick: the picked card goes to that actor's player.</summary>
    private void RPCA_DoEndPick(string card, int actor)
    {
        GameObject picked = Instantiate(cards.First(c => c.gameObject.name == card).gameObject);
        picked.GetComponent<ApplyCardStats>().OFFLINE_Pick(
            PlayerManager.instance.players.Where(p => p.data.view.OwnerActorNr == actor).ToArray());
        Destroy(picked);
    }
}

public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public int currentLevelID = -1;
    public string[] levels;
    public string currentMap;
    private void Awake() => instance = this;
    public void RPCA_LoadLevel(string levelName) => currentMap = levelName;
    public void RPCA_CallInNewMapAndMovePlayers(int levelID) => currentLevelID = levelID;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool isPlaying, battleOngoing;
    private void Awake() => instance = this;
}

public class TimeHandler : MonoBehaviour
{
    public static float timeScale = 1f, deltaTime, fixedDeltaTime;

    private void Update()
    {
        timeScale = 1f;
        deltaTime = Time.deltaTime;
        fixedDeltaTime = 0.02f;
        Time.timeScale = timeScale;
    }
}

/// <summary>The game's Photon callbacks: this stand-in prints each one the game gets.</summary>
public class NetworkConnectionHandler : MonoBehaviour, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
{
    private void Awake() => PhotonNetwork.NetworkingClient.AddCallbackTarget(this);
    private static void Say(string callback) => Console.WriteLine("game: " + callback);
    public void OnDisconnected(DisconnectCause cause) => Say("OnDisconnected " + cause);
    public void OnJoinedRoom() => Say("OnJoinedRoom");
    public void OnJoinRoomFailed(short returnCode, string message) => Say($"OnJoinRoomFailed {returnCode} {message}");
    public void OnLeftRoom() => Say("OnLeftRoom");
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) => Say("OnPlayerEnteredRoom " + newPlayer.ActorNumber);
    public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer) => Say("OnPlayerLeftRoom " + otherPlayer.ActorNumber);
}

public static class SteamManager
{
    /// <summary>
    /// In this stub it is tied to the signed-in Steam id. Steamworks.NET's SteamManager instead
    /// reports whether SteamAPI.Init succeeded.
    /// </summary>
    public static bool Initialized => Steamworks.SteamUser.SignedInAs != 0;
}
