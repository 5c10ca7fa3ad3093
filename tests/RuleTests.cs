/*
 * Tests the rules behind save loading one by one: scene resolution and map bundle preparation,
 * biome checks, luggage matching, applying and revision tracking, the player restore sequence,
 * equipped-slot choice, name matching, status replay, landing selection and legacy item-use
 * conversion. Coroutines are driven to completion by Run, and the game-facing interfaces are
 * replaced by small fakes at the end that either log each call or count down frames, so each test
 * can assert both outcome and call order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PEAKSaveManager;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class RuleTests
{
    /// <summary>
    /// Each MoveNext counts as one frame; a routine still running after 100000 frames throws, so a
    /// hanging coroutine fails the test instead of blocking it.
    /// </summary>
    static void Run(IEnumerator routine)
    {
        for (var frames = 0; routine.MoveNext(); frames++)
            if (frames > 100000) throw new Exception("routine never ended");
    }

    static Vector3Snapshot V(float x, float y = 0f, float z = 0f) => new Vector3Snapshot { x = x, y = y, z = z };

    /// <summary>
    /// The fake lookup maps daily index 7 to Level_7 and every other index to Shore.
    /// </summary>
    static string Resolve(string scene, string level, int? number, int? daily = null) =>
        SavedMapRestoration.ResolveScene(
            new SaveMetadata { sceneName = scene, levelName = level, levelNumber = number, dailyLevelIndex = daily },
            index => index == 7 ? "Level_7" : "Shore");

    [Fact]
    public void ResolveScene_AcceptsAgreeingOrLegacyIdentifiers()
    {
        Assert.Null(SavedMapRestoration.ResolveScene(null, _ => "Level_1"));
        // An Airport scene with a blank level name resolves to null instead of throwing.
        Assert.Null(Resolve("Airport", " ", null));
        // Scene, level name and number agree once the scene is trimmed and case is ignored.
        Assert.Equal("Level_3", Resolve(" Level_3 ", "level_3", 3));
        // With only a daily index, the lookup supplies the scene.
        Assert.Equal("Level_7", Resolve(null, null, null, 7));
        // An explicit scene name is returned in place of the daily lookup's Level_7.
        Assert.Equal("Level_2", Resolve("Level_2", null, null, 7));
    }

    [Theory]
    [InlineData("Level_1", "Level_2", null, null)]
    [InlineData("Level_1", null, 2, null)]
    [InlineData("Peak", null, null, null)]
    [InlineData(null, null, -1, null)]
    [InlineData("airport", null, null, 3)]
    public void ResolveScene_RefusesConflictingOrInvalidIdentifiers(string scene, string level, int? number, int? daily)
    {
        Assert.Throws<InvalidOperationException>(() => Resolve(scene, level, number, daily));
    }

    [Fact]
    public void Prepare_LoadsOnlyTheSavedMapsBundle()
    {
        // A scene name whose suffix is not a number fails before any bundle load.
        Assert.Throws<InvalidOperationException>(() => Run(SavedMapRestoration.Prepare("Level_x", new MapLoader())));

        var ready = new MapLoader { CanBefore = true };
        // When the scene can already be loaded, the routine ends on its first step and never
        // begins a bundle load.
        Assert.False(SavedMapRestoration.Prepare("Level_4", ready).MoveNext());
        Assert.Null(ready.Begun);

        var loaded = new MapLoader { LoadingFrames = 3, CanAfter = true };
        Run(SavedMapRestoration.Prepare("Level_4", loaded));
        // IsLoading stays true for three reads, then CanAfter allows the scene; the level number 4
        // comes from the scene name.
        Assert.Equal(4, loaded.Begun);

        // BeginBundleLoad returning false ends in FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => Run(SavedMapRestoration.Prepare("Level_4", new MapLoader { Installed = false })));
        // Loading never finishes while Realtime advances one unit per read, so the routine times
        // out.
        Assert.Throws<TimeoutException>(() => Run(SavedMapRestoration.Prepare("Level_4", new MapLoader { LoadingFrames = int.MaxValue, Step = 1f })));
        // Loading finishes but the scene is still not loadable afterwards.
        Assert.Throws<FileNotFoundException>(() => Run(SavedMapRestoration.Prepare("Level_4", new MapLoader { LoadingFrames = 2 })));
    }

    [Fact]
    public void ValidateBiome_ComparesSavedOrLegacyVolcanoBiome()
    {
        // Biome names are compared ignoring case.
        SavedMapRestoration.ValidateBiome(new SaveMetadata { currentBiomeName = "Alpine" }, "alpine");
        Assert.Throws<InvalidOperationException>(() =>
            SavedMapRestoration.ValidateBiome(new SaveMetadata { currentBiomeName = "Alpine" }, "Mesa"));
        // With no saved biome name, segment 3 with this id expects Volcano, while the different id
        // and segment below leave Alpine accepted.
        var legacy = new SaveMetadata { currentSegment = 3, biomeId = "STAv" };
        SavedMapRestoration.ValidateBiome(legacy, "Volcano");
        Assert.Throws<InvalidOperationException>(() => SavedMapRestoration.ValidateBiome(legacy, "Alpine"));
        SavedMapRestoration.ValidateBiome(new SaveMetadata { currentSegment = 2, biomeId = "STAV" }, "Alpine");
    }

    /// <summary>
    /// Builds a snapshot on the x axis with default type Luggage, name L and view id 1, so only the
    /// changed field matters in each case.
    /// </summary>
    static LuggageRestoreState Lug(float x, string path = null, string type = "Luggage", string name = "L", int viewId = 1) =>
        new LuggageRestoreState { position = V(x), path = path, type = type, name = name, viewId = viewId };

    [Fact]
    public void FindMatch_RefusesTiesAndFarCandidates()
    {
        // Candidates at equal distance tie and no match is returned.
        Assert.Equal(-1, LuggageRestoration.FindMatch(Lug(0), new[] { Lug(1), Lug(-1) }));
        Assert.Equal(-1, LuggageRestoration.FindMatch(Lug(0), new[] { Lug(20.5f) }));
        // The nearest at 2 wins; 19.9 is still in range while 20.5 above is not.
        Assert.Equal(1, LuggageRestoration.FindMatch(Lug(0), new[] { Lug(3), Lug(2), Lug(19.9f) }));
    }

    [Fact]
    public void FindMatch_FiltersTypeAndNameAndPrefersPath()
    {
        var candidates = new[] { Lug(0, type: "BigLuggage"), Lug(0, name: "Other"), Lug(5) };
        // Wrong type or name excludes a candidate even at distance 0, leaving the one at 5.
        Assert.Equal(2, LuggageRestoration.FindMatch(Lug(0), candidates));
        // A path match ignoring case beats a nearer candidate with another path.
        Assert.Equal(1, LuggageRestoration.FindMatch(Lug(0, "Map/A"), new[] { Lug(0.1f, "Map/B"), Lug(10, "map/a") }));
    }

    [Fact]
    public void FindMatches_UsesEachCandidateOnceAndNeedsNetworkView()
    {
        var saved = new[] { Lug(0), Lug(0.5f) };
        // The second saved entry cannot reuse candidate 0, so it takes the one at 6.
        Assert.Equal(new[] { 0, 1 }, LuggageRestoration.FindMatches(saved, new[] { Lug(0), Lug(6) }, false));
        var candidates = new[] { Lug(0, viewId: 0), Lug(6, viewId: 9) };
        // With the flag set, the candidate whose view id is 0 is skipped and nothing matches; with
        // it cleared that candidate is chosen.
        Assert.Equal(new[] { -1 }, LuggageRestoration.FindMatches(new[] { Lug(0) }, candidates, true));
        Assert.Equal(new[] { 0 }, LuggageRestoration.FindMatches(new[] { Lug(0) }, candidates, false));
    }

    [Fact]
    public void Apply_ResetsSpawnHistoryOnlyWhenClosed()
    {
        var closed = new LuggageTarget();
        LuggageRestoration.Apply(closed, new LuggageRestoreState { open = false, activated = true, spent = true });
        // A closed state cancels opening and then resets spawn history, shows the luggage closed
        // and available, and passes spent and revivedPlayers to the revival call.
        Assert.Equal(new[] { "Cancel", "Reset", "Open False", "Visual False", "Available True", "Activated True", "Revival True False" }, closed.Log);
        var open = new LuggageTarget();
        LuggageRestoration.Apply(open, new LuggageRestoreState { open = true, revivedPlayers = true });
        // An open state skips the reset and marks the luggage unavailable.
        Assert.Equal(new[] { "Cancel", "Open True", "Visual True", "Available False", "Activated False", "Revival False True" }, open.Log);
    }

    [Fact]
    public void LuggageRevisions_KeepsNewestRevisionPerView()
    {
        var revisions = new LuggageRevisions();
        revisions.Receive(1, "Level_1", 2, new[] { Lug(0, viewId: 5) });
        // Revision 1 arrives after 2 and is ignored.
        revisions.Receive(1, "Level_1", 1, new[] { Lug(0, viewId: 5) });
        Assert.True(revisions.IsCurrent(1, "Level_1", 2, 5));
        Assert.False(revisions.IsCurrent(1, "Level_1", 1, 5));
        // A newer revision replaces the stored one, so revision 2 stops being current.
        revisions.Receive(1, "Level_1", 3, new[] { Lug(0, viewId: 5) });
        Assert.True(revisions.IsCurrent(1, "Level_1", 3, 5));
        Assert.False(revisions.IsCurrent(1, "Level_1", 2, 5));
    }

    [Fact]
    public void LuggageRevisions_NewHostOrSceneClears()
    {
        var revisions = new LuggageRevisions();
        revisions.Receive(1, "Level_1", 9, new[] { Lug(0, viewId: 5) });
        // A batch from another host actor drops what the first host sent.
        revisions.Receive(2, "Level_1", 1, new[] { Lug(0, viewId: 6) });
        Assert.False(revisions.IsCurrent(2, "Level_1", 9, 5));
        Assert.True(revisions.IsCurrent(2, "Level_1", 1, 6));
        // A new scene from the same host drops the previous scene's views.
        revisions.Receive(2, "Level_2", 1, new[] { Lug(0, viewId: 5) });
        Assert.False(revisions.IsCurrent(2, "Level_1", 1, 6));
        Assert.True(revisions.IsCurrent(2, "Level_2", 1, 5));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Restore_RunsStepsInOrderAndFinishes(bool landing)
    {
        // IsWarping is true for two reads first; Landing decides whether the stable-ground wait
        // runs at all, and StableAfter 3 makes it need more than three reads.
        var target = new LoadTarget { WarpingFrames = 2, Landing = landing, StableAfter = 3 };
        Run(PlayerLoadRestoration.Restore(target));
        // Motion is halted both after the life state and after equipping.
        Assert.Equal(new[] { "ClearHeld", "Look", "Warp", "Life", "Halt", "Equip", "Halt", "Finish True" }, target.Log);
        Assert.Equal(landing, target.LandingReads > 3);
    }

    [Theory]
    [InlineData("stuck", typeof(TimeoutException), "Previous player teleport")]
    [InlineData("warp", typeof(TimeoutException), "teleport did not complete")]
    [InlineData("drop", typeof(InvalidOperationException), "disappeared")]
    [InlineData("equip", typeof(TimeoutException), "equipping")]
    [InlineData("landing", typeof(TimeoutException), "stable ground")]
    public void Restore_FailureThrowsAndFinishesUnsuccessfully(string fault, Type expected, string message)
    {
        // Each fault blocks one step: a previous warp never ends, the warp never completes, the
        // player drops out at warp, equipment is never ready, or landing never becomes stable.
        var target = new LoadTarget
        {
            WarpingFrames = fault == "stuck" ? int.MaxValue : 0,
            NeverWarps = fault == "warp",
            DropsOnWarp = fault == "drop",
            NeverEquips = fault == "equip",
            Landing = true,
            StableAfter = fault == "landing" ? int.MaxValue : 0,
        };
        var error = Assert.Throws(expected, () => Run(PlayerLoadRestoration.Restore(target)));
        Assert.Contains(message, error.Message);
        Assert.Equal("Finish False", target.Log.Last());
        // Failure still reports exactly one Finish, and it is unsuccessful.
        Assert.Single(target.Log, entry => entry.StartsWith("Finish"));
    }

    /// <summary>
    /// The lookup returns the item id stored at a slot, or null for slots the tuples leave empty.
    /// </summary>
    static byte? Slot(InventorySnapshot inventory, params (byte slot, ushort id)[] items) =>
        PlayerLoadRestoration.ResolveEquippedSlot(inventory, 3,
            slot => items.Where(i => i.slot == slot).Select(i => (ushort?)i.id).FirstOrDefault());

    [Fact]
    public void ResolveEquippedSlot_FindsTheHeldItemsSlot()
    {
        // The selected slot holds the held item and is chosen.
        Assert.Equal((byte?)1, Slot(new InventorySnapshot { heldItemId = 42, selectedSlotId = 1, equippedMainSlotIndex = 0 }, (0, 42), (1, 42)));
        // Selected slot 2 is empty, so the equipped main slot 1 is used.
        Assert.Equal((byte?)1, Slot(new InventorySnapshot { heldItemId = 42, selectedSlotId = 2, equippedMainSlotIndex = 1 }, (0, 42), (1, 42)));
        // The temp-slot flag selects slot 250 over the selected slot 5.
        Assert.Equal((byte?)250, Slot(new InventorySnapshot { heldItemId = 42, selectedSlotId = 5, equippedTempSlot = true }, (0, 42), (250, 42)));
        Assert.Equal((byte?)2, Slot(new InventorySnapshot { heldItemId = 42 }, (2, 42), (250, 42)));
        Assert.Equal((byte?)250, Slot(new InventorySnapshot { heldItemId = 42 }, (250, 42), (3, 42)));
        Assert.Equal((byte?)3, Slot(new InventorySnapshot { heldItemId = 42 }, (1, 7), (3, 42)));
        // With no held item id, an item with id 65535 in slot 0 is not chosen.
        Assert.Null(Slot(new InventorySnapshot { selectedSlotId = 0 }, (0, 65535)));
        // Slot 4 holding the item is not accepted.
        Assert.Null(Slot(new InventorySnapshot { heldItemId = 42 }, (0, 7), (4, 42)));
        Assert.Null(Slot(null));
    }

    static PlayerSnapshot Named(string name) => new PlayerSnapshot { playerName = name };

    [Fact]
    public void HasUniqueSavedName_RequiresOneNamedSnapshot()
    {
        var ann = Named("Ann");
        // Null entries are skipped and only one snapshot carries the name Ann.
        Assert.True(PlayerRestoration.HasUniqueSavedName(ann, new[] { ann, Named("Bob"), null }));
        // Names are compared ignoring case, so ANN makes Ann a duplicate.
        Assert.False(PlayerRestoration.HasUniqueSavedName(ann, new[] { ann, Named("ANN") }));
        // A blank name is never treated as unique.
        Assert.False(PlayerRestoration.HasUniqueSavedName(Named(" "), new[] { Named(" ") }));
    }

    [Fact]
    public void FindUniquePlayer_MatchesOneNameIgnoringCase()
    {
        // Returns the matched player, or the failure reason when there is none.
        string Find(string saved, params string[] players) =>
            PlayerRestoration.FindUniquePlayer(Named(saved), players, p => p, out var reason) ?? reason;
        // Null players are skipped and case is ignored.
        Assert.Equal("ANN", Find("ann", "Bob", null, "ANN"));
        Assert.Contains("ambiguous", Find("Ann", "ann", "ANN"));
        Assert.Contains("absent", Find("Ann", "Bob"));
        Assert.Contains("no player name", Find("", "Bob"));
    }

    [Theory]
    [InlineData(true, "RPCA_SetDead []")]
    [InlineData(false, "ReviveCharacter [False]")]
    public void ApplyBeforeWarp_SetsLifeThenRestoresInOrder(bool dead, string rpc)
    {
        var log = new List<string>();
        PlayerRestoration.ApplyBeforeWarp(new CharacterSnapshot { dead = dead },
            (name, args) => log.Add($"{name} [{string.Join(",", args)}]"),
            () => log.Add("flags"), () => log.Add("inventory"), () => log.Add("character"));
        // The life-state RPC comes first, then flags, inventory and character, in that order.
        Assert.Equal(new[] { rpc, "flags", "inventory", "character" }, log);
    }

    [Fact]
    public void ApplyBeforeWarp_RequiresSnapshot()
    {
        var called = false;
        // A null snapshot throws before any callback runs.
        Assert.Throws<InvalidOperationException>(() =>
            PlayerRestoration.ApplyBeforeWarp(null, (_, _) => called = true, () => called = true, () => called = true, () => called = true));
        Assert.False(called);
    }

    [Fact]
    public void BuildStatusReplay_ClearsPresentStatusesAndUnscalesDamage()
    {
        // Inputs are current amounts, whether each status is present, saved amounts and a factor
        // of 2.
        PlayerRestoration.BuildStatusReplay(
            new[] { 0f, 10f, 10f, 5f, 5f }, new[] { true, true, false, true, true },
            new[] { 5f, 4f, 4f, -1f, 0f }, 2f, out var clear, out var replay);
        // Each nonzero current amount is cleared by its negative plus one, e.g. 10 gives -11,
        // whether or not the status is present.
        Assert.Equal(new[] { 0f, -11f, -11f, -6f, -6f }, clear);
        // Index 1 is present, so its saved 4 is divided by 2; index 2 is not, so 4 passes
        // unchanged; saved -1 and 0 replay as 0.
        Assert.Equal(new[] { 0f, 2f, 4f, 0f, 0f }, replay);
        // A factor of 0 is accepted while the saved amount to replay is 0.
        PlayerRestoration.BuildStatusReplay(new[] { 1f }, new[] { true }, new[] { 0f }, 0f, out _, out replay);
        Assert.Equal(new[] { 0f }, replay);
        Assert.Throws<InvalidOperationException>(() =>
            PlayerRestoration.BuildStatusReplay(new[] { 1f }, new[] { true }, new[] { 0.5f }, 0f, out _, out _));
    }

    [Fact]
    public void GetSavedPetrify_RoundsAndClampsLastPetrify()
    {
        CharacterStatusSnapshot S(string type, float amount) => new CharacterStatusSnapshot { statusType = type, amount = amount };
        Assert.Equal(0, PlayerRestoration.GetSavedPetrify(null));
        // The last Petrify entry counts, matched ignoring case, with nulls and other types
        // skipped: 0.456 becomes 46.
        Assert.Equal(46, PlayerRestoration.GetSavedPetrify(new[] { S("Petrify", 0.9f), null, S("petrify", 0.456f), S("Cold", 0.8f) }));
        // Results are clamped to 0 through 100.
        Assert.Equal(100, PlayerRestoration.GetSavedPetrify(new[] { S("Petrify", 1.7f) }));
        Assert.Equal(0, PlayerRestoration.GetSavedPetrify(new[] { S("Petrify", -0.2f) }));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("null", false)]
    [InlineData("airborne", false)]
    [InlineData("dead", false)]
    [InlineData("passedOut", false)]
    [InlineData("fullyPassedOut", false)]
    [InlineData("climbing", false)]
    [InlineData("rope", false)]
    [InlineData("vine", false)]
    public void NeedsSupport_OnlyForGroundedConsciousStanding(string flag, bool expected)
    {
        // Only the default snapshot is grounded, conscious and not climbing; each row breaks one
        // of those.
        var saved = flag == "null" ? null : new CharacterSnapshot
        {
            isGrounded = flag != "airborne", dead = flag == "dead", passedOut = flag == "passedOut",
            fullyPassedOut = flag == "fullyPassedOut", isClimbing = flag == "climbing",
            isRopeClimbing = flag == "rope", isVineClimbing = flag == "vine",
        };
        Assert.Equal(expected, LandingSelection.NeedsSupport(saved));
    }

    [Fact]
    public void IsSupportSample_BoundsDepthAndSlope()
    {
        // With the other values at 1, the first value passes at 1.2 only while the flag is false,
        // passes at 1.1 with it set, and fails at 0.6.
        Assert.True(LandingSelection.IsSupportSample(1.2f, 1f, 1f, false));
        Assert.False(LandingSelection.IsSupportSample(1.2f, 1f, 1f, true));
        Assert.True(LandingSelection.IsSupportSample(1.1f, 1f, 1f, true));
        Assert.False(LandingSelection.IsSupportSample(0.6f, 1f, 1f, false));
        // Lowering the third value to 0.8 fails a sample that passes otherwise.
        Assert.False(LandingSelection.IsSupportSample(1f, 1f, 0.8f, false));
    }

    [Fact]
    public void Closest_PicksNearestWithinLimits()
    {
        var origin = V(0);
        var far = V(5.6f, 5.6f, 5.6f);
        // 8.1 along one axis is rejected, null and NaN are skipped, and the candidate at 5.6 on
        // every axis is kept.
        Assert.Same(far, LandingSelection.Closest(origin, new[] { V(8.1f), V(0, -8.1f), null, V(float.NaN), far }));
        Assert.Null(LandingSelection.Closest(origin, new[] { V(7.9f, 7f) }));
        var near = V(0, 1, 1);
        // The point at about 1.41 beats the one at 1.5.
        Assert.Same(near, LandingSelection.Closest(origin, new[] { far, near, V(0, 0, 1.5f) }));
    }

    [Fact]
    public void Normalize_ConvertsLegacyItemUses()
    {
        // A legacy count of 3 becomes optional data holding 3.
        var used = ItemUsesRestoration.Normalize(new IntItemData { Value = 3 });
        Assert.True(used.HasData);
        Assert.Equal(3, used.Value);
        // A negative legacy count means no data, stored as -1.
        var none = ItemUsesRestoration.Normalize(new IntItemData { Value = -5 });
        Assert.False(none.HasData);
        Assert.Equal(-1, none.Value);
        var current = new OptionableIntItemData { HasData = true, Value = 2 };
        // Data already in the optional form is returned as the same instance.
        Assert.Same(current, ItemUsesRestoration.Normalize(current));
        Assert.Null(ItemUsesRestoration.Normalize(new FloatItemData()));
    }

    [Fact]
    public void ApplyLegacy_OnlyFillsMissingGenericUses()
    {
        var data = new ItemInstanceData(Guid.NewGuid()) { data = null };
        // A null data dictionary is created to hold the uses.
        ItemUsesRestoration.ApplyLegacy(data, 4, false);
        var uses = Assert.IsType<OptionableIntItemData>(data.data[DataEntryKey.ItemUses]);
        Assert.Equal((true, 4), (uses.HasData, uses.Value));
        var restored = new ItemInstanceData(Guid.NewGuid());
        // Nothing is written when uses are already restored or the legacy value is null.
        ItemUsesRestoration.ApplyLegacy(restored, 4, true);
        ItemUsesRestoration.ApplyLegacy(restored, null, false);
        Assert.Empty(restored.data);
        // A null item instance is ignored without throwing.
        ItemUsesRestoration.ApplyLegacy(null, 4, false);
    }

    private sealed class MapLoader : ISavedMapLoader
    {
        public bool CanBefore, CanAfter, Installed = true;
        public int LoadingFrames;
        public float Step, Time;
        public int? Begun;
        /// <summary>
        /// Each read advances time by Step, so a nonzero Step makes timeouts reachable.
        /// </summary>
        public float Realtime => Time += Step;
        /// <summary>
        /// Counts down only after a bundle load has begun.
        /// </summary>
        public bool IsLoading => Begun.HasValue && LoadingFrames-- > 0;
        /// <summary>
        /// Answers CanBefore until a bundle load begins, then CanAfter.
        /// </summary>
        public bool CanLoad(string sceneName) => Begun.HasValue ? CanAfter : CanBefore;
        public bool BeginBundleLoad(int levelNumber) { Begun = levelNumber; return Installed; }
    }

    private sealed class LuggageTarget : ILuggageRestoreTarget
    {
        public readonly List<string> Log = new();
        public void CancelOpening() => Log.Add("Cancel");
        public void ResetSpawnHistory() => Log.Add("Reset");
        public void SetOpen(bool open) => Log.Add($"Open {open}");
        public void SetVisual(bool open) => Log.Add($"Visual {open}");
        public void SetAvailable(bool available) => Log.Add($"Available {available}");
        public void SetActivatedObject(bool active) => Log.Add($"Activated {active}");
        public void SetRevivalState(bool spent, bool revivedPlayers) => Log.Add($"Revival {spent} {revivedPlayers}");
    }

    private sealed class LoadTarget : IPlayerLoadTarget, IPlayerLandingTarget
    {
        public readonly List<string> Log = new();
        public int WarpingFrames, StableAfter, LandingReads;
        public bool NeverWarps, DropsOnWarp, NeverEquips, Landing, Available = true;
        bool warped, equipped;
        float time;
        public bool IsAvailable => Available;
        public float Realtime => time += 0.1f;
        /// <summary>
        /// Each read uses up one warping frame.
        /// </summary>
        public bool IsWarping => WarpingFrames-- > 0;
        /// <summary>
        /// Only a warp that has begun can complete, unless NeverWarps blocks it.
        /// </summary>
        public bool WarpCompleted => warped && !NeverWarps;
        public bool IsAtDestination => warped;
        public bool IsEquipmentReady => equipped && !NeverEquips;
        public bool RequiresStableLanding => Landing;
        /// <summary>
        /// Stable once more than StableAfter reads have been made.
        /// </summary>
        public bool IsLandingStable => ++LandingReads > StableAfter;
        public void ClearHeldItem() => Log.Add("ClearHeld");
        public void ApplyLook() => Log.Add("Look");
        /// <summary>
        /// DropsOnWarp makes the player unavailable right after the warp starts.
        /// </summary>
        public void BeginWarp() { Log.Add("Warp"); warped = true; Available = !DropsOnWarp; }
        public void RestoreLifeState() => Log.Add("Life");
        public void HaltMotion() => Log.Add("Halt");
        public void EquipSavedSlot() { Log.Add("Equip"); equipped = true; }
        public void Finish(bool succeeded) => Log.Add($"Finish {succeeded}");
    }
}
