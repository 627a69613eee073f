// Stand-in for UnboundLib, the ROUNDS mod framework, which no registry serves: its plug-in (the
// dependency BepInEx checks) and the game-mode manager with each team's score.
using System.Collections.Generic;
using BepInEx;

namespace UnboundLib
{
    [BepInPlugin("com.willis.rounds.unbound", "Unbound", "3.0.0")]
    public class Unbound : BaseUnityPlugin { }
}

namespace UnboundLib.GameModes
{
    public struct TeamScore
    {
        public int points, rounds;
        public TeamScore(int points, int rounds)
        {
            this.points = points;
            this.rounds = rounds;
        }
    }

    public interface IGameModeHandler
    {
        TeamScore GetTeamScore(int teamID);
        void SetTeamScore(int teamID, TeamScore score);
    }

    public static class GameModeManager
    {
        public static string CurrentHandlerID { get; private set; }
        public static IGameModeHandler CurrentHandler { get; private set; }

        /// <summary>A new mode starts with no score.</summary>
        public static void SetGameMode(string id)
        {
            CurrentHandlerID = id;
            CurrentHandler = new Handler();
        }

        private class Handler : IGameModeHandler
        {
            private readonly Dictionary<int, TeamScore> scores = new();
            public TeamScore GetTeamScore(int teamID) => scores.GetValueOrDefault(teamID);
            public void SetTeamScore(int teamID, TeamScore score) => scores[teamID] = score;
        }
    }
}
