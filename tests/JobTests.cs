/*
 * Each case builds a fresh temporary game folder holding BepInEx/config/<ModId>.cfg with a
 * [General] section. It then starts the example program there with dotnet, types a command script
 * into it and asserts on the transcript it prints. Run does the setup and collects all output once
 * input ends. After cuts that output at the last echo of a command, so an assertion sees only what
 * came after it. Match and Restarted are shared openings that later commands extend, while the
 * last case calls Patches.Dispatch in the test process itself.
 */
using System.Diagnostics;
using System.IO;
using Reconnect;
using Xunit;

/// <summary>Each run is the start (example/) in a process of its own, fed commands as a user types them.</summary>
public class JobTests
{
    /// <summary>
    /// We host as actor 1 and master, the server adds client-less actors 2 and 3, and each of them
    /// picks a card.
    /// </summary>
    private const string Match = "host r; player; player; start; card 2 Bouncy; card 3 Chase; ";
    /// <summary>
    /// The server's actor 1 makes the room, and we join under the given Steam id as actor 2. We get
    /// Bouncy and a score, then restart, which leaves slot 2 inactive.
    /// </summary>
    private const string Restarted = "as 76561198000000001; room r; join r; player; start; card 2 Bouncy; score 1 3 1; restart; ";

    private static string Run(string commands, string settings = "")
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(dir + "/BepInEx/config");
        // Settings lines follow [General], so a line written as Key = value is read under
        // General.Key.
        File.WriteAllText($"{dir}/BepInEx/config/{ReconnectPlugin.ModId}.cfg", "[General]\n" + settings);
        var run = Process.Start(new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location)
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
        // Every "; " becomes a line break. Closing input makes the program's ReadLine return null,
        // which ends its loop and lets ReadToEnd return.
        run.StandardInput.Write(commands.Replace("; ", "\n"));
        run.StandardInput.Close();
        return run.StandardOutput.ReadToEnd();
    }

    /// <summary>
    /// Throws when the command was never echoed, since LastIndexOf then gives -1.
    /// </summary>
    private static string After(string output, string command) => output[output.LastIndexOf("> " + command)..];

    [Fact]
    public void LoadsAndHoldsEveryRoomSlotForTheWindow()
    {
        string run = Run("host r; status", "ReconnectWindowSeconds = 20");
        Assert.Contains("[Info:Reconnect] Reconnect 1.0.1 loaded", run);
        Assert.Contains("ttl 20000 publishUserId True", run);
        // A 5 s window is expected to give a slot time of 15 000 ms, not 5 000.
        Assert.Contains("ttl 15000", Run("host r; status", "ReconnectWindowSeconds = 5"));
    }

    [Fact]
    public void RemoteDropIsHiddenAndFreezesTheMatchUntilTheyAreBack()
    {
        string run = Run(Match + "drop 2; status; back 2; status");
        Assert.DoesNotContain("game: OnPlayerLeftRoom", run);
        Assert.DoesNotContain("OnPlayerEnteredRoom 2", After(run, "drop"));
        Assert.Contains("paused True timeScale 0 TimeHandler 0 waiting 2\n", run);
        Assert.Contains("paused False timeScale 1 TimeHandler 1 waiting \n", After(run, "back"));
        Assert.Contains("paused False", Run(Match + "drop 2; status", "PauseWhileWaiting = false"));
    }

    [Fact]
    public void WindowRunsOutHandsTheLeaveToTheGameAndTheMasterKicksAReturn()
    {
        // Here actor 1 is the client-less master. After 16 s against a 15 s window its slot has
        // expired, so after back 1 only actors 2 and 3 are expected.
        string run = Run("room r; join r; player; start; drop 1; wait 16; status; back 1; status", "ReconnectWindowSeconds = 15");
        Assert.Contains("game: OnPlayerLeftRoom 1", After(run, "wait"));
        Assert.Contains("paused False", After(run, "wait"));
        Assert.DoesNotContain("OnPlayerEnteredRoom 1", run);
        Assert.Contains("actors 2,3", After(run, "back"));
        Assert.Contains("game: OnPlayerLeftRoom 2", Run(Match + "drop 2; leave 2"));
    }

    [Fact]
    public void OwnDropRejoinsUnseenByTheGameAndWithoutDoubles()
    {
        // network off plus lose drops our client, and each frame while off drops it again; network
        // on lets the rejoin through.
        string run = Run(Match + "network off; lose; wait 5; status; network on; wait 5; status");
        Assert.DoesNotContain("game: OnLeftRoom", run);
        Assert.DoesNotContain("game: OnDisconnected", run);
        Assert.DoesNotContain("game: OnJoinedRoom", After(run, "start"));
        Assert.Contains("paused True", After(run, "lose"));
        Assert.Contains("player actor 3 id 2 team 0 cards CHASE", After(run, "lose"));
        string back = After(run, "network on");
        Assert.Contains("me 1 ", back);
        Assert.Contains("paused False", back);
        // Four parts mean three player lines, so there are no duplicate players after the rejoin.
        Assert.Equal(4, back.Split("player actor").Length);
        Assert.Contains("player actor 2 id 1 team 1 cards BOUNCY\n", back);
    }

    [Fact]
    public void OwnDropGivesUpWhenTheWindowRunsOutOrTheRejoinIsRefused()
    {
        string run = Run(Match + "network off; wait 20; status", "ReconnectWindowSeconds = 15");
        Assert.Contains("game: OnDisconnected", run);
        // Two parts mean the rejoin was tried exactly once.
        Assert.Equal(2, run.Split("trying to rejoin").Length);
        Assert.DoesNotContain("player actor", After(run, "status"));
        // leave 1 frees our slot for good while we are off, so the rejoin finds no inactive slot.
        run = Run(Match + "network off; wait 1; leave 1; network on; wait 3");
        Assert.Contains("the rejoin was refused (32748)", run);
        Assert.Contains("game: OnDisconnected", run);
    }

    [Fact]
    public void LeavingOnPurposeGivesUpTheSlotAndStartsNoReconnect()
    {
        string run = Run(Match + "leaveroom; wait 1; join r; status");
        Assert.DoesNotContain("trying to rejoin", run);
        Assert.Contains("me 4", run);
        Assert.DoesNotContain("trying to rejoin", Run("host r; player; lose; wait 3"));
    }

    [Fact]
    public void MasterAnswersAStateRequestWithTheMatch()
    {
        // After rejoining, actor 2 sends event 171 to us as master; the expected reply to actor 2
        // is event 172 carrying the match as JSON.
        Assert.Contains("event 172 to 2: [\"Arena\",3,[1,2,3],[0,1,2],[0,1,0],[\"\",\"Bouncy|BOUNCY\",\"Chase|CHASE\"],[0,1],[0,2],[0,1]]",
            Run(Match + "score 1 2 1; drop 2; back 2; event 2 171"));
    }

    [Fact]
    public void RestartedPlayerReclaimsTheSlotAndGetsTheMatchBackButUnknownCards()
    {
        // Actor 1 answers with a 172 state that lists an unknown card, Nope, next to Bouncy for
        // actor 2.
        string run = After(Run(Restarted + "join r; event 1 172 [\"Arena\",3,[1,2,3],[0,1,2],[0,1,0],[\"\",\"Nope|NOPE\\nBouncy|BOUNCY\",\"\"],[0,1],[0,3],[0,1]]; status"), "restart");
        Assert.DoesNotContain("game: ", run);
        Assert.Contains("event 171 to 1: null", run);
        Assert.Contains("mode Arena score team0=0/0 team1=3/1\nmap 3 Level3 playing True", run);
        Assert.Contains("Unknown card Nope|NOPE", run);
        Assert.Contains("player actor 2 id 1 team 1 cards BOUNCY\n", run);
    }

    [Fact]
    public void SteamIdIsThePhotonUserIdOnlyWhenSetSo()
    {
        Assert.Contains("user 76561198000000001", Run("as 76561198000000001; status"));
        Assert.DoesNotContain("user 7656", Run("as 76561198000000001; status", "UseSteamIdAsPhotonUserId = false"));
    }

    [Fact]
    public void ReclaimIsTriedOncePerRoomAndNeverForAMissingRoom()
    {
        Assert.Contains("game: OnJoinRoomFailed 32758", Run("join nowhere"));
        Assert.Contains("game: OnJoinRoomFailed 32749", Run(Restarted + "join r", "AllowLateRejoin = false"));
        string run = Run(Restarted + "back 2; join r");
        // Two parts mean a single reclaim attempt across both joins.
        Assert.Equal(2, run.Split("Trying to reclaim").Length);
        Assert.Contains("game: OnJoinRoomFailed 32748", run);
    }

    [Fact]
    public void OneThrowingCallbackDoesNotStopTheOthers()
    {
        ReconnectPlugin.Log = new BepInEx.Logging.ManualLogSource("test");
        int called = 0;
        // Target 1 throws, while targets 0 and 2 still add 1 each, so called ends at 2.
        Patches.Dispatch(new[] { 0, 1, 2 }, t => called += t == 1 ? throw new System.Exception() : 1, false);
        Assert.Equal(2, called);
    }
}
