using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace Reconnect
{
    /// <summary>
    /// Ties the patches together: keeps a snapshot of whether a match is running, waits for remote
    /// players who dropped, rejoins when this client drops, and runs the late-rejoin exchange with
    /// the master client.
    /// </summary>
    public class ReconnectManager : MonoBehaviour
    {
        internal static ReconnectManager Instance { get; private set; }

        /// <summary>
        /// Taken every frame, except while reconnecting, because Photon has already left the room
        /// when LeftRoomCleanup runs.
        /// </summary>
        internal static bool MatchActiveSnapshot;
        internal static bool LocalReconnecting;
        /// <summary>Raised while the manager disconnects by itself, so it outranks IntentionalLeave.</summary>
        internal static bool PreserveRoomState;
        internal static bool IntentionalLeave;
        internal static bool LateRejoinPending;
        internal static string LastAttemptedRoom;
        /// <summary>In unscaled time, like every wait here.</summary>
        internal static float DropReplayedRpcsUntil;

        private const string MatchKey = "reconnect.match";
        private const byte StateRequest = 171, StateAnswer = 172;
        // Replayed events arrive right after the join, so a few seconds cover them.
        private const float ReplaySeconds = 3f, RetrySeconds = 2f;

        /// <summary>Actor number to the unscaled time its wait runs out.</summary>
        private readonly Dictionary<int, float> waiting = new Dictionary<int, float>();
        private readonly HashSet<int> abandoned = new HashSet<int>();
        private float localDeadline;
        private LoadBalancingClient client;

        internal bool IsPaused =>
            ReconnectPlugin.PauseWhileWaiting.Value && waiting.Count > 0 || LocalReconnecting;

        private void Awake() => Instance = this;

        private void Update()
        {
            // A restarted game has a new client, which gets our event handler and user id too.
            if (client != PhotonNetwork.NetworkingClient) Attach();
            if (!LocalReconnecting)
            {
                bool active = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode &&
                              GameManager.instance != null && GameManager.instance.isPlaying;
                if (active && !MatchActiveSnapshot)
                {
                    IntentionalLeave = false;
                    abandoned.Clear();
                }
                MatchActiveSnapshot = active;
                if (PhotonNetwork.IsMasterClient && RoomSaysMatchInProgress() != active)
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { MatchKey, active } });
            }
            foreach (int actor in waiting.Where(w => Time.unscaledTime >= w.Value).Select(w => w.Key).ToList())
                Abandon(actor);
        }

        /// <summary>The user id is sent when connecting, so it is set before the client connects.</summary>
        private void Attach()
        {
            client = PhotonNetwork.NetworkingClient;
            client.EventReceived += OnEvent;
            if (ReconnectPlugin.UseSteamIdAsPhotonUserId.Value && SteamManager.Initialized)
                PhotonNetwork.AuthValues = new AuthenticationValues(SteamUser.GetSteamID().ToString());
        }

        /// <summary>What the master client publishes from its snapshot.</summary>
        internal static bool RoomSaysMatchInProgress() =>
            PhotonNetwork.CurrentRoom != null &&
            PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(MatchKey, out object v) && v is bool b && b;

        // ------------------------------------------------------------ remote players

        internal void OnRemoteInactive(Photon.Realtime.Player p)
        {
            int window = ReconnectPlugin.ReconnectWindowSeconds.Value;
            waiting[p.ActorNumber] = Time.unscaledTime + window;
            ReconnectPlugin.Log.LogInfo($"Player {p.ActorNumber} dropped; holding their slot for {window} s.");
        }

        internal void OnRemoteRejoined(Photon.Realtime.Player p)
        {
            if (waiting.Remove(p.ActorNumber))
                ReconnectPlugin.Log.LogInfo($"Player {p.ActorNumber} is back.");
        }

        internal void OnRemoteFinalLeave(Photon.Realtime.Player p)
        {
            waiting.Remove(p.ActorNumber);
            ReconnectPlugin.Log.LogInfo($"Player {p.ActorNumber} left for good.");
        }

        internal bool IsWaitingFor(int actor) => waiting.ContainsKey(actor);

        internal bool IsAbandoned(Photon.Realtime.Player p) => abandoned.Contains(p.ActorNumber);

        /// <summary>The window ran out: the game gets the leave it was spared.</summary>
        private void Abandon(int actor)
        {
            waiting.Remove(actor);
            abandoned.Add(actor);
            ReconnectPlugin.Log.LogWarning($"Player {actor} did not come back in time; giving up on them.");
            if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(actor, out var p))
                Patches.DispatchPlayerLeftToGame(p);
        }

        // ------------------------------------------------------------ this client

        internal void BeginLocalReconnect()
        {
            if (LocalReconnecting) return;
            LocalReconnecting = true;
            localDeadline = Time.unscaledTime + ReconnectPlugin.ReconnectWindowSeconds.Value;
            ReconnectPlugin.Log.LogWarning("Lost the connection during a match; trying to rejoin.");
            StartCoroutine(RetryRejoin());
        }

        private IEnumerator RetryRejoin()
        {
            while (LocalReconnecting && Time.unscaledTime < localDeadline)
            {
                // A rejoin starts only from a disconnected client.
                if (!PhotonNetwork.ReconnectAndRejoin() && PhotonNetwork.IsConnected)
                {
                    PreserveRoomState = true;
                    PhotonNetwork.Disconnect();
                }
                float next = Time.unscaledTime + RetrySeconds;
                while (LocalReconnecting && Time.unscaledTime < next)
                    yield return null;
            }
            if (LocalReconnecting) GiveUpLocal("the reconnect window ran out");
        }

        internal void OnLocalRejoined()
        {
            // The manager's own disconnect marked the leave intentional; it was not.
            LocalReconnecting = PreserveRoomState = IntentionalLeave = false;
            DropReplayedRpcsUntil = Time.unscaledTime + ReplaySeconds;
            ReconnectPlugin.Log.LogInfo("Rejoined the room.");
        }

        internal void OnLocalRejoinFailed(short returnCode, string message) =>
            GiveUpLocal($"the rejoin was refused ({returnCode}): {message}");

        /// <summary>Lets Photon's cleanup and the game's disconnect handling run as usual.</summary>
        private void GiveUpLocal(string why)
        {
            LocalReconnecting = PreserveRoomState = false;
            IntentionalLeave = true;
            ReconnectPlugin.Log.LogWarning("Giving up on reconnecting: " + why);
            AccessTools.Method(typeof(PhotonNetwork), "LeftRoomCleanup")?.Invoke(null, null);
            if (PhotonNetwork.IsConnected)
                PhotonNetwork.Disconnect();
            else if (AccessTools.Field(typeof(LoadBalancingClient), "ConnectionCallbackTargets")
                         ?.GetValue(PhotonNetwork.NetworkingClient) is IEnumerable<IConnectionCallbacks> targets)
                Patches.Dispatch(targets, t => t.OnDisconnected(DisconnectCause.ClientTimeout), false);
        }

        // ------------------------------------------------------------ late rejoin

        internal void BeginLateRejoin()
        {
            LateRejoinPending = false;
            DropReplayedRpcsUntil = Time.unscaledTime + ReplaySeconds;
            ReconnectPlugin.Log.LogInfo("Back in a running match; asking the host for its state.");
            PhotonNetwork.RaiseEvent(StateRequest, null,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        private void OnEvent(EventData e)
        {
            if (e.Code == StateRequest && PhotonNetwork.IsMasterClient)
            {
                object[] state = LateJoinSync.Build();
                if (state != null)
                    PhotonNetwork.RaiseEvent(StateAnswer, state,
                        new RaiseEventOptions { TargetActors = new[] { e.Sender } }, SendOptions.SendReliable);
            }
            else if (e.Code == StateAnswer && e.Sender == PhotonNetwork.CurrentRoom.MasterClientId &&
                     e.CustomData is object[] state)
            {
                StartCoroutine(LateJoinSync.Apply(state));
            }
        }
    }
}
