// The start: builds the game's objects, loads Unbound and then Reconnect as BepInEx would, and runs
// the commands on standard input, with frames between them. Remote players are the server's actors.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Reconnect;
using Steamworks;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Length of every simulated frame. The wait command turns seconds into frames with it, so wait
    /// 16 runs about 160 frames. Every command is also followed by two more frames.
    /// </summary>
    private const float FrameSeconds = 0.1f;
    /// <summary>
    /// Names of the card objects, which the card and event commands refer to. Each card's shown
    /// name is the upper-case form, so Bouncy is listed as BOUNCY.
    /// </summary>
    private static readonly string[] Cards = { "Bouncy", "Brawler", "Chase", "Defender", "Quickshot" };
    /// <summary>
    /// Holds the plugin components. It is made once and kept over a restart, which passes it to
    /// Engine.Reload.
    /// </summary>
    private static GameObject bepInEx;
    /// <summary>
    /// Room of the last host, room or join command. The server-side commands look it up in
    /// PhotonServer.Rooms, so before any of those three they fail and the loop prints the error.
    /// </summary>
    private static string room;

    public static void Main()
    {
        BuildWorld();
        bepInEx = new GameObject("BepInEx_Manager");
        // Order matters here: Load adds a plugin only when its hard dependencies are already
        // present, so each plugin must come after those it depends on.
        foreach (Type plugin in new[] { typeof(Unbound), typeof(ReconnectPlugin) }) Load(plugin);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            // Splits into at most four parts, and the fourth keeps the rest of the line with its
            // spaces, so event's JSON arrives whole: event 1 172 ["a", 3] gives event, 1, 172 and
            // ["a", 3].
            string[] a = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are not echoed and run no frames.
            if (a.Length == 0 || a[0].StartsWith("#")) continue;
            // The echo marks where each command's output begins, and the tests cut the transcript
            // there.
            Console.WriteLine("> " + line);
            // A failing command is only reported; the frames below still run and the next line is
            // read.
            try { Do(a); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            // Answers come in one frame's LateUpdate and show in the next one's Update.
            Engine.RunFrame(FrameSeconds);
            Engine.RunFrame(FrameSeconds);
        }
    }

    /// <summary>As BepInEx does: the process must match and every hard dependency be loaded.</summary>
    private static void Load(Type plugin)
    {
        // GUIDs of the plugins already attached to any object. The query is lazy, so it runs
        // inside All below.
        var loaded = UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>().Select(p => p.GetType().GetCustomAttribute<BepInPlugin>().GUID);
        var processes = plugin.GetCustomAttributes<BepInProcess>().Select(p => p.ProcessName);
        // Soft dependencies never block. With no BepInProcess attribute the plugin loads in any
        // process; otherwise one of the named processes must be Rounds.exe.
        if (plugin.GetCustomAttributes<BepInDependency>().All(d => d.Flags != BepInDependency.DependencyFlags.HardDependency || loaded.Contains(d.DependencyGUID)) &&
            processes.DefaultIfEmpty("Rounds.exe").Contains("Rounds.exe"))
            bepInEx.AddComponent(plugin);
        else
            Console.WriteLine("BepInEx: skipping " + plugin.Name);
    }

    /// <summary>
    /// Runs at start and again on restart. The new Photon client comes first because
    /// NetworkConnectionHandler registers itself with PhotonNetwork.NetworkingClient in Awake.
    /// </summary>
    private static void BuildWorld()
    {
        PhotonNetwork.NewClient();
        var game = new GameObject("Game");
        game.AddComponent<GameManager>();
        game.AddComponent<TimeHandler>();
        game.AddComponent<NetworkConnectionHandler>();
        game.AddComponent<PlayerManager>();
        // Eight level names, Level0 to Level7; start loads index 3.
        game.AddComponent<MapManager>().levels = Enumerable.Range(0, 8).Select(i => "Level" + i).ToArray();
        game.AddComponent<PhotonView>().ViewID = 1;
        // Card templates are kept inactive; a pick copies one and gives the copy to the players.
        game.AddComponent<CardChoice>().cards = Cards.Select(name =>
        {
            var card = new GameObject(name);
            card.SetActive(false);
            card.AddComponent<ApplyCardStats>();
            CardInfo info = card.AddComponent<CardInfo>();
            info.cardName = name.ToUpperInvariant();
            return info;
        }).ToArray();
        // Each spawned prefab becomes the next player. The first gets playerID 0 and team 0, the
        // second 1 and team 1, and the third 2 and team 0 again.
        PhotonNetwork.PrefabPool = prefab =>
        {
            var character = new GameObject(prefab);
            var player = character.AddComponent<global::Player>();
            player.data = character.AddComponent<CharacterData>();
            player.data.view = character.AddComponent<PhotonView>();
            var players = PlayerManager.instance.players;
            player.playerID = players.Count;
            player.teamID = players.Count % 2;
            players.Add(player);
            return character;
        };
    }

    /// <summary>
    /// PhotonNetwork commands act as this client (host, join, lose, leaveroom). PhotonServer
    /// commands act as the server or its client-less actors (room, player, start, card, drop,
    /// leave, back, event).
    /// </summary>
    private static void Do(string[] a)
    {
        // A missing or non-numeric argument throws, and the loop reports it.
        int Arg(int i) => int.Parse(a[i]);
        int Me() => PhotonNetwork.LocalPlayer.ActorNumber;
        switch (a[0])
        {
            // Sets the Steam id that SteamManager.Initialized checks; 0 leaves Steam
            // uninitialised.
            case "as": SteamUser.SignedInAs = ulong.Parse(a[1]); break;
            case "host": PhotonNetwork.CreateRoom(room = a[1], new RoomOptions()); break;
            case "room":
                // The server makes the room with slots kept for 300 000 ms and user ids published.
                // A client-less actor joins first, so it is actor 1 and master, and our join gets
                // actor 2.
                PhotonServer.Create(room = a[1], new RoomOptions { PlayerTtl = 300 * 1000, PublishUserId = true });
                PhotonServer.Join(room, null, null, false, out _);
                break;
            case "join": PhotonNetwork.JoinRoom(room = a[1]); break;
            // Adds the next client-less actor; its null user id is replaced by user plus its
            // number.
            case "player": PhotonServer.Join(room, null, null, false, out _); break;
            case "start":
                GameModeManager.SetGameMode("Arena");
                MapManager.instance.RPCA_LoadLevel(MapManager.instance.levels[3]);
                MapManager.instance.RPCA_CallInNewMapAndMovePlayers(3);
                // Each active actor raises event 202 as itself to everyone, cached so that later
                // joiners receive it too. Key 7 holds actor×1000+1, for example 3001 for actor 3.
                // Inactive actors are skipped.
                foreach (PhotonServer.Actor actor in PhotonServer.Rooms[room].Actors.Where(x => !x.Inactive))
                    PhotonServer.Raise(room, actor.Nr, 202,
                        new Hashtable { { (byte)0, "Player" }, { (byte)7, actor.Nr * 1000 + 1 } }, null, true);
                GameManager.instance.isPlaying = GameManager.instance.battleOngoing = true;
                PlayerManager.instance.SetPlayersSimulated(true);
                break;
            case "card":
                // Raised as actor Arg(1) to all and cached, naming RPCA_DoEndPick with the card
                // name and the actor. So card 2 Bouncy adds BOUNCY to the player whose view
                // belongs to actor 2.
                PhotonServer.Raise(room, Arg(1), 200, new Hashtable
                {
                    { (byte)0, 1 }, { (byte)3, "RPCA_DoEndPick" }, { (byte)4, new object[] { a[2], Arg(1) } },
                }, null, true);
                break;
            // Arguments are team, points and rounds: score 1 3 1 shows as team1=3/1 in status.
            case "score": GameModeManager.CurrentHandler.SetTeamScore(Arg(1), new TeamScore(Arg(2), Arg(3))); break;
            // drop keeps the actor's slot inactive when the room's PlayerTtl is not 0; leave
            // removes the actor along with its cached events.
            case "drop": PhotonServer.Leave(room, Arg(1), true); break;
            case "leave": PhotonServer.Leave(room, Arg(1), false); break;
            case "back":
                // Rejoins under the actor's user id. The server refuses unless that slot is
                // inactive, and First throws when no such actor exists.
                string userId = PhotonServer.Rooms[room].Actors.First(x => x.Nr == Arg(1)).UserId;
                PhotonServer.Join(room, userId, null, true, out _);
                break;
            case "event":
                // The JSON after the event code is optional. The event goes uncached from actor
                // Arg(1) to this client only.
                object content = a.Length > 3 ? Decode(JsonDocument.Parse(a[3]).RootElement, true) : null;
                PhotonServer.Raise(room, Arg(1), (byte)Arg(2), content, new[] { Me() }, false);
                break;
            // Drops our connection at once; the server keeps our slot inactive.
            case "lose": PhotonNetwork.NetworkingClient.Drop(DisconnectCause.ClientTimeout); break;
            // While off, each Service call drops the client instead of handling messages.
            case "network": PhotonServer.NetworkOn = a[1] == "on"; break;
            case "restart":
                // The old process is gone: the server keeps our slot, as for a dropped connection.
                if (PhotonNetwork.InRoom) PhotonServer.Leave(room, Me(), true);
                // The plugin holder is handed over first, then the game mode is cleared, and
                // BuildWorld makes a new client and objects.
                Engine.Reload(bepInEx);
                GameModeManager.SetGameMode(null);
                BuildWorld();
                break;
            case "leaveroom": PhotonNetwork.LeaveRoom(); break;
            case "wait":
                // t grows by FrameSeconds per frame, so wait 1 runs about ten frames; float
                // rounding can add one more.
                for (float t = 0; t < float.Parse(a[1]); t += FrameSeconds) Engine.RunFrame(FrameSeconds);
                break;
            case "status": Status(); break;
            default: Console.WriteLine("unknown command " + a[0]); break;
        }
    }

    /// <summary>JSON as Photon carries it here: the outer array is object[], inner ones string[] or int[].</summary>
    private static object Decode(JsonElement e, bool outer) => e.ValueKind switch
    {
        JsonValueKind.Array => outer ? e.EnumerateArray().Select(x => Decode(x, false)).ToArray()
            : e.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String) ? e.Deserialize<string[]>() : e.Deserialize<int[]>(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetInt32(),
        _ => null,
    };

    /// <summary>
    /// Prints this client's view of the room, the user id, the mode, scores for teams 0 and 1, the
    /// map and the pause state. The waiting list shows which of actors 1 to 9 the ReconnectManager
    /// reports waiting for.
    /// </summary>
    private static void Status()
    {
        Room r = PhotonNetwork.CurrentRoom;
        IGameModeHandler mode = GameModeManager.CurrentHandler;
        ReconnectManager m = ReconnectManager.Instance;
        Console.WriteLine((r == null ? "not in a room" : $"room {r.Name} ttl {r.Options.PlayerTtl} publishUserId {r.Options.PublishUserId} " +
            $"me {PhotonNetwork.LocalPlayer.ActorNumber} master {r.MasterClientId} actors " +
            string.Join(",", r.Players.Values.Select(p => p.ActorNumber + (p.IsInactive ? "(inactive)" : "")))) +
            $"\nuser {PhotonNetwork.NetworkingClient.UserId}\nmode {GameModeManager.CurrentHandlerID} score " +
            string.Join(" ", new[] { 0, 1 }.Select(t => $"team{t}={mode?.GetTeamScore(t).points}/{mode?.GetTeamScore(t).rounds}")) +
            $"\nmap {MapManager.instance.currentLevelID} {MapManager.instance.currentMap} playing {GameManager.instance.isPlaying}" +
            $"\npaused {m.IsPaused} timeScale {Time.timeScale} TimeHandler {TimeHandler.timeScale} waiting " +
            string.Join(",", Enumerable.Range(1, 9).Where(m.IsWaitingFor)));
        // One line per player object, giving its owning actor, id, team and card names.
        foreach (var p in PlayerManager.instance.players)
            Console.WriteLine($"player actor {p.data.view.OwnerActorNr} id {p.playerID} team {p.teamID} cards " +
                              string.Join(",", p.data.currentCards.Select(c => c.cardName)));
    }
}
