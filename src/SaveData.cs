/*
 * Defines the JSON save format that the capture code writes, plus small interfaces for the objects
 * that restore code drives. SaveEnvelope is the root: one metadata block and lists of player,
 * campfire, container, ground-item and world-object snapshots, each a plain copy of fields read
 * from live game objects. Vector3Snapshot and Vector2Snapshot turn Unity vectors into serializable
 * floats and back. Nullable fields mark values that may be missing, and because the save is
 * written with null values ignored, such fields are left out of the JSON instead of being written
 * as null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PEAKSaveManager;

// The save file's format: field names are the JSON keys and stay stable.
[Serializable]
internal sealed class SaveEnvelope
{
    /// <summary>
    /// Stamped with SaveFormatVersion by CaptureSave.
    /// </summary>
    public int formatVersion;
    public SaveMetadata metadata;
    public List<PlayerSnapshot> players = new List<PlayerSnapshot>();
    public List<CampfireSnapshot> campfires = new List<CampfireSnapshot>();
    public List<ContainerSnapshot> containerStates = new List<ContainerSnapshot>();
    /// <summary>
    /// Unlike the other lists this one starts null, so with null values ignored on write it is left
    /// out of the JSON unless something assigns it.
    /// </summary>
    public List<LuggageSnapshot> luggageStates;
    public List<WorldObjectSnapshot> worldObjects = new List<WorldObjectSnapshot>();
    public List<GroundItemSnapshot> groundItems = new List<GroundItemSnapshot>();
}

[Serializable]
internal sealed class SaveMetadata
{
    public string sceneName;
    public string levelName;
    /// <summary>
    /// levelName and levelNumber are filled only when the scene name maps to a level number;
    /// otherwise both stay null and are omitted.
    /// </summary>
    public int? levelNumber;
    public int? dailyLevelIndex;
    /// <summary>
    /// Stays 0 when no LevelGeneration object is found.
    /// </summary>
    public int levelSeed;
    public int ascent;
    /// <summary>
    /// currentSegment and currentBiomeName are set only while a MapHandler exists; otherwise they
    /// keep their defaults of 0 and null.
    /// </summary>
    public int currentSegment;
    public string currentBiomeName;
    public string biomeId;
    /// <summary>
    /// The day and time fields stay null when no DayNightManager is found; inGameTime is also null
    /// when the reflected field is missing or does not hold a string.
    /// </summary>
    public int? runDay;
    public float? timeOfDay;
    public string inGameTime;
    /// <summary>
    /// Both run-timer values stay null when there is no RunManager or its elapsed-time field cannot
    /// be found by reflection.
    /// </summary>
    public float? runTimeSeconds;
    public bool? runTimerActive;
}

[Serializable]
internal sealed class PlayerSnapshot
{
    public string playerName;
    /// <summary>
    /// Set to 0 when the character has no network owner.
    /// </summary>
    public int actorNumber;
    /// <summary>
    /// Position holds the character's Center, while rotation holds the transform's Euler angles.
    /// </summary>
    public Vector3Snapshot position;
    public Vector3Snapshot rotation;
    public CharacterSnapshot character;
    public InventorySnapshot inventory;
}

[Serializable]
internal sealed class CharacterSnapshot
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isGrounded;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isSprinting;
    public float currentStamina;
    public float extraStamina;
    public float sinceGrounded;
    public Vector2Snapshot lookValues;
    /// <summary>
    /// Only statuses with an amount above zero are stored, so an empty list means no active
    /// statuses.
    /// </summary>
    public List<CharacterStatusSnapshot> statuses = new List<CharacterStatusSnapshot>();
    /// <summary>
    /// Each entry is a transform path built by BuildTransformPath, not an object reference.
    /// </summary>
    public List<string> checkpointFlagPaths = new List<string>();
}

[Serializable]
internal sealed class CharacterStatusSnapshot
{
    public string statusType;
    public float amount;
}

[Serializable]
internal sealed class InventorySnapshot
{
    /// <summary>
    /// Holds one entry per main slot in slot order, with empty slots stored as snapshots whose
    /// itemId is null, so list indices match slot indices.
    /// </summary>
    public List<ItemSlotSnapshot> mainSlots = new List<ItemSlotSnapshot>();
    public ItemSlotSnapshot tempSlot;
    public bool hasBackpack;
    public string backpackType;
    public List<ItemSlotSnapshot> backpackSlots = new List<ItemSlotSnapshot>();
    /// <summary>
    /// ushort.MaxValue means no held item, because capture overwrites it only when the character
    /// holds something.
    /// </summary>
    public ushort heldItemId = ushort.MaxValue;
    /// <summary>
    /// equippedMainSlotIndex is set only when the selected id falls inside the main-slot list;
    /// equippedTempSlot is true only when the selected id is 250.
    /// </summary>
    public int? selectedSlotId;
    public int? equippedMainSlotIndex;
    public bool equippedTempSlot;
}

// Item data is saved as generic entries; the typed fields are read from older saves only.
[Serializable]
internal abstract class ItemDataSnapshot
{
    /// <summary>
    /// Each entry stores the data key's name, the value's full type name and the value serialized
    /// as JSON; backpack contents are kept out of this list and saved as nested slots.
    /// </summary>
    public List<ItemDataEntrySnapshot> dataEntries = new List<ItemDataEntrySnapshot>();
    public int? itemUses;
    public int? petterItemUses;
    public float? useRemainingPercentage;
    public bool? used;
    public float? fuel;
    public int? cookedAmount;
    public bool? flareActive;
    public float? screamTime;
    public bool? spawnedBees;
}

[Serializable]
internal sealed class ItemSlotSnapshot : ItemDataSnapshot
{
    public string itemId;
    /// <summary>
    /// An empty slot snapshot has a null itemId, so this returns false for it.
    /// </summary>
    public bool HasItem() => !string.IsNullOrEmpty(itemId);
}

[Serializable]
internal sealed class GroundItemSnapshot : ItemDataSnapshot
{
    /// <summary>
    /// Ground items store the numeric item id, whereas slot snapshots store the prefab name as a
    /// string.
    /// </summary>
    public ushort itemId = ushort.MaxValue;
    public string objectName;
    public string objectPath;
    public Vector3Snapshot position;
    public Vector3Snapshot rotation;
    public bool isKinematic;
    public Vector3Snapshot velocity;
    public Vector3Snapshot angularVelocity;
    /// <summary>
    /// Contents of a backpack that lies on the ground, taken from its backpack data entry.
    /// </summary>
    public List<ItemSlotSnapshot> backpackSlots = new List<ItemSlotSnapshot>();
}

[Serializable]
internal sealed class ItemDataEntrySnapshot
{
    public string key;
    public string type;
    public string json;
}

[Serializable]
internal sealed class ContainerSnapshot
{
    /// <summary>
    /// For mirage luggage this is the runtime type's full name; for ordinary luggage it comes from
    /// CaptureLiveLuggage.
    /// </summary>
    public string containerType;
    public string objectName;
    public string objectPath;
    public Vector3Snapshot position;
    /// <summary>
    /// 1 means open and 0 means closed; mirage luggage counts as open once its amount reaches 1.
    /// </summary>
    public int state;
    public bool? activatedObjectActive;
    /// <summary>
    /// The meaning of these generic fields depends on the type: for luggage boolA is spent and
    /// boolB is revivedPlayers; for mirage luggage boolA is activeSelf and floatA is its amount.
    /// </summary>
    public bool boolA;
    public bool boolB;
    public float floatA;
}

[Serializable]
internal sealed class LuggageSnapshot
{
    public string objectName;
    public string objectPath;
    public Vector3Snapshot position;
    public int state;
    public bool? activatedObjectActive;
    public bool isRespawnChest;
    public bool respawnChestSpent;
    public bool respawnChestRevivedPlayers;
}

[Serializable]
internal sealed class CampfireSnapshot
{
    /// <summary>
    /// Index into MapHandler.segments, so segments without a campfire leave gaps in the numbering.
    /// </summary>
    public int segmentIndex;
    /// <summary>
    /// state and advanceToSegment hold enum values cast to int.
    /// </summary>
    public int state;
    public float beenBurningFor;
    public int advanceToSegment;
}

// A network object placed during the run (spawned from a prefab, not an item, character or luggage).
[Serializable]
internal sealed class WorldObjectSnapshot
{
    public string objectName;
    public Vector3Snapshot position;
    public Vector3Snapshot rotation;
}

[Serializable]
internal sealed class Vector3Snapshot
{
    public float x;
    public float y;
    public float z;
    public Vector3Snapshot() { }
    public Vector3Snapshot(Vector3 value) { x = value.x; y = value.y; z = value.z; }
    public Vector3 ToUnity() => new Vector3(x, y, z);
}

[Serializable]
internal sealed class Vector2Snapshot
{
    public float x;
    public float y;
    public Vector2Snapshot() { }
    public Vector2Snapshot(Vector2 value) { x = value.x; y = value.y; }
    public Vector2 ToUnity() => new Vector2(x, y);
}

[Serializable]
internal sealed class LuggageBatch
{
    public string scene;
    public long revision;
    public List<LuggageRestoreState> states = new List<LuggageRestoreState>();
}

internal sealed class SaveFileEntry
{
    /// <summary>
    /// A non-null error means the file could not be read as a save; the window then shows it as
    /// incompatible and offers Delete but not Load.
    /// </summary>
    internal string name;
    internal string fullPath;
    /// <summary>
    /// Local last-write time used for display, while the list itself is sorted by UTC write time.
    /// </summary>
    internal DateTime modified;
    internal string error;
}

internal interface ILuggageRestoreTarget
{
    void CancelOpening();
    void ResetSpawnHistory();
    void SetOpen(bool open);
    void SetVisual(bool open);
    void SetAvailable(bool available);
    void SetActivatedObject(bool active);
    void SetRevivalState(bool spent, bool revivedPlayers);
}

internal interface IPlayerLoadTarget
{
    bool IsAvailable { get; }
    float Realtime { get; }
    bool IsWarping { get; }
    bool WarpCompleted { get; }
    bool IsAtDestination { get; }
    bool IsEquipmentReady { get; }
    void ClearHeldItem();
    void ApplyLook();
    void BeginWarp();
    void RestoreLifeState();
    void HaltMotion();
    void EquipSavedSlot();
    void Finish(bool succeeded);
}

internal interface IPlayerLandingTarget
{
    bool RequiresStableLanding { get; }
    bool IsLandingStable { get; }
}

internal interface ISavedMapLoader
{
    float Realtime { get; }
    bool IsLoading { get; }
    bool CanLoad(string sceneName);
    bool BeginBundleLoad(int levelNumber);
}
