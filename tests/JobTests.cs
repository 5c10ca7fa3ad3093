/*
 * Each test drives the plug-in the way a player would: it starts the example world in its own
 * temporary folder, sends typed commands through World.Execute, and then checks the save files,
 * the GUI's most recent frame and the objects in the scene. The constructor sends console output
 * into a private writer before the world starts, so the plug-in's "Status: ..." lines can be
 * checked with Assert.Contains. Dispose resets the simulation first and only then puts the console
 * back and deletes the folder. The Save and Load helpers hold the menu click sequences that most
 * tests share.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using PEAKSaveManager;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Each job as a player runs it: the plug-in loaded by the BepInEx stand-in into the example's world, driven by typed commands.
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty root and its own
    /// PeakSaves folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("peak-jobs-").FullName;
    readonly StringWriter log = new StringWriter();
    /// <summary>
    /// The original writer is kept so Dispose can restore it after the captured log is no longer
    /// needed.
    /// </summary>
    readonly TextWriter console = Console.Out;

    public JobTests() { Console.SetOut(log); World.Start(root); }
    /// <summary>
    /// Simulation.Reset also raises Simulation.Resetting, which the Photon stub uses to clear its
    /// views, prefabs and outbox, so the next test starts with no networked objects left over.
    /// </summary>
    public void Dispose() { Simulation.Reset(); Console.SetOut(console); Directory.Delete(root, true); }

    string Saves => Path.Combine(root, "PeakSaves");
    string ConfigFile => Path.Combine(root, "BepInEx", "config", SaveManagerPlugin.PluginGuid + ".cfg");
    void Run(params string[] lines) { foreach (var line in lines) World.Execute(line); }
    /// <summary>
    /// The Close click at the end leaves the pause menu open again, so several calls can run one
    /// after another.
    /// </summary>
    void Save(string name) => Run("pause", "click Save Manager", "type " + name, "click Save", "click Close");
    /// <summary>
    /// Load clicks the nth entry in the list as the window shows it, counting from 1, then lets
    /// five simulated seconds pass so the load can finish before the test checks anything.
    /// </summary>
    void Load(int nth = 1) => Run("pause", "click Save Manager", "click Load " + nth, "wait 5");
    /// <summary>
    /// Only the last drawn frame is searched, so a caption counts as shown only if it was drawn
    /// after the last command.
    /// </summary>
    bool Drawn(string kind, string caption) => GUI.LastFrame.Contains((kind, caption));
    static int Seed() => UnityEngine.Object.FindFirstObjectByType<LevelGeneration>().seed;
    static float Status(CharacterAfflictions.STATUSTYPE type) => World.Local.refs.afflictions.GetCurrentStatus(type);

    [Fact]
    public void PluginStartsWithConfigAndSaveFolderFallingBackWhenTheGameFolderIsNotWritable()
    {
        // The plug-in has already started in the constructor, so its ready status line, its config
        // default and the save folder can be checked without running any command.
        Assert.Contains("Status: Save manager ready.", log.ToString());
        Assert.Contains("Enable AutoSave = true", File.ReadAllText(ConfigFile));
        Assert.True(Directory.Exists(Saves));

        Directory.Delete(Saves, true);
        // A plain file now sits where the save folder should be, so the folder can't be created
        // there. After the restart the save is expected under root/userdata/PeakSaves instead.
        File.WriteAllText(Saves, "not a folder");
        World.Start(root);
        Save("fallback");
        Assert.True(File.Exists(Path.Combine(root, "userdata", "PeakSaves", "fallback.json")));
    }

    [Fact]
    public void PauseMenuButtonOpensTheWindowAndCloseReturnsToTheMenu()
    {
        // Pausing, unpausing and pausing again, then finding exactly one button, checks that
        // reopening the menu does not add the button a second time.
        Run("pause", "pause");
        Assert.Single(World.PauseMenu.transform.root.GetComponentsInChildren<UnityEngine.UI.Button>(), b => b.name == "PeakSaveManagerButton");
        Run("click Save Manager");
        Assert.True(Drawn("window", "Save Manager") && Drawn("button", "Save") && Drawn("label", "No saves yet."));
        Run("click Close");
        Assert.False(Drawn("window", "Save Manager"));
        Assert.True(World.PauseMenu.gameObject.activeInHierarchy);
    }

    [Fact]
    public void NamedSaveWritesEverySectionAndTheSameNameReplacesIt()
    {
        Save("first");
        var json = JObject.Parse(File.ReadAllText(Path.Combine(Saves, "first.json")));
        // Each of these sections has to hold at least one entry in a fresh level.
        foreach (var section in new[] { "players", "campfires", "containerStates", "groundItems", "worldObjects" }) Assert.NotEmpty(json[section]);
        Assert.Equal(Seed(), (int)json["metadata"]["levelSeed"]);
        Assert.Equal("Level_1", (string)json["metadata"]["sceneName"]);
        var inventory = json["players"][0]["inventory"];
        Assert.Equal("Bandage", (string)inventory["backpackSlots"][0]["itemId"]);
        Assert.Equal(3, (int)inventory["heldItemId"]);

        // A second save under the same name has to overwrite the first file rather than add a new
        // one, and the new file holds the player's new x position of 5, checked to one decimal
        // place.
        Run("walk 5 1 5");
        Save("first");
        Assert.Single(Directory.GetFiles(Saves, "*.json"));
        Assert.Equal(5f, (float)JObject.Parse(File.ReadAllText(Path.Combine(Saves, "first.json")))["players"][0]["position"]["x"], 1);
    }

    [Fact]
    public void AutosaveRunsOnItsIntervalUnlessSwitchedOff()
    {
        var autosave = Path.Combine(Saves, "Autosave.json");
        // Letting 320 simulated seconds pass has to produce an autosave.
        Run("wait 320");
        Assert.True(File.Exists(autosave));

        File.Delete(autosave);
        // The config is edited on disk and the world is restarted, so the plug-in reads the new
        // setting when it starts.
        File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("Enable AutoSave = true", "Enable AutoSave = false"));
        World.Start(root);
        Run("wait 320");
        Assert.False(File.Exists(autosave));
    }

    [Fact]
    public void AutosaveDuringALuggageOpeningLoadsItClosedToBeOpenedAgain()
    {
        Run("walk 2 1 3");
        // The clock is moved to 299.8 s, so the interaction starts just before the 300-second
        // mark, and the autosave the test expects falls while the luggage is still opening.
        Simulation.RunSeconds(299.8f - Time.time);
        Run("interact", "wait 1");
        // After a restart, Load() picks entry 1, which here can only be the autosave. If the
        // luggage is saved as closed, opening it again has to leave three items on the ground.
        World.Start(root);
        Load();
        Run("walk 2 1 3", "interact", "wait 1");
        Assert.Equal(3, GroundItems().Length);
    }

    [Fact]
    public void AutosaveWaitsWhileTheWindowIsOpenAndOutsideALevel()
    {
        var autosave = Path.Combine(Saves, "Autosave.json");
        // The window stays open for the whole wait, so no autosave may appear.
        Run("pause", "click Save Manager", "wait 320");
        Assert.False(File.Exists(autosave));
        Run("click Close", "scene Airport");
        // File.Delete does nothing when the file is absent. This makes sure that only a save made
        // during the Airport wait could fail the next check.
        File.Delete(autosave);
        Run("wait 320");
        Assert.False(File.Exists(autosave));
    }

    [Fact]
    public void LoadRestoresTheLevelAsSaved()
    {
        var player = World.Local;
        player.transform.eulerAngles = new Vector3(0f, 90f, 0f);
        player.data.lookValues = new Vector2(30f, -10f);
        player.data.currentStamina = 0.5f;
        Run("hurt Cold 0.25");
        Save("first");
        var time = DayNightManager.instance.timeOfDay;
        // The spike is destroyed and a new one is spawned at x = 8. After the load, the only spike
        // has to be back at x = 4.
        PhotonNetwork.Destroy(Spike().gameObject);
        PhotonNetwork.Instantiate("ClimbingSpike", new Vector3(8f, 1.5f, 3f), Quaternion.identity);
        player.data.currentStamina = 0.9f;
        Run("walk 10 1 10", "hurt Injury 0.3", "drop", "walk 2 1 3", "interact", "wait 60");

        Load();
        Assert.Contains("Status: Loaded save successfully (1/1 players).", log.ToString());
        player = World.Local;
        // The player never walked before the save, so they are expected back within 0.1 of (0, 1,
        // 0), even though they walked to (10, 1, 10) afterwards.
        Assert.True(Vector3.Distance(new Vector3(0f, 1f, 0f), player.Center) < 0.1f);
        Assert.Equal(90f, player.transform.eulerAngles.y, 1);
        Assert.Equal(new Vector2(30f, -10f), player.data.lookValues);
        Assert.Equal(0.25f, Status(CharacterAfflictions.STATUSTYPE.Cold), 3);
        Assert.Equal(0.5f, player.data.currentStamina);
        Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Injury));
        Assert.Equal(new[] { "Rope", "Flare", "Bandage" }, player.player.itemSlots.Select(slot => slot.prefab?.name));
        Assert.Equal("Bandage", player.data.currentItem.name.Replace("(Clone)", ""));
        Assert.Contains("Bandage", player.player.backpackSlot.ToString());
        Assert.All(UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None), l => Assert.Equal(Luggage.LuggageState.Closed, l.State));
        Assert.Equal(new[] { "Flare(Clone)" }, GroundItems());
        Assert.Equal(new Vector3(4f, 1.5f, 3f), Spike().transform.position);
        Assert.All(UnityEngine.Object.FindObjectsByType<MirageLuggage>(FindObjectsSortMode.None), mirage => Assert.Equal(0f, mirage.amount));
        Assert.InRange(DayNightManager.instance.timeOfDay, time, time + 0.1f);
        Assert.InRange(RunManager.Instance.RunTime, 0f, 10f);
        // The loaded luggage is closed, so opening it again has to drop three items, the same as a
        // first opening.
        Run("walk 2 1 3", "interact", "wait 1");
        Assert.Equal(3, GroundItems().Length);
    }

    [Fact]
    public void LoadOfABeachSaveAfterTheFirstCampfireGoesBackToTheBeach()
    {
        Save("beach");
        // Walking to (0, 1, 13) and interacting lights the first campfire. The beach save was made
        // before that, so the load has to put the fire out and return to the beach segment.
        Run("walk 0 1 13", "interact");
        Assert.Equal(Campfire.FireState.Lit, UnityEngine.Object.FindFirstObjectByType<Campfire>().state);
        Load();
        Assert.Equal(Segment.Beach, MapHandler.Instance.GetCurrentSegment());
        Assert.All(UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None), f => Assert.Equal(Campfire.FireState.Unlit, f.state));
    }

    [Fact]
    public void LoadRestoresWhatABackpackOnTheGroundHolds()
    {
        // The item in slot 3 is dropped near the player. The lookup below finds it as the one
        // "Backpack(Clone)" and expects its contents to have survived a restart and a load.
        World.Local.refs.items.DropItemFromSlotRPC(3, new Vector3(1f, 0.1f, 2f));
        Save("pack");
        World.Start(root);
        Load();
        var pack = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => i.name == "Backpack(Clone)");
        Assert.Contains("BackpackData=[Bandage, empty, empty, empty]", pack.ToString());
    }

    /// <summary>
    /// An item counts as lying on the ground only when nothing holds it and its state is Ground.
    /// </summary>
    static string[] GroundItems() => UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
        .Where(i => i.holderCharacter == null && i.itemState == ItemState.Ground).Select(i => i.name).ToArray();
    /// <summary>
    /// Single throws unless exactly one view has this name, so a spike that was duplicated or lost
    /// fails the test.
    /// </summary>
    static PhotonView Spike() => UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).Single(v => v.name == "ClimbingSpike(Clone)");

    [Fact]
    public void LoadFromTheAirportLoadsTheLevelBundleWithTheSavedSeedAndSegment()
    {
        Run("scene Level_2", "walk 0 1 13", "interact");
        Assert.Equal(Segment.Tropics, MapHandler.Instance.GetCurrentSegment());
        var seed = Seed();
        Save("two");

        World.Start(root);
        Run("scene Airport");
        // From the Airport, Level_2 can't be loaded yet. The load has to bring in that level's
        // bundle itself, then rebuild it with the saved seed and segment.
        Assert.False(Application.CanStreamedLevelBeLoaded("Level_2"));
        Load();
        Assert.Contains("Status: Loaded save successfully (1/1 players).", log.ToString());
        Assert.Equal("Level_2", SceneManager.GetActiveScene().name);
        Assert.Equal(seed, Seed());
        Assert.Equal(Segment.Tropics, MapHandler.Instance.GetCurrentSegment());
    }

    [Fact]
    public void LoadIntoTheSameLevelFromAnotherRunRegeneratesTheSavedSeed()
    {
        var seed = Seed();
        Save("one");
        // Entering Level_1 again starts a new run with a different seed. The load has to
        // regenerate the level with the saved seed.
        Run("scene Level_1");
        Assert.NotEqual(seed, Seed());
        Load();
        Assert.Contains("Status: Loaded save successfully (1/1 players).", log.ToString());
        Assert.Equal(seed, Seed());
    }

    [Fact]
    public void DeleteAsksFirst()
    {
        Save("one");
        // The first Delete only asks. Cancel keeps the file, and only Delete followed by Confirm
        // removes it and brings back the empty-list label.
        Run("pause", "click Save Manager", "click Delete");
        Assert.True(Drawn("label", "Delete 'one'?"));
        Run("click Cancel");
        Assert.True(File.Exists(Path.Combine(Saves, "one.json")));
        Run("click Delete", "click Confirm");
        Assert.False(File.Exists(Path.Combine(Saves, "one.json")));
        Assert.True(Drawn("label", "No saves yet."));
    }

    [Fact]
    public void QuittingARunAsksToSaveFirst()
    {
        Run("pause", "click QUIT");
        Assert.True(Drawn("label", "Save before quitting?"));
        Run("click Cancel");
        Assert.Equal("Level_1", SceneManager.GetActiveScene().name);

        // Quitting without saving reaches the title scene and writes no file. Save and quit writes
        // "Quit save.json" before leaving.
        Run("click QUIT", "click Quit without saving", "wait 2");
        Assert.Equal("Title", SceneManager.GetActiveScene().name);
        Assert.False(Directory.EnumerateFiles(Saves).Any());

        Run("scene Level_1", "pause", "click QUIT", "click Save and quit", "wait 2");
        Assert.Equal("Title", SceneManager.GetActiveScene().name);
        Assert.True(File.Exists(Path.Combine(Saves, "Quit save.json")));
    }

    /// <summary>
    /// Each malformed file is still listed, marked Incompatible with its reason, and no Load button
    /// is drawn for it.
    /// </summary>
    [Theory]
    [InlineData("[1, 2]", "not a readable save file")]
    [InlineData("{\"hello\": 1}", "not a save file")]
    [InlineData("{\"formatVersion\": 99, \"metadata\": {}, \"players\": []}", "newer save format")]
    [InlineData("{\"formatVersion\": 2, \"players\": []}", "no metadata")]
    public void UnreadableSaveIsListedWithItsReasonAndCannotBeLoaded(string json, string reason)
    {
        File.WriteAllText(Path.Combine(Saves, "bad.json"), json);
        Run("pause", "click Save Manager");
        Assert.Contains(GUI.LastFrame, d => d.caption.StartsWith("Incompatible: ") && d.caption.Contains(reason));
        Assert.False(Drawn("button", "Load"));
    }

    /// <summary>
    /// Each case has to be refused with its status line. The seed stays as it was, and the player
    /// stays within 0.1 of (3, 1, 3), where they walked before the load.
    /// </summary>
    [Theory]
    [InlineData("{\"sceneName\": \"Level_1\", \"levelName\": \"Level_2\"}", "[{\"playerName\": \"Scout\"}]", "Load failed: Saved map identifiers disagree")]
    [InlineData("{\"sceneName\": \"Level_1\"}", "[]", "Save file has no player snapshots.")]
    [InlineData("{\"sceneName\": \"Airport\"}", "[{\"playerName\": \"Scout\"}]", "Load failed: The save was made in the Airport")]
    public void RefusedLoadEndsInAStatusAndChangesNothing(string metadata, string players, string status)
    {
        Run("walk 3 1 3");
        File.WriteAllText(Path.Combine(Saves, "bad.json"), $"{{\"formatVersion\": 2, \"metadata\": {metadata}, \"players\": {players}}}");
        var seed = Seed();
        Load();
        Assert.Contains("Status: " + status, log.ToString());
        Assert.Equal(seed, Seed());
        Assert.True(Vector3.Distance(new Vector3(3f, 1f, 3f), World.Local.Center) < 0.1f);
    }

    [Fact]
    public void PendingSeedReachesLevelGenerationOnlyWhileYoung()
    {
        // The private static method is reached by reflection. A seed set just before entering
        // Level_1 is used there. A seed set 91 simulated seconds before entering the level is not
        // used.
        var setPendingSeed = typeof(SaveManagerPlugin).GetMethod("SetPendingSeedForLoad", BindingFlags.NonPublic | BindingFlags.Static);
        setPendingSeed.Invoke(null, new object[] { 4242 });
        Run("scene Level_1");
        Assert.Equal(4242, Seed());
        setPendingSeed.Invoke(null, new object[] { 777 });
        Run("wait 91", "scene Level_1");
        Assert.NotEqual(777, Seed());
    }
}
