using System;
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.GameModes;

namespace Reconnect
{
    /// <summary>
    /// Re-sends everything a player who restarted the game needs to be a normal
    /// member of the running match: which map is loaded, what everyone's cards
    /// are, and the current score.
    /// </summary>
    internal static class LateJoinSync
    {
        /// <summary>
        /// The payload is positional. Apply casts slots 0 to 8 by index, so their order and types
        /// must match on both sides. Slots 2 to 5 are parallel with one entry per player, slots 6
        /// to 8 are parallel with one entry per team, and any failure returns null.
        /// </summary>
        internal static object[] Build()
        {
            try
            {
                // Players without data or a network view are left out of every per-player array,
                // since their actor number cannot be read.
                var players = PlayerManager.instance.players
                    .Where(p => p != null && p.data != null && p.data.view != null).ToList();
                var handler = GameModeManager.CurrentHandler;
                // For example, team ids 0,1,0,1 give teams {0,1}, and the points and rounds below
                // follow that same order.
                var teams = players.Select(p => p.teamID).Distinct().ToArray();
                return new object[]
                {
                    GameModeManager.CurrentHandlerID ?? "",
                    MapManager.instance != null ? MapManager.instance.currentLevelID : -1,
                    players.Select(p => p.data.view.OwnerActorNr).ToArray(),
                    players.Select(p => p.playerID).ToArray(),
                    players.Select(p => p.teamID).ToArray(),
                    players.Select(p => string.Join("\n",
                        p.data.currentCards.Where(c => c != null).Select(CardKey))).ToArray(),
                    teams,
                    teams.Select(t => handler != null ? handler.GetTeamScore(t).points : 0).ToArray(),
                    teams.Select(t => handler != null ? handler.GetTeamScore(t).rounds : 0).ToArray(),
                };
            }
            catch (Exception e)
            {
                ReconnectPlugin.Log.LogError("Failed to build late-join sync: " + e);
                return null;
            }
        }

        // Instantiated cards carry "(Clone)" after their prefab name, which we strip.
        private static string CardKey(CardInfo c)
        {
            // A copied card is keyed by the card it came from, so the receiver builds the
            // original.
            CardInfo source = c.sourceCard != null ? c.sourceCard : c;
            // The key is "prefab|cardName". For example, prefab "Foo(Clone)" with name "Bar" gives
            // "Foo|Bar", which GiveCard splits on '|'.
            return source.gameObject.name.Replace("(Clone)", "").Trim() + "|" + source.cardName;
        }

