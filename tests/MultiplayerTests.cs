/*
 * Drives the simulated game and a fake Photon network through scripted UI commands, then checks
 * the status lines printed to the console and the events left in the outbox. Each test instance
 * gets its own temporary save folder and captured console; the constructor starts the world there
 * and Dispose restores the console, resets the simulation and deletes the folder. Host tests
 * answer the host's outgoing requests with Reply between frames, optionally failing one request
 * kind, while the client test builds requests by hand with Send and reads the replies back with
 * Answer.
 */
using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PEAKSaveManager;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

public class MultiplayerTests : IDisposable
{
    /// <summary>
    /// Collects everything the game prints so tests can search it for status lines.
    /// </summary>
    readonly StringWriter log = new();
    readonly TextWriter console = Console.Out;
    readonly string dir = Path.Combine(Path.GetTempPath(), "mp-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Count of outbox events Reply has already handled, so later calls only answer events sent
    /// since then and no request is answered twice.
    /// </summary>
    int answered;

    public MultiplayerTests() { Console.SetOut(log); World.Start(dir); }
    public void Dispose() { Console.SetOut(console); Simulation.Reset(); Directory.Delete(dir, true); }

    /// <summary>
    /// Positions 2 to 6 of the array hold kind, request id, view, expiry and payload, in the layout
    /// Send builds.
    /// </summary>
    static object[] Data(SentEvent e) => (object[])e.Content;
    /// <summary>
    /// Kinds of code-173 events addressed to exactly this one actor, in send order.
    /// </summary>
    static string[] Sent(int actor) => PhotonNetwork.Outbox.Where(e => e.Code == 173 && e.TargetActors.SequenceEqual(new[] { actor })).Select(e => (string)Data(e)[2]).ToArray();
    /// <summary>
    /// Null means the request has no reply yet; the tests treat an empty payload as success.
    /// </summary>
    static string Answer(string request) => PhotonNetwork.Outbox.Select(Data).Where(d => (string)d[2] == "reply" && (string)d[3] == request).Select(d => (string)d[6]).FirstOrDefault();
    /// <summary>
    /// Deadline in server time; a negative offset gives an already expired request, as the "e"
    /// probe uses.
    /// </summary>
    static int Expiry(int ms = 30000) => PhotonNetwork.ServerTimestamp + ms;
    static void Send(int from, string kind, object request, object view, object expiresAt, object payload) =>
        PhotonNetwork.Deliver(new EventData { Code = 173, Sender = from, CustomData = new[] { SaveManagerPlugin.PluginGuid, 5, kind, request, view, expiresAt, payload } });
    static void Run(params string[] commands) { foreach (var c in commands) World.Execute(c); }

    static readonly string[] Kinds = { "probe", "world-probe", "luggage", "restore" };

    /// <summary>
    /// Echoes request id, view and expiry back as a reply from the actor, with an empty payload for
    /// success. For failKind the error is sent instead, and when error is null that request gets no
    /// reply at all, which the probe rows expect to end as a version error.
    /// </summary>
    void Reply(int actor, string failKind, string error)
    {
        foreach (var d in PhotonNetwork.Outbox.Skip(answered).Where(e => e.TargetActors.Contains(actor)).Select(Data).ToList())
            if ((string)d[2] != failKind || error != null) Send(actor, "reply", d[3], d[4], d[5], (string)d[2] == failKind ? error : "");
        answered = PhotonNetwork.Outbox.Count;
    }

    void SaveChangeLoad(int actor, string failKind = null, string error = null)
    {
        // Saves as "first", then walks and takes an injury so the load has changes to undo.
        Run("pause", "click Save Manager", "type first", "click Save", "click Close", "walk 3 1 4", "hurt Injury 0.3", "pause", "click Save Manager", "click Load");
        // Replying before every frame answers each new request on the frame after it appears, for
        // up to 900 frames.
        for (int i = 0; i < 900; i++) { Reply(actor, failKind, error); Simulation.RunFrames(1); }
    }

    [Fact]
    public void HostLoadsWithAnotherPlayerInTheRoom()
    {
        Run("join Ann");
        SaveChangeLoad(2);
        Assert.Contains("Status: Loaded save successfully (2/2 players).", log.ToString());
        // Distinct keeps first-occurrence order, so this also checks that the four kinds are sent
        // in this order.
        Assert.Equal(Kinds, Sent(2).Distinct());
    }

    [Theory]
    [InlineData("probe", null, "Every player in the room needs this save-manager version to restore players.")]
    [InlineData("world-probe", null, "Every player in the room needs this save-manager version for luggage synchronization.")]
    [InlineData("luggage", "no luggage", "A client could not restore luggage: no luggage")]
    [InlineData("restore", "stuck", "A player could not restore their character: stuck")]
    public void HostLoadStopsWhenAPlayerFails(string kind, string error, string status)
    {
        Run("join Ann");
        SaveChangeLoad(2, kind, error);
        Assert.Contains("Status: Load failed: " + status, log.ToString());
        // For "luggage" at index 2 this expects probe, world-probe and luggage to be sent and
        // restore never.
        Assert.Equal(Kinds.Take(Array.IndexOf(Kinds, kind) + 1), Sent(2).Distinct());
    }

    [Fact]
    public void HostLoadStopsWhenAPlayerLeaves()
    {
        Run("join Ann", "pause", "click Save Manager", "type first", "click Save", "click Load");
        // Ann is removed as soon as any probe has been sent to her.
        for (int i = 0; i < 300; i++) { if (Sent(2).Contains("probe")) PhotonNetwork.RemovePlayer(2); Simulation.RunFrames(1); }
        Assert.Contains("Status: Load failed: A player left during player restoration.", log.ToString());
    }

    [Fact]
    public void ClientAnswersItsHost()
    {
        Run("pause", "click Save Manager", "type c", "click Save", "click Close");
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(dir, "PeakSaves", "c.json")))["players"][0];
        Run("walk 3 1 4");
        var host = PhotonNetwork.AddPlayer("Host").ActorNumber;
        PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.GetPlayer(host));
        var ann = PhotonNetwork.AddPlayer("Ann").ActorNumber;
        var view = World.Local.GetComponent<PhotonView>().ViewID;
        var luggage = Luggage.ALL_LUGGAGE.First(l => l.GetType() == typeof(Luggage));
        string Batch(long revision, bool open) => JsonConvert.SerializeObject(new LuggageBatch { scene = "Level_1", revision = revision, states = { new LuggageRestoreState {
            viewId = luggage.GetComponent<PhotonView>().ViewID, type = typeof(Luggage).FullName, name = luggage.name,
            position = new Vector3Snapshot(luggage.transform.position), open = open, activated = open } } });
        var batch = Batch(2, true);

        // None of these three should be answered: two come from Ann, who is not master client, and
        // the host's probe has already expired.
        Send(ann, "probe", "n", view, Expiry(), "");
        Send(host, "probe", "e", view, Expiry(-1), "");
        Send(ann, "luggage", "l", 0, Expiry(), batch);
        Simulation.RunFrames(30);
        Assert.Empty(PhotonNetwork.Outbox);
        Assert.Equal(Luggage.LuggageState.Closed, luggage.State);

        // Valid requests from the master client are answered without running any frames.
        Send(host, "probe", "p", view, Expiry(), "");
        Send(host, "world-probe", "w", 0, Expiry(), "");
        Assert.Equal(new[] { "", "" }, new[] { Answer("p"), Answer("w") });
        Send(host, "restore", "r", view, Expiry(), saved.ToString());
        Send(host, "luggage", "l", 0, Expiry(), batch);
        for (int i = 0; i < 900 && (Answer("r") == null || Answer("l") == null); i++) Simulation.RunFrames(1);
        Assert.Equal("", Answer("r"));
        Assert.Equal("", Answer("l"));
        // The saved position is restored despite the earlier walk, within 0.1 units.
        Assert.True(Vector3.Distance(World.Local.transform.position, saved["position"].ToObject<Vector3Snapshot>().ToUnity()) < 0.1f);
        Assert.Equal(Luggage.LuggageState.Open, luggage.State);
        Assert.All(PhotonNetwork.Outbox, e => Assert.Equal(new[] { host }, e.TargetActors));

        // The same host actor in another room starts its revisions again.
        PhotonNetwork.JoinRoom();
        PhotonNetwork.SetMasterClient(PhotonNetwork.AddPlayer("Host"));
        // Revision 1 is older than the 2 used above, yet it is applied here, closing the luggage
        // again.
        Send(host, "luggage", "next", 0, Expiry(), Batch(1, false));
        for (int i = 0; i < 900 && Answer("next") == null; i++) Simulation.RunFrames(1);
        Assert.Equal(Luggage.LuggageState.Closed, luggage.State);
    }

    [Fact]
    public void LateJoinerGetsTheRestoredLuggage()
    {
        // Actor 0 never receives anything, so the host loads alone.
        SaveChangeLoad(0);
        Assert.Contains("Status: Loaded save successfully (1/1 players).", log.ToString());
        Run("join Bob");
        Assert.Contains("luggage", Sent(2));
    }
}
