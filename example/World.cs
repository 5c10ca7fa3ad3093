// The example host's stand-in world: it plays BepInEx (loads the plug-in) and the game (fills scenes, runs frames, takes typed commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using PEAKSaveManager;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Status = CharacterAfflictions.STATUSTYPE;

public static class World
{
    /// <summary>
    /// Every command that ends by breaking out of the switch advances the simulation by
    /// CommandSeconds, so "wait 2" runs 2.5 seconds in all. Reach limits "interact" to objects
    /// within 5 units of the character's center.
    /// </summary>
    public const float CommandSeconds = 0.5f, Reach = 5f;
    /// <summary>
    /// Gives each level a fresh seed from 1 to int.MaxValue - 1, since the upper bound of Next is
    /// exclusive.
    /// </summary>
    static readonly System.Random random = new();
    static readonly CultureInfo inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Set by Fill for every scene but Title, which returns first, so after Title it still holds
    /// the previous scene's menu.
    /// </summary>
    public static PauseMenuMainPage PauseMenu { get; private set; }
    public static Character Local => Character.localCharacter;

    public static void Start(string gameRoot, string playerName = "Scout")
    {
        Simulation.Reset();
        // Must be set before Chainloader.LoadPlugin, because the plug-in's base constructor builds
        // its config path from GameRootPath.
        Paths.GameRootPath = Path.GetFullPath(gameRoot);
        Application.persistentDataPath = Path.Combine(Paths.GameRootPath, "userdata");
        Directory.CreateDirectory(Application.persistentDataPath);
        PhotonNetwork.NickName = playerName;
        // Level_2 is registered as not loadable, so "scene Level_2" has to load map bundle 2
        // first, which is installed below.
        foreach (var (scene, loadable) in new[] { ("Airport", true), ("Level_1", true), ("Level_2", false), ("Title", true) }) SceneManager.RegisterScene(scene, loadable);
        GameHandler.GetService<MapBundleService>().installedBundles.Add(2);
        // Ids 1 to 4 are the ids Fill passes to AddItem for the local player's loadout.
        Item.CreatePrefab(1, "Rope"); Item.CreatePrefab(2, "Flare", true); Item.CreatePrefab(3, "Bandage", true, 2); Item.CreatePrefab(4, "Backpack");
        var spike = new GameObject("ClimbingSpike").AsPrefab();
        spike.AddComponent<PhotonView>();
        spike.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.6f);
        PhotonNetwork.RegisterPrefab("ClimbingSpike", spike);
        // Subscribed before the plug-in loads and before Level_1 loads, so the first level is
        // filled like every later one.
        SceneManager.sceneLoaded += Fill;
        Chainloader.LoadPlugin(typeof(SaveManagerPlugin));
        SceneManager.LoadScene("Level_1");
        Simulation.RunFrames(5);
    }

    /// <summary>
    /// Looks a prefab up by name in ItemDatabase, for luggage contents and the backpack's bandage.
    /// </summary>
    static Item Prefab(string name) { Item item = null; ItemDatabase.TryGetItem(name, ref item); return item; }
    /// <summary>
    /// Each new item data gets its own Guid and is registered with the handler before use.
    /// </summary>
    static ItemInstanceData NewData() { var d = new ItemInstanceData(Guid.NewGuid()); ItemInstanceDataHandler.AddInstanceData(d); return d; }

    // Fills a scene as the game does: ground, the level's contents, a character for each player in the room, a pause menu.
    static void Fill(Scene scene, LoadSceneMode mode)
    {
        // Title gets no ground, no characters and no pause menu.
        if (scene.name == "Title") return;
        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Map") };
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        // A 600 by 1 by 600 box centred at y = -0.5, so its top surface lies at y = 0.
        ground.AddComponent<BoxCollider>().size = new Vector3(600f, 1f, 600f);
        bool level = scene.name.StartsWith("Level_");
        if (level)
        {
            var biomes = new[] { BiomeType.Shore, BiomeType.Tropics, BiomeType.Alpine };
            // One segment per biome, with campfires at x = 0, 100 and 200 and z = 15.
            var map = MapHandler.Create(biomes, biomes.Select((_, i) => new Vector3(100f * i, 0.5f, 15f)).ToArray());
            // The last campfire advances to segment 2, which is biomes.Length - 1.
            map.segments[^1].segmentCampfire.GetComponent<Campfire>().advanceToSegment = (Segment)(biomes.Length - 1);
            for (int i = 0; i < biomes.Length; i++)
            {
                // Biome i is offset 100 along x, so for i = 1 the plain luggage stands at (102,
                // 0.5, 5).
                var o = new Vector3(100f * i, 0.5f, 0f);
                Luggage.Create<Luggage>("Luggage", o + new Vector3(2f, 0f, 5f), Prefab("Rope"), Prefab("Flare"));
                Luggage.Create<LuggageCursed>("LuggageCursed", o + new Vector3(-3f, 0f, 5f), Prefab("Bandage"));
                Luggage.Create<RespawnChest>("RespawnChest", o + new Vector3(0f, 0f, 9f), Prefab("Flare"));
                var mirage = new GameObject("MirageLuggage");
                mirage.transform.position = o + new Vector3(12f, 0f, 12f);
                mirage.AddComponent<MirageLuggage>();
            }
            PhotonNetwork.Instantiate("0_Items/Flare", new Vector3(-2f, 0.1f, 2f), Quaternion.identity);
            // The spike is a network object with no Item component. Show and the plug-in's
            // world-object search find it by the "(Clone)" in its name.
            PhotonNetwork.Instantiate("ClimbingSpike", new Vector3(4f, 1.5f, 3f), Quaternion.Euler(0f, 45f, 0f));
            new GameObject("DayNightManager").AddComponent<DayNightManager>();
            new GameObject("RunManager").AddComponent<RunManager>();
            new GameObject("LevelGeneration").AddComponent<LevelGeneration>().seed = random.Next(1, int.MaxValue);
        }
        // Every player in the room gets a character, including those added by "join", spaced 1.5
        // units apart along x.
        var players = PhotonNetwork.PlayerList;
        for (int i = 0; i < players.Length; i++)
        {
            var c = Character.Create(players[i], new Vector3(1.5f * i, 1f, 0f));
            // Only the local player, and only in a level, gets the fixed loadout.
            if (!level || !players[i].IsLocal) continue;
            var p = c.player;
            // Empties every item slot, the temporary slot and the backpack slot first, so the
            // loadout is the same on each load.
            foreach (var slot in p.itemSlots.Append(p.tempFullSlot).Append(p.backpackSlot)) slot.EmptyOut();
            p.AddItem(1, null, out _); p.AddItem(2, null, out _); p.AddItem(3, null, out _);
            p.AddItem(4, null, out var pack);
            // The backpack's contents are registered as BackpackData, holding one bandage in its
            // slot 0.
            var contents = pack.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
            contents.Init(); contents.AddItem(Prefab("Bandage"), NewData(), 0);
            c.refs.items.EquipSlot(Optionable<byte>.Some(2));
        }
        PauseMenu = PauseMenuMainPage.Create();
    }

    public static string Execute(string line)
    {
        // Splits on spaces and drops empty parts, so "walk  1 2 3" still has four parts.
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A number that does not parse (FormatException) or a missing argument
        // (IndexOutOfRangeException) gives the bad-arguments message. For example, "walk 1 2"
        // fails on a[3]. Other exceptions are not caught here.
        try { return a.Length == 0 ? "" : Run(a); }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException) { return $"Bad arguments in '{line.Trim()}'."; }
    }

    static string Run(string[] a)
    {
        // rest joins the arguments with single spaces, so repeated spaces in a caption or scene
        // name collapse.
        string rest = string.Join(" ", a.Skip(1)), result = "";
        // Invariant culture, so "1.5" parses the same under any locale.
        float F(int i) => float.Parse(a[i], inv);
        var c = Local;
        switch (a[0].ToLowerInvariant())
        {
            case "pause": if (PauseMenu != null) PauseMenu.Open(); else result = "No pause menu here."; break;
            case "click":
                // A trailing number counts as the index only after at least one caption word.
                // "click Resume 2" picks the second Resume button, but "click 2" looks for a
                // button captioned "2".
                bool numbered = a.Length > 2 && int.TryParse(a[^1], out _);
                int nth = numbered ? int.Parse(a[^1]) : 1;
                string caption = numbered ? string.Join(" ", a.Skip(1).SkipLast(1)) : rest;
                // Pause-menu buttons are matched first, ignoring case.
                var button = MenuButtons().Where(b => string.Equals(Caption(b), caption, StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault();
                // A matching button that is not interactable is reported rather than clicked.
                if (button != null) { if (button.interactable) button.onClick.Invoke(); else result = $"'{caption}' is disabled."; }
                else GUI.Click(GUI.LastFrame.FirstOrDefault(d => d.kind == "button" && string.Equals(d.caption, caption, StringComparison.OrdinalIgnoreCase)).caption ?? caption, nth);
                break;
            case "type": GUI.Type(rest); break;
            case "wait": Simulation.RunSeconds(F(1)); break;
            case "show": result = Show(); break;
            case "walk":
                // Returns early, so no time passes.
                if (c == null) return "No player here.";
                var target = new Vector3(F(1), F(2), F(3));
                c.WalkTo(target);
                // Runs one frame at a time while the character is walking, for at most 3000
                // frames.
                for (int i = 0; c.IsWalking && i < 3000; i++) Simulation.RunFrames(1);
                // If the walk ends more than 0.05 units off the target height, the character is
                // placed on the target. Only y is checked.
                if (Math.Abs(c.Center.y - target.y) > 0.05f) c.transform.position = target;
                break;
            case "hurt":
                // An unknown or missing status name gives usage text that lists every status; a
                // missing amount fails F(2) and gives bad arguments.
                if (c == null || !Enum.TryParse(a.ElementAtOrDefault(1), true, out Status status)) return "Usage: hurt <" + string.Join("|", Enum.GetNames(typeof(Status))) + "> <amount>";
                c.refs.afflictions.AddStatus(status, F(2));
                break;
            case "drop":
                if (c == null || c.data.currentItem == null || c.refs.items.currentSelectedSlot.IsNone) return "Nothing in hand.";
                // Drops one unit ahead of the center and 0.9 units below it, turned with the
                // character.
                c.refs.items.DropItemFromSlotRPC(c.refs.items.currentSelectedSlot.Value, c.Center + c.transform.rotation * new Vector3(0f, -0.9f, 1f));
                break;
            case "interact":
                if (c == null) return "No player here.";
                // Picks the nearest closed luggage or unlit campfire within Reach of the
                // character's center; luggage and campfire are compared together by distance.
                var near = Luggage.ALL_LUGGAGE.Where(l => l != null && l.State == Luggage.LuggageState.Closed).Select(l => (Component)l)
                    .Concat(UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None).Where(f => f.state == Campfire.FireState.Unlit))
                    .Where(o => Vector3.Distance(o.transform.position, c.Center) <= Reach).OrderBy(o => Vector3.Distance(o.transform.position, c.Center)).FirstOrDefault();
                if (near is Luggage luggage) { luggage.Interact_CastFinished(c); result = "Opening " + luggage.name + "."; }
                else if (near is Campfire fire) { fire.Light_Rpc(); result = "Campfire: " + fire.state + "."; }
                else return "Nothing within reach.";
                break;
            case "scene": // as the game does when leaving for a level, first load its map bundle if the scene needs one
                // Only a scene that cannot be loaded yet, is named Level_ followed by a number,
                // and has that bundle installed loads a bundle first. For example, "scene Level_2"
                // loads bundle 2 and waits up to 300 frames.
                if (!Application.CanStreamedLevelBeLoaded(rest) && rest.StartsWith("Level_") && int.TryParse(rest[6..], out var number)
                    && GameHandler.GetService<MapBundleService>().installedBundles.Contains(number))
                {
                    var bundle = GameHandler.GetService<MapBundleService>().LoadBundlesNearestIndex(number, true);
                    for (int i = 0; bundle != null && bundle.Loading && i < 300; i++) Simulation.RunFrames(1);
                    result = $"Loaded the map bundle of Level_{bundle.levelIndex}.";
                }
                // Loading the scene raises sceneLoaded, so Fill runs for it.
                SceneManager.LoadScene(rest);
                break;
            case "join":
                var joiner = PhotonNetwork.AddPlayer(rest);
                // The new player's character appears 1.5 units beside the local one without a
                // loadout; the next scene load gives every player a character through Fill.
                if (c != null) Character.Create(joiner, c.Center + new Vector3(1.5f, 0f, 0f));
                result = $"{joiner} joined.";
                break;
            // Unknown commands return the help text without advancing time.
            default: return "Commands: pause, click <caption> [n], type <text>, wait <seconds>, show, walk <x> <y> <z>, hurt <status> <amount>, drop, interact, scene <name>, join <name>, exit";
        }
        Simulation.RunSeconds(CommandSeconds);
        return result;
    }

    /// <summary>
    /// Uses the first Text under the button, inactive ones included, and falls back to the button's
    /// object name.
    /// </summary>
    static string Caption(Button b) => b.GetComponentInChildren<Text>(true)?.text ?? b.name;
    static IEnumerable<Button> MenuButtons()
    {
        var root = PauseMenu != null ? PauseMenu.transform.root.gameObject : null;
        // Returns buttons only while the pause menu's root object is active in the hierarchy.
        return root != null && root.activeInHierarchy ? root.GetComponentsInChildren<Button>() : Enumerable.Empty<Button>();
    }

    public static string Show()
    {
        var s = new StringBuilder();
        var menu = MenuButtons().ToList();
        if (menu.Count > 0) s.AppendLine("Pause menu: " + string.Join(" ", menu.Select(b => $"[{Caption(b)}]")));
        foreach (var (kind, caption) in GUI.LastFrame)
            s.AppendLine(kind == "button" ? $"  [{caption}]" : kind == "textfield" ? $"  field: \"{caption}\"" : kind == "window" ? $"Window: {caption}" : $"  {caption}");
        var gen = UnityEngine.Object.FindFirstObjectByType<LevelGeneration>();
        s.AppendLine($"Scene {SceneManager.GetActiveScene().name}" + (gen != null ? $", seed {gen.seed}" : ""));
        if (MapHandler.Exists) s.AppendLine($"Segment {MapHandler.Instance.GetCurrentSegment()}");
        if (DayNightManager.instance != null) s.AppendLine($"Day {DayNightManager.instance.dayCount}, {DayNightManager.instance.TimeString} ({DayNightManager.instance.timeOfDay.ToString("0.00", inv)})");
        if (RunManager.Instance != null) s.AppendLine($"Run timer {RunManager.Instance.RunTime.ToString("0.0", inv)} s{(RunManager.Instance.TimerActive ? "" : " (stopped)")}");
        foreach (var c in Character.AllCharacters.Where(c => c != null))
        {
            var d = c.data;
            s.AppendLine($"{(c.IsLocal ? "Player" : "Other")} {c.characterName} at {c.Center}, rotation {c.transform.eulerAngles}, look {d.lookValues}, {(d.dead ? "dead" : d.fullyPassedOut ? "fully passed out" : d.passedOut ? "passed out" : "alive")}{(d.isGrounded ? ", grounded" : "")}{(c.warping ? ", warping" : "")}");
            s.AppendLine($"  statuses: {c.refs.afflictions}; stamina {d.currentStamina.ToString("0.##", inv)} extra {d.extraStamina.ToString("0.##", inv)}");
            s.AppendLine($"  inventory: {c.player}; held: {(d.currentItem != null ? d.currentItem.name : "nothing")}");
        }
        foreach (var l in UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None))
            s.AppendLine($"Luggage {l}" + (l is RespawnChest r ? $", spent {r.IsSpent}, revived {r.RevivedPlayers}" : "") + $", opened contents {(l.activateOnOpen != null && l.activateOnOpen.activeSelf ? "shown" : "hidden")}");
        // An amount of 1 or more is reported as gone.
        foreach (var m in UnityEngine.Object.FindObjectsByType<MirageLuggage>(FindObjectsSortMode.None)) s.AppendLine($"Mirage at {m.transform.position}, amount {m.amount.ToString("0.##", inv)}{(m.amount >= 1f ? ", gone" : "")}");
        foreach (var f in UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None)) s.AppendLine("Campfire " + f);
        foreach (var i in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.holderCharacter == null && i.itemState == ItemState.Ground)) s.AppendLine("Ground item " + i);
        foreach (var v in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).Where(v => v.name.Contains("(Clone)") && v.GetComponent<Item>() == null))
            s.AppendLine($"World object {v.name} at {v.transform.position}, rotation {v.transform.eulerAngles}");
        foreach (var e in PhotonNetwork.Outbox)
            s.AppendLine($"Outbox: {e}" + (e.Content is object[] p && p.Length >= 7 ? $" kind {p[2]}, request {p[3]}, view {p[4]}, payload {Convert.ToString(p[6], inv)?.Length ?? 0} chars" : ""));
        // TrimEnd drops the last line break.
        return s.ToString().TrimEnd();
    }
}