        /// <summary>
        /// This is a coroutine spread over several frames. Each step runs inside Try, so one
        /// failing step does not stop the ones after it.
        /// </summary>
        internal static IEnumerator Apply(object[] payload)
        {
            string modeId = (string)payload[0];
            int levelId = (int)payload[1];
            int[] actors = (int[])payload[2];
            int[] pids = (int[])payload[3];
            int[] tids = (int[])payload[4];
            string[] cards = (string[])payload[5];
            int[] teams = (int[])payload[6];
            int[] points = (int[])payload[7];
            int[] rounds = (int[])payload[8];

            // 1. The returning player may not have loaded the game mode yet.
            Try("game mode", () =>
            {
                if (!string.IsNullOrEmpty(modeId) && modeId != GameModeManager.CurrentHandlerID)
                    GameModeManager.SetGameMode(modeId);
            });

            // 2. Wait for every character to exist before touching any of them.
            float until = Time.unscaledTime + 10f;
            // Waits are measured in unscaled time, so they still run out while the match is frozen
            // at time scale zero. After 10 s, players still missing are skipped with a warning.
            while (Time.unscaledTime < until && actors.Any(a => FindPlayer(a) == null))
                yield return null;

            // 3. Identities first, so colours and team assignment are right.
            for (int i = 0; i < actors.Length; i++)
            {
                Player p = FindPlayer(actors[i]);
                if (p == null)
                {
                    ReconnectPlugin.Log.LogWarning($"No character for actor {actors[i]} after rejoin.");
                    continue;
                }
                int idx = i;
                Try("ids", () =>
                {
                    p.playerID = pids[idx];
                    p.teamID = tids[idx];
                    p.SetColors();
                });
            }

            // 4. Load the same map, then wait for it to appear before calling it in.
            if (levelId >= 0 && MapManager.instance != null)
            {
                MapManager mm = MapManager.instance;
                Try("map", () =>
                {
                    mm.currentLevelID = levelId;
                    // levelId indexes mm.levels, and an id out of range throws inside Try and is
                    // only logged.
                    mm.RPCA_LoadLevel(mm.levels[levelId]);
                });
                until = Time.unscaledTime + 10f;
                // If the map has not appeared after 10 s, the call-in is still attempted.
                while (Time.unscaledTime < until && mm.currentMap == null)
                    yield return null;
                Try("map call-in", () => mm.RPCA_CallInNewMapAndMovePlayers(levelId));
            }

            // 5. Give each player their current cards. The same path is used when
            //    cards are picked, so stats and effects are set up the same way.
            for (int i = 0; i < actors.Length; i++)
            {
                Player p = FindPlayer(actors[i]);
                // An empty string means no cards. Splitting it would give one empty key and a
                // spurious unknown-card warning.
                if (p == null || string.IsNullOrEmpty(cards[i])) continue;
                foreach (string key in cards[i].Split('\n'))
                {
                    // Each card gets its own Try, so one unknown or failing card does not block
                    // the rest of that hand.
                    Try("card " + key, () => GiveCard(p, key));
                }
            }

            // 6. Score, so the point tally and round counter are right at the end.
            Try("score", () =>
            {
                IGameModeHandler gm = GameModeManager.CurrentHandler;
                if (gm == null) return;
                // teams, points and rounds share indices exactly as Build produced them.
                for (int i = 0; i < teams.Length; i++)
                    gm.SetTeamScore(teams[i], new TeamScore(points[i], rounds[i]));
            });

            // 7. Be sure the match is running.
            Try("state", () =>
            {
                GameManager.instance.isPlaying = true;
                GameManager.instance.battleOngoing = true;
                PlayerManager.instance.SetPlayersSimulated(true);
            });

            ReconnectPlugin.Log.LogInfo("Late-join sync applied.");
        }

        private static Player FindPlayer(int actor)
        {
            var pm = PlayerManager.instance;
            if (pm == null) return null;
            // Returns null while PlayerManager is missing or no view is owned by that actor.
            return pm.players.FirstOrDefault(p => p != null && p.data?.view != null
                                                  && p.data.view.OwnerActorNr == actor);
        }

        /// <summary>Builds the card the way a normal pick does and immediately discards the instance.</summary>
        private static void GiveCard(Player p, string key)
        {
            string[] parts = key.Split('|');
            CardInfo[] all = CardChoice.instance.cards;
            // Matches on the prefab name first, then on the display name. A key without '|' only
            // tries the prefab name.
            CardInfo prefab = all.FirstOrDefault(c => c.gameObject.name == parts[0])
                              ?? (parts.Length > 1 ? all.FirstOrDefault(c => c.cardName == parts[1]) : null);
            if (prefab == null)
            {
                ReconnectPlugin.Log.LogWarning("Unknown card " + key);
                return;
            }
            // Keep the scratch instance inactive so it is never visible or
            // offered for selection.
            var holder = new GameObject("ReconnectCardHolder");
            holder.SetActive(false);
            try
            {
                var instance = UnityEngine.Object.Instantiate(prefab.gameObject, holder.transform);
                ApplyCardStats stats = instance.GetComponent<ApplyCardStats>();
                // Start does not run on an inactive object, so invoke it by hand
                // before picking.
                System.Reflection.MethodInfo start = AccessTools.Method(typeof(ApplyCardStats), "Start");
                // If Start cannot be found, the pick still goes ahead without it.
                start?.Invoke(stats, null);
                stats.OFFLINE_Pick(new[] { p });
            }
            finally
            {
                // The instance is a child of holder, so it goes with it. The finally block removes
                // it even when the pick throws.
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Only the exception message is logged, not the stack trace.
        /// </summary>
        private static void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { ReconnectPlugin.Log.LogWarning($"Late-join sync step '{what}' failed: {e.Message}"); }
        }
    }
}
