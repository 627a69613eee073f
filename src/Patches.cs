/*
 * Harmony patches that let a match survive a player dropping out of a Photon room. Room options
 * are rewritten so Photon holds an inactive player's slot. The player-left, player-entered,
 * joined-room and left-room callback containers are intercepted so that, while a reconnect is
 * under way, only callback targets whose type lives in a Photon namespace run, and the game's own
 * handlers are skipped or delivered later through DispatchPlayerLeftToGame. Leave, disconnect and
 * join calls set the static flags on ReconnectManager that these prefixes read, so those flags
 * must be set before the matching callbacks arrive. Replayed instantiate and RPC events are
 * filtered, and game time is frozen while the manager reports a pause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace Reconnect
{
    /// <summary>
    /// Hooks the Photon callback dispatch so the game's own callbacks can be held
    /// back while Photon's internal ones keep running.
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// Resolved once by reflection; if the lookup yields null, the ?.Invoke in Dispatch skips
        /// the refresh instead of throwing.
        /// </summary>
        private static readonly MethodInfo UpdateCallbackTargets =
            AccessTools.Method(typeof(LoadBalancingClient), "UpdateCallbackTargets");

        /// <summary>
        /// Read by DispatchPlayerLeftToGame to reach the client's in-room callback list; a null
        /// lookup makes that method return without delivering anything.
        /// </summary>
        private static readonly FieldInfo InRoomTargetsField =
            AccessTools.Field(typeof(LoadBalancingClient), "InRoomCallbackTargets");

        private static ReconnectManager Manager => ReconnectManager.Instance;

        private static bool IsPhotonInternal(object target)
        {
            // Classification is by ordinal namespace prefix, so types in Photon.Pun or
            // Photon.Realtime count as internal, while a type with no namespace gives the empty
            // string and counts as game code.
            return (target.GetType().Namespace ?? "").StartsWith("Photon", StringComparison.Ordinal);
        }

        /// <summary>
        /// Calls call on one side of the Photon/game split only: true selects Photon-namespace
        /// targets, false selects everything else.
        /// </summary>
        internal static void Dispatch<T>(IEnumerable<T> targets, Action<T> call, bool photonInternalOnly)
        {
            // Keep the library's own cached target list current.
            try { UpdateCallbackTargets?.Invoke(PhotonNetwork.NetworkingClient, null); } catch { }
            // The targets are copied with ToList first, so a callback that adds or removes targets
            // does not break the enumeration.
            foreach (T t in targets.ToList())
            {
                // Example: a game script in no namespace gives IsPhotonInternal false; with
                // photonInternalOnly false the test false != false fails, so the script is called,
                // while with true it is skipped.
                if (IsPhotonInternal(t) != photonInternalOnly) continue;
                // Each target is wrapped on its own, so an exception is logged and the loop moves
                // on to the next target.
                try { call(t); }
                catch (Exception e)
                {
                    // Never let one broken script take the others down with it.
                    ReconnectPlugin.Log.LogError($"Callback {t.GetType().Name} threw: {e}");
                }
            }
        }

        /// <summary>
        /// Delivers a held-back player-left callback to the game's own
        /// (non-Photon) callback targets.
        /// </summary>
        internal static void DispatchPlayerLeftToGame(Photon.Realtime.Player p)
        {
            // The list is read from the current networking client on each call; if the value is
            // not an IEnumerable<IInRoomCallbacks>, the as-cast gives null and nothing is
            // delivered.
            var targets = InRoomTargetsField?.GetValue(PhotonNetwork.NetworkingClient)
                as IEnumerable<IInRoomCallbacks>;
            if (targets == null) return;
            Dispatch(targets, t => t.OnPlayerLeftRoom(p), false);
        }

        /// <summary>
        /// The container type is resolved by name inside Photon.Realtime, then the method on it;
        /// either lookup can fail and leave the patch without a target.
        /// </summary>
        private static MethodBase Container(string type, string method)
        {
            return AccessTools.Method(AccessTools.TypeByName("Photon.Realtime." + type), method);
        }

        // -------------------------------------------------------------- room TTL

        /// <summary>
        /// Holds a dropped player's slot for the configured window and publishes
        /// user ids in every room we create.
        /// </summary>
        [HarmonyPatch]
        private static class RoomOptionsPatch
        {
            /// <summary>
            /// Matches every public static overload of the three room-creating methods that takes a
            /// RoomOptions parameter, so one Prefix covers all of them.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return typeof(PhotonNetwork).GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .Where(m => (m.Name == "CreateRoom" || m.Name == "JoinOrCreateRoom" ||
                                 m.Name == "JoinRandomOrCreateRoom") &&
                                m.GetParameters().Any(p => p.ParameterType == typeof(RoomOptions)));
            }

            /// <summary>
            /// Works on the raw argument array, so each RoomOptions argument is changed in place
            /// before Photon reads it; a null argument is skipped by OfType.
            /// </summary>
            private static void Prefix(object[] __args)
            {
                foreach (var o in __args.OfType<RoomOptions>())
                {
                    // Photon takes PlayerTtl in milliseconds, so the default of 300 seconds
                    // becomes 300000.
                    o.PlayerTtl = ReconnectPlugin.ReconnectWindowSeconds.Value * 1000;
                    o.PublishUserId = true;
                }
            }
        }

        // ------------------------------------------------------------ callbacks

        [HarmonyPatch]
        private static class PlayerLeftPatch
        {
            private static MethodBase TargetMethod() =>
                Container("InRoomCallbacksContainer", "OnPlayerLeftRoom");

            /// <summary>
            /// Returning false skips the container's normal dispatch. An inactive player, who is
            /// still within PlayerTtl, is handed to the manager if a match is active and they are
            /// not abandoned; only Photon's own targets then see the leave, and the game's handlers
            /// are held back.
            /// </summary>
            private static bool Prefix(IEnumerable<IInRoomCallbacks> __instance, Photon.Realtime.Player otherPlayer)
            {
                if (Manager == null || otherPlayer == null) return true;

                if (otherPlayer.IsInactive)
                {
                    if (ReconnectManager.MatchActiveSnapshot && !Manager.IsAbandoned(otherPlayer))
                    {
                        Manager.OnRemoteInactive(otherPlayer);
                        Dispatch(__instance, t => t.OnPlayerLeftRoom(otherPlayer), photonInternalOnly: true);
                        return false;
                    }
                    // Inactive outside a match, or already abandoned: the normal dispatch runs, so
                    // the game sees the leave at once.
                    return true;
                }

                // Voluntary leave while we have them marked as reconnecting.
                if (Manager.IsWaitingFor(otherPlayer.ActorNumber))
                    Manager.OnRemoteFinalLeave(otherPlayer);
                // A player who is not inactive has left for good; once the manager has been told,
                // the normal dispatch still runs.
                return true;
            }
        }

        [HarmonyPatch]
        private static class PlayerEnteredPatch
        {
            private static MethodBase TargetMethod() =>
                Container("InRoomCallbacksContainer", "OnPlayerEnteredRoom");

            /// <summary>
            /// Only players the manager is waiting for, or who report HasRejoined, are intercepted;
            /// anyone else enters through the normal dispatch.
            /// </summary>
            private static bool Prefix(IEnumerable<IInRoomCallbacks> __instance, Photon.Realtime.Player newPlayer)
            {
                if (Manager == null || newPlayer == null) return true;
                if (!Manager.IsWaitingFor(newPlayer.ActorNumber) && !newPlayer.HasRejoined) return true;

                // Photon's internal targets get the enter event even for abandoned players, before
                // the game's handlers are skipped below.
                Dispatch(__instance, t => t.OnPlayerEnteredRoom(newPlayer), photonInternalOnly: true);
                if (Manager.IsAbandoned(newPlayer))
                {
                    // Only the master client closes the connection; on other clients an abandoned
                    // player is simply kept away from the game's callbacks.
                    if (PhotonNetwork.IsMasterClient) PhotonNetwork.CloseConnection(newPlayer);
                    return false;
                }
                Manager.OnRemoteRejoined(newPlayer);
                return false;
            }
        }

        /// <summary>
        /// Skips Photon's room cleanup while room state must be kept, and turns an
        /// unintended leave during a match into a local reconnect.
        /// </summary>
        [HarmonyPatch(typeof(PhotonNetwork), "LeftRoomCleanup")]
        private static class LeftRoomCleanupPatch
        {
            /// <summary>
            /// Returning false keeps Photon from running its room cleanup. PreserveRoomState is
            /// checked first. Otherwise, an unplanned leave during an active online match starts a
            /// local reconnect instead of the cleanup.
            /// </summary>
            private static bool Prefix()
            {
                if (ReconnectManager.PreserveRoomState) return false;
                if (Manager != null && !ReconnectManager.IntentionalLeave &&
                    ReconnectManager.MatchActiveSnapshot && !PhotonNetwork.OfflineMode)
                {
                    Manager.BeginLocalReconnect();
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Marks a leave the game asked for. Unless we are reconnecting, the leave
        /// is made final so the slot is given up.
        /// </summary>
        [HarmonyPatch(typeof(PhotonNetwork), "LeaveRoom")]
        private static class LeaveRoomPatch
        {
            /// <summary>
            /// becomeInactive is a ref parameter, so forcing it to false makes Photon give up the
            /// slot instead of holding it for PlayerTtl; during a local reconnect the caller's
            /// value is kept.
            /// </summary>
            private static void Prefix(ref bool becomeInactive)
            {
                ReconnectManager.IntentionalLeave = true;
                if (!ReconnectManager.LocalReconnecting)
                    becomeInactive = false;
            }
        }

        /// <summary>
        /// A deliberate disconnect also counts as an intentional leave.
        /// </summary>
        [HarmonyPatch(typeof(PhotonNetwork), "Disconnect")]
        private static class DisconnectPatch
        {
            /// <summary>
            /// Sets the same flag as LeaveRoom, so LeftRoomCleanupPatch does not treat the
            /// disconnect as a drop.
            /// </summary>
            private static void Prefix() => ReconnectManager.IntentionalLeave = true;
        }

        /// <summary>
        /// Remembers which room we are joining, for late-rejoin recovery.
        /// </summary>
        [HarmonyPatch(typeof(PhotonNetwork), "JoinRoom")]
        private static class JoinRoomPatch
        {
            /// <summary>
            /// Moving to a different room clears the one-shot guard in GameJoinRoomFailedPatch;
            /// joining the same name again keeps it, so that room gets no second reclaim attempt.
            /// </summary>
            private static void Prefix(string roomName)
            {
                if (roomName != ReconnectManager.LastAttemptedRoom)
                    GameJoinRoomFailedPatch.Reset();
                ReconnectManager.LastAttemptedRoom = roomName;
            }
        }

        /// <summary>
        /// Keeps the game's disconnect handling out of the way while reconnecting
        /// or while room state is being kept.
        /// </summary>
        [HarmonyPatch(typeof(NetworkConnectionHandler), "OnDisconnected")]
        private static class GameOnDisconnectedPatch
        {
            /// <summary>
            /// The game's handler runs only when neither a local reconnect nor room-state
            /// preservation is active.
            /// </summary>
            private static bool Prefix() => !ReconnectManager.LocalReconnecting && !ReconnectManager.PreserveRoomState;
        }

        [HarmonyPatch]
        private static class LeftRoomPatch
        {
            private static MethodBase TargetMethod() =>
                Container("MatchMakingCallbacksContainer", "OnLeftRoom");

            private static bool Prefix(IEnumerable<IMatchmakingCallbacks> __instance)
            {
                // Voluntary leaves go through the game's normal path.
                if (!ReconnectManager.LocalReconnecting && !ReconnectManager.PreserveRoomState) return true;
                // Only Photon's internal targets are told the room was left; the game's OnLeftRoom
                // handlers are skipped.
                Dispatch(__instance, t => t.OnLeftRoom(), photonInternalOnly: true);
                return false;
            }
        }

        [HarmonyPatch]
        private static class JoinedRoomPatch
        {
            private static MethodBase TargetMethod() =>
                Container("MatchMakingCallbacksContainer", "OnJoinedRoom");

            private static bool Prefix(IEnumerable<IMatchmakingCallbacks> __instance)
            {
                if (Manager == null) return true;

                // A local reconnect takes priority over a late rejoin. In both branches the game's
                // OnJoinedRoom handlers are skipped and the manager takes over.
                if (ReconnectManager.LocalReconnecting)
                {
                    Dispatch(__instance, t => t.OnJoinedRoom(), photonInternalOnly: true);
                    Manager.OnLocalRejoined();
                    return false;
                }

                if (ReconnectPlugin.AllowLateRejoin.Value &&
                    (ReconnectManager.LateRejoinPending || ReconnectManager.RoomSaysMatchInProgress()))
                {
                    Dispatch(__instance, t => t.OnJoinedRoom(), photonInternalOnly: true);
                    Manager.BeginLateRejoin();
                    return false;
                }
                // A normal join clears any stale pending flag, so a later join is not mistaken for
                // a late rejoin.
                ReconnectManager.LateRejoinPending = false;
                return true;
            }
        }

        [HarmonyPatch]
        private static class JoinRoomFailedPatch
        {
            private static MethodBase TargetMethod() =>
                Container("MatchMakingCallbacksContainer", "OnJoinRoomFailed");

            private static bool Prefix(short returnCode, string message)
            {
                // During a local reconnect only the manager hears of the failure; returning false
                // skips the whole dispatch, Photon's internal targets included.
                if (ReconnectManager.LocalReconnecting)
                {
                    Manager?.OnLocalRejoinFailed(returnCode, message);
                    return false;
                }

                if (ReconnectManager.LateRejoinPending)
                {
                    ReconnectPlugin.Log.LogWarning(
                        $"Late rejoin failed ({returnCode}): {message}");
                    ReconnectManager.LateRejoinPending = false;
                }
                return true;
            }
        }

        /// <summary>
        /// The game's own join failure handler. When joining a room fails, we try
        /// once to take back our old slot in it by rejoining.
        /// </summary>
        [HarmonyPatch(typeof(NetworkConnectionHandler), "OnJoinRoomFailed")]
        private static class GameJoinRoomFailedPatch
        {
            /// <summary>
            /// Room name for which a reclaim has already been tried; cleared by Reset when JoinRoom
            /// targets a different room.
            /// </summary>
            private static string rejoinTriedFor;

            private static bool Prefix(short returnCode, string message)
            {
                string missed = ReconnectManager.LastAttemptedRoom;
                ReconnectPlugin.Log.LogInfo($"Joining room '{missed}' failed ({returnCode}): {message}");

                if (!ReconnectPlugin.AllowLateRejoin.Value ||
                    string.IsNullOrEmpty(missed))
                    return true;

                // Try only once per room.
                if (returnCode == ErrorCode.GameDoesNotExist || rejoinTriedFor == missed) return true;
                // Recorded before RejoinRoom is called, so a second failure for the same room
                // falls through to the game's handler; GameDoesNotExist also falls through,
                // because there is no slot left to reclaim.
                rejoinTriedFor = missed;
                ReconnectPlugin.Log.LogInfo("Trying to reclaim our old slot in '" + missed + "'.");
                ReconnectManager.LateRejoinPending = true;
                // If RejoinRoom cannot send the request it returns false, so the pending flag is
                // undone and the game's handler runs; otherwise that handler is skipped while the
                // rejoin is in flight.
                if (!PhotonNetwork.RejoinRoom(missed))
                {
                    ReconnectManager.LateRejoinPending = false;
                    return true;
                }
                return false;
            }

            internal static void Reset() => rejoinTriedFor = null;
        }

        /// <summary>
        /// Drops replayed instantiate events for views that already exist, and
        /// RPCs while replayed ones are being skipped.
        /// </summary>
        [HarmonyPatch(typeof(PhotonNetwork), "OnEvent")]
        private static class ReplayFilterPatch
        {
            private const byte PunInstantiation = 202;
            private const byte PunRpc = 200;

            private static bool Prefix(EventData photonEvent)
            {
                // An instantiate event whose data holds an int under key 7, read here as the view
                // id, is dropped when PhotonView.Find already resolves that id, so a replayed
                // event does not create the object a second time.
                if (photonEvent.Code == PunInstantiation &&
                    photonEvent.CustomData is Hashtable h &&
                    h.TryGetValue((byte)7, out object vid) && vid is int viewId &&
                    PhotonView.Find(viewId) != null)
                {
                    return false;
                }
                // Every RPC event is dropped until the deadline on ReconnectManager passes; the
                // comparison uses unscaled time, so it keeps advancing while the pause holds
                // timeScale at 0.
                if (photonEvent.Code == PunRpc &&
                    UnityEngine.Time.unscaledTime < ReconnectManager.DropReplayedRpcsUntil)
                    return false;
                return true;
            }
        }

        [HarmonyPatch(typeof(TimeHandler), "Update")]
        private static class TimeHandlerPatch
        {
            /// <summary>
            /// As a postfix this runs after TimeHandler's own Update, so its time values are
            /// overwritten every frame for as long as the manager reports a pause.
            /// </summary>
            private static void Postfix()
            {
                if (Manager == null || !Manager.IsPaused) return;
                TimeHandler.timeScale = 0f;
                TimeHandler.deltaTime = 0f;
                TimeHandler.fixedDeltaTime = 0f;
                // Unity's own timeScale is zeroed as well, which is why the waits in LateJoinSync
                // measure time with unscaledTime.
                UnityEngine.Time.timeScale = 0f;
            }
        }

    }
}
