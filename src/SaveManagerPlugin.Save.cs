/*
 * Writes the current run to a named JSON file and keeps the list of save files that the window
 * shows. TrySaveGame cleans up the name, picks a writable folder with EnsureSaveDirectoryReady,
 * builds a SaveEnvelope with CaptureSave, writes it as indented JSON, then rescans the folder with
 * RefreshSaveFileList. CaptureSave walks the loaded scene: metadata, characters with a player and
 * data, each segment's campfire, luggage, mirage luggage, ground items and world objects, turning
 * each into a snapshot type. Item contents become generic data entries, with backpack contents
 * split out into nested slot lists. saveDirectory is shared state: EnsureSaveDirectoryReady sets
 * it, and writing and listing read it.
 */
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PEAKSaveManager
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Newest file first; RefreshSaveFileList rebuilds the list in place and the window draws
        /// from it.
        /// </summary>
        private readonly List<SaveFileEntry> saveFiles = new List<SaveFileEntry>();

        private bool TrySaveGame(string saveName)
        {
            // Trims the name and replaces each character that is invalid in a file name with '_',
            // so "a/b" becomes "a_b"; a null name becomes empty.
            var name = new string((saveName ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            // An all-blank name trims down to nothing and is rejected here, before any folder or
            // scene work is done.
            if (name.Length == 0)
            {
                SetStatus("Enter a save name first.", Color.yellow, 4f);
                return false;
            }
            // Runs before capture so a save with no writable folder fails early; passing true lets
            // the user see a fallback or failure message.
            if (!EnsureSaveDirectoryReady(true)) return false;
            try
            {
                var envelope = CaptureSave();
                // No character had both a player and data, so nothing is written and any existing
                // file with this name is left untouched.
                if (envelope.players.Count == 0)
                {
                    SetStatus("Nothing to save: no player character is in the world.", Color.yellow, 5f);
                    return false;
                }
                // File.WriteAllText replaces an existing file, so saving under an existing name
                // overwrites it without asking.
                var path = Path.Combine(saveDirectory, name + ".json");
                File.WriteAllText(path, JsonConvert.SerializeObject(envelope, Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                // Rescans the folder so the new file shows at the top of the newest-first list.
                RefreshSaveFileList();
                Logger.LogInfo($"Saved '{name}' to '{path}'.");
                SetStatus($"Saved '{name}': {envelope.metadata.sceneName}, {envelope.players.Count} players.", Color.green, 4f);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure during capture or writing ends here and returns false; the quit
                // prompt relies on this to keep the game running after a failed save.
                Logger.LogError($"Save '{name}' failed: {ex}");
                SetStatus($"Save failed: {ex.Message}", Color.red, 6f);
                return false;
            }
        }

        /// <summary>
        /// True only on a scene that maps to a level number, outside a loading screen, with at
        /// least one character that has a player; the quit patch uses this to decide whether to
        /// offer the save prompt.
        /// </summary>
        private bool CanAutoSaveNow() => SavedMapRestoration.TryGetLevelNumber(SceneManager.GetActiveScene().name, out _) && !LoadingScreenHandler.loading &&
            Character.AllCharacters.Any(character => character != null && character.player != null);

        // The preferred folder sits in the game folder; a folder that cannot be written falls back to the user's data folder.
        private bool EnsureSaveDirectoryReady(bool showStatus)
        {
            // Tries the preferred folder first; the first folder that passes the write probe
            // becomes saveDirectory.
            foreach (var directory in new[] { preferredSaveDirectory, fallbackSaveDirectory })
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    // CreateDirectory succeeding does not show that files can be written, so an
                    // empty probe file is created and then deleted.
                    var probe = Path.Combine(directory, ".write-test");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Logger.LogWarning($"Save folder '{directory}' is not writable: {ex.Message}");
                    // Only IO and permission errors move on to the next folder; any other
                    // exception leaves this method.
                    continue;
                }
                // Warns only when switching to the fallback folder from a different one, so
                // repeated saves to the fallback do not warn every time.
                if (directory != preferredSaveDirectory && saveDirectory != directory)
                {
                    Logger.LogWarning($"Saving to '{directory}'.");
                    if (showStatus) SetStatus($"Game folder is not writable; saving to '{directory}'.", Color.yellow, 5f);
                }
                saveDirectory = directory;
                return true;
            }
            // Both folders failed; saveDirectory keeps its previous value.
            if (showStatus) SetStatus("No writable save folder was found. See log.", Color.red, 6f);
            return false;
        }

        private void RefreshSaveFileList()
        {
            // Cleared first so a missing folder produces an empty list rather than stale entries.
            saveFiles.Clear();
            if (!Directory.Exists(saveDirectory)) return;
            foreach (var file in new DirectoryInfo(saveDirectory).GetFiles(SaveFilePattern).OrderByDescending(file => file.LastWriteTimeUtc))
            {
                // Each file is parsed only to record its error text; the envelope is thrown away,
                // and a file that fails still gets an entry.
                TryReadSaveEnvelope(file.FullName, out _, out var error);
                saveFiles.Add(new SaveFileEntry { name = Path.GetFileNameWithoutExtension(file.Name), fullPath = file.FullName, modified = file.LastWriteTime, error = error });
            }
        }

        private SaveEnvelope CaptureSave()
        {
            var envelope = new SaveEnvelope { formatVersion = SaveFormatVersion, metadata = CaptureMetadata() };
            foreach (var character in Character.AllCharacters)
            {
                // Characters without a player or data are skipped, so an empty players list tells
                // TrySaveGame there is nothing to save.
                if (character != null && character.player != null && character.data != null) envelope.players.Add(CapturePlayer(character));
            }
            var mapHandler = FindFirstObjectByType<MapHandler>();
            // The loop condition also guards against a missing handler or segment array; segments
            // without a campfire are skipped, and segmentIndex keeps the real index i.
            for (var i = 0; mapHandler != null && mapHandler.segments != null && i < mapHandler.segments.Length; i++)
            {
                // Passing true includes inactive children, so campfires on segments that are not
                // yet active are captured too.
                var campfire = mapHandler.segments[i]?.segmentCampfire?.GetComponentInChildren<Campfire>(true);
                if (campfire != null) envelope.campfires.Add(new CampfireSnapshot
                {
                    segmentIndex = i, state = (int)campfire.state, beenBurningFor = campfire.beenBurningFor, advanceToSegment = (int)campfire.advanceToSegment
                });
            }
            foreach (var luggage in FindObjectsByType<Luggage>(FindObjectsSortMode.None))
            {
                var state = CaptureLiveLuggage(luggage);
                // The state is compared by its enum value's name, so every state whose name is not
                // exactly "Open" is saved as 0.
                envelope.containerStates.Add(new ContainerSnapshot
                {
                    containerType = state.type, objectName = state.name, objectPath = state.path, position = state.position,
                    // A luggage still opening has not spawned its items: it is saved closed, to be opened again.
                    state = LuggageStateField.GetValue(luggage).ToString() == "Open" ? 1 : 0, activatedObjectActive = state.activated, boolA = state.spent, boolB = state.revivedPlayers
                });
            }
            foreach (var mirage in FindObjectsByType<MirageLuggage>(FindObjectsSortMode.None))
            {
                // Mirage luggage is stored with its raw amount and active flag so both can be set
                // back exactly.
                envelope.containerStates.Add(new ContainerSnapshot
                {
                    containerType = mirage.GetType().FullName, objectName = NormalizeObjectName(mirage.name), objectPath = BuildTransformPath(mirage.transform),
                    position = new Vector3Snapshot(mirage.transform.position), state = mirage.amount >= 1f ? 1 : 0,
                    boolA = mirage.gameObject.activeSelf, floatA = mirage.amount
                });
            }
            // Only items accepted by IsGroundItemCandidate are saved as ground items.
            foreach (var item in FindObjectsByType<Item>(FindObjectsSortMode.None).Where(IsGroundItemCandidate))
            {
                var snapshot = new GroundItemSnapshot
                {
                    itemId = item.itemID, objectName = NormalizeObjectName(item.name), objectPath = BuildTransformPath(item.transform),
                    position = new Vector3Snapshot(item.transform.position), rotation = new Vector3Snapshot(item.transform.eulerAngles),
                    isKinematic = item.rig != null && item.rig.isKinematic,
                    velocity = new Vector3Snapshot(item.rig != null ? item.rig.linearVelocity : Vector3.zero),
                    angularVelocity = new Vector3Snapshot(item.rig != null ? item.rig.angularVelocity : Vector3.zero)
                };
                // The success flag is ignored; if data comes back null, CaptureItemData and
                // CaptureBackpackSlots both return empty results.
                TryGetItemInstanceData(item, out var data);
                snapshot.dataEntries = CaptureItemData(data);
                snapshot.backpackSlots.AddRange(CaptureBackpackSlots(data));
                envelope.groundItems.Add(snapshot);
            }
            // World objects keep only their name and transform; no other state is saved.
            foreach (var view in FindWorldObjects())
            {
                envelope.worldObjects.Add(new WorldObjectSnapshot
                {
                    objectName = NormalizeObjectName(view.name), position = new Vector3Snapshot(view.transform.position),
                    rotation = new Vector3Snapshot(view.transform.eulerAngles)
                });
            }
            return envelope;
        }

        private SaveMetadata CaptureMetadata()
        {
            var scene = SceneManager.GetActiveScene().name;
            var metadata = new SaveMetadata { sceneName = scene, ascent = Ascents.currentAscent };
            // The scene counts as a level only when a level number can be read from its name;
            // otherwise levelName and levelNumber stay null.
            if (SavedMapRestoration.TryGetLevelNumber(scene, out var levelNumber))
            {
                metadata.levelName = scene;
                metadata.levelNumber = levelNumber;
            }
            var generation = FindFirstObjectByType<LevelGeneration>();
            if (generation != null) metadata.levelSeed = generation.seed;
            var mapHandler = FindFirstObjectByType<MapHandler>();
            // Requires both the static Exists flag and a found instance before segment queries are
            // made.
            if (MapHandler.Exists && mapHandler != null)
            {
                metadata.currentSegment = (int)mapHandler.GetCurrentSegment();
                // The biome is stored as the enum value's name for the current segment.
                metadata.currentBiomeName = MapHandler.GetBiomeForSegment(metadata.currentSegment).ToString();
            }
            // Uses the singleton when it is set and falls back to searching the scene.
            var dayNight = DayNightManager.instance ?? FindFirstObjectByType<DayNightManager>();
            if (dayNight != null)
            {
                metadata.runDay = dayNight.dayCount;
                metadata.timeOfDay = dayNight.timeOfDay;
                // The reflected field may be missing, so the null-conditional call leaves
                // inGameTime null in that case.
                metadata.inGameTime = DayNightTimeStringField?.GetValue(dayNight) as string;
            }
            var runManager = RunManager.Instance ?? FindFirstObjectByType<RunManager>();
            if (runManager != null && RunManagerTimeSinceRunStartedField != null)
            {
                metadata.runTimeSeconds = (float)RunManagerTimeSinceRunStartedField.GetValue(runManager);
                // The as-cast yields null when the field is missing or its value is not a bool.
                metadata.runTimerActive = RunManagerTimerActiveField?.GetValue(runManager) as bool?;
            }
            return metadata;
        }

        private static PlayerSnapshot CapturePlayer(Character character)
        {
            var data = character.data;
            // With no network view or owner, playerName stays null and actorNumber becomes 0.
            var owner = GetPhotonView(character)?.Owner;
            var snapshot = new PlayerSnapshot
            {
                playerName = owner?.NickName, actorNumber = owner?.ActorNumber ?? 0,
                position = new Vector3Snapshot(character.Center), rotation = new Vector3Snapshot(character.transform.eulerAngles),
                character = new CharacterSnapshot
                {
                    dead = data.dead, passedOut = data.passedOut, fullyPassedOut = data.fullyPassedOut, isGrounded = data.isGrounded,
                    isClimbing = data.isClimbing, isRopeClimbing = data.isRopeClimbing, isVineClimbing = data.isVineClimbing,
                    isSprinting = data.isSprinting, currentStamina = data.currentStamina, extraStamina = data.extraStamina,
                    sinceGrounded = data.sinceGrounded, lookValues = new Vector2Snapshot(data.lookValues)
                },
                inventory = CaptureInventory(character)
            };
            var afflictions = character.refs?.afflictions;
            // Walks every status index from 0 to NumStatusTypes - 1 and casts it to the enum; a
            // status at 0 is left out.
            for (var i = 0; afflictions != null && i < CharacterAfflictions.NumStatusTypes; i++)
            {
                var type = (CharacterAfflictions.STATUSTYPE)i;
                var amount = afflictions.GetCurrentStatus(type);
                if (amount > 0f) snapshot.character.statuses.Add(new CharacterStatusSnapshot { statusType = type.ToString(), amount = amount });
            }
            // The checkpoint list is read through reflection; null flags are dropped and the
            // others are stored as transform paths.
            if (CharacterDataCheckpointFlagsField?.GetValue(data) is IEnumerable<CheckpointFlag> checkpoints)
                snapshot.character.checkpointFlagPaths.AddRange(checkpoints.Where(flag => flag != null).Select(flag => BuildTransformPath(flag.transform)));
            return snapshot;
        }

        private static InventorySnapshot CaptureInventory(Character character)
        {
            var player = character.player;
            // The temp slot is always stored, as an empty snapshot when nothing is in it.
            var inventory = new InventorySnapshot { tempSlot = CaptureSlot(player.tempFullSlot) };
            if (player.itemSlots != null) inventory.mainSlots.AddRange(player.itemSlots.Select(CaptureSlot));
            var backpack = player.backpackSlot;
            // Backpack fields are set only for a non-empty backpack slot; otherwise hasBackpack
            // stays false.
            if (backpack != null && !backpack.IsEmpty())
            {
                inventory.hasBackpack = true;
                inventory.backpackType = backpack.backpackType.ToString();
                inventory.backpackSlots.AddRange(CaptureBackpackSlots(backpack.data));
            }
            var held = character.data.currentItem;
            // Without a held item heldItemId keeps ushort.MaxValue.
            if (held != null) inventory.heldItemId = held.itemID;
            if (TryGetCharacterSelectedSlot(character, out var selected))
            {
                inventory.selectedSlotId = selected;
                // For example, with 3 main slots an id of 1 sets equippedMainSlotIndex to 1, while
                // 250 leaves it null and sets equippedTempSlot.
                if (selected < inventory.mainSlots.Count) inventory.equippedMainSlotIndex = selected;
                inventory.equippedTempSlot = selected == 250;
            }
            return inventory;
        }

        private static ItemSlotSnapshot CaptureSlot(ItemSlot slot)
        {
            var snapshot = new ItemSlotSnapshot();
            // A null or empty slot, or one without a prefab, gives a snapshot with a null itemId
            // that HasItem reports as empty.
            if (slot == null || slot.IsEmpty() || slot.prefab == null) return snapshot;
            // The prefab name acts as the item id for slots.
            snapshot.itemId = slot.prefab.name;
            snapshot.dataEntries = CaptureItemData(slot.data);
            return snapshot;
        }

        /// <summary>
        /// Reads the BackpackData entry of the item's data and captures each of its slots; missing
        /// data or slots give an empty sequence.
        /// </summary>
        private static IEnumerable<ItemSlotSnapshot> CaptureBackpackSlots(ItemInstanceData data) =>
            data != null && data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData contents) && contents?.itemSlots != null
                ? contents.itemSlots.Select(CaptureSlot) : Enumerable.Empty<ItemSlotSnapshot>();

        /// <summary>
        /// The BackpackData entry is skipped because backpack contents are saved as slots; null
        /// values are skipped; each value keeps its full type name next to its JSON so it can be
        /// turned back into that type.
        /// </summary>
        private static List<ItemDataEntrySnapshot> CaptureItemData(ItemInstanceData data) =>
            data?.data == null ? new List<ItemDataEntrySnapshot>() : data.data
                .Where(entry => entry.Key != DataEntryKey.BackpackData && entry.Value != null)
                .Select(entry => new ItemDataEntrySnapshot { key = entry.Key.ToString(), type = entry.Value.GetType().FullName, json = JsonConvert.SerializeObject(entry.Value) })
                .ToList();
    }
}
