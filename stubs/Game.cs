// Stand-in for the game PEAK's own types (global namespace, Peak.KillPlane): characters, players, items and inventory, luggage, run, map, campfires, day/night, loading, level generation, pause menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Zorro.UI;

/// <summary>
/// Simulates characters that walk, fall onto the Map layer and warp over two frames, with status
/// values that a running warp keeps AddStatus from changing, slot-based inventories that equip
/// items onto hand joints or drop them, and luggage that spawns items, curses the opener or revives
/// the dead. The shared static registries of characters, luggage, item prefabs, guid-keyed instance
/// data, game services and statuses are cleared when Simulation.Resetting fires. Creation helpers
/// build each object's GameObject and child parts in code. Lighting a campfire moves the map on
/// when that campfire leads to a later segment, and JumpToSegment warps the characters to the
/// previous segment's campfire. Time of day, run time and a lit campfire's burn time advance in
/// Update by Time.deltaTime.
/// </summary>
public enum BodypartType { Hip, Torso, Head, Hand_R, Hand_L }
public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak }
public enum BiomeType { Shore, Tropics, Alpine, Mesa, Volcano, Peak }

public class Character : MonoBehaviour
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;
    static Character() => Simulation.Resetting += () => { AllCharacters.Clear(); localCharacter = null; };
    public CharacterData data;
    public CharacterRefs refs;
    public Player player;
    public float walkSpeed = 4f;
    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => photonView != null && photonView.IsMine;
    public bool IsRegisteredToPlayer { get; internal set; }
    public bool IsInitialized { get; private set; }
    public bool warping { get; private set; }
    public string characterName => photonView?.Owner?.NickName;
    public Vector3 Center => transform.position;
    public event Action<Character> WarpCompleted;
    private Coroutine _warpRoutine;
    internal bool statusLockedByWarp;
    Vector3? walkTarget;
    float fallSpeed;

    void Awake()
    {
        data = GetComponent<CharacterData>();
        refs = new CharacterRefs { ragdoll = GetComponent<CharacterRagdoll>(), afflictions = GetComponent<CharacterAfflictions>(), items = GetComponent<CharacterItems>() };
        AllCharacters.Add(this);
    }
    void Start() => IsInitialized = true;
    void OnDestroy() { AllCharacters.Remove(this); if (localCharacter == this) localCharacter = null; }

    // Host: a character with its ragdoll (hip/torso at the centre, head, both hands), owned by a room player; its game Player is reused across scenes.
    public static Character Create(Photon.Realtime.Player owner, Vector3 position, bool register = true)
    {
        var go = new GameObject($"Character [{owner.NickName}]");
        go.transform.position = position;
        go.AddComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
        var ragdoll = go.AddComponent<CharacterRagdoll>();
        foreach (var (type, local) in new[] { (BodypartType.Hip, Vector3.zero), (BodypartType.Torso, Vector3.zero), (BodypartType.Head, new Vector3(0f, 0.6f, 0f)), (BodypartType.Hand_R, new Vector3(0.4f, 0f, 0.3f)), (BodypartType.Hand_L, new Vector3(-0.4f, 0f, 0.3f)) })
        {
            var part = new GameObject(type.ToString());
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = local;
            part.AddComponent<Rigidbody>().isKinematic = true;
            if (type == BodypartType.Torso) { part.layer = LayerMask.NameToLayer("Character"); part.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.8f, 0.3f); }
            var bodypart = part.AddComponent<Bodypart>();
            bodypart.partType = type;
            ragdoll.partList.Add(bodypart);
        }
        go.AddComponent<CharacterData>();
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterItems>();
        var character = go.AddComponent<Character>();
        character.player = PlayerHandler.GetPlayer(owner.ActorNumber) ?? Player.Create(owner);
        character.player.character = character;
        if (register) PlayerHandler.RegisterCharacter(character);
        return character;
    }

    public void WalkTo(Vector3 target) => walkTarget = target;
    public bool IsWalking => walkTarget.HasValue;

    void Update()
    {
        if (warping) return;
        float dt = Time.deltaTime;
        Vector3 before = transform.position, p = before;
        if (walkTarget.HasValue && !data.dead && !data.passedOut)
        {
            Vector3 to = walkTarget.Value - p; to.y = 0f;
            float step = walkSpeed * dt;
            if (to.magnitude <= step) { p += to; walkTarget = null; } else p += to.normalized * step;
        }
        int mask = 1 << LayerMask.NameToLayer("Map");
        bool hanging = data.isClimbing || data.isRopeClimbing || data.isVineClimbing;
        if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, data.targetHipHeight + 1.1f, mask)) { p.y = hit.point.y + data.targetHipHeight; fallSpeed = 0f; data.fallSeconds = 0f; }
        else if (!hanging) { fallSpeed += 9.81f * dt; p.y -= fallSpeed * dt; data.fallSeconds += dt; }
        transform.position = p;
        data.isGrounded = Physics.Raycast(p, Vector3.down, data.targetHipHeight + 0.3f, mask);
        data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + dt;
        data.avarageLastFrameVelocity = data.avarageVelocity;
        data.avarageVelocity = dt > 0f ? (p - before) / dt : Vector3.zero;
        foreach (var part in refs.ragdoll.partList) if (part != null && part.Rig != null) part.Rig.linearVelocity = data.avarageVelocity;
    }

    public void WarpPlayerRPC(Vector3 position, bool poof) => _warpRoutine = StartCoroutine(WarpPlayerRoutine(position, poof));
    IEnumerator WarpPlayerRoutine(Vector3 position, bool poof)
    {
        warping = true; statusLockedByWarp = true; walkTarget = null;
        refs.ragdoll.ToggleCollision(false);
        yield return null;
        transform.position = position; fallSpeed = 0f; data.fallSeconds = 0f;
        refs.ragdoll.HaltBodyVelocity(true);
        yield return null;
        refs.ragdoll.ToggleCollision(!data.dead);
        statusLockedByWarp = false; warping = false;
        WarpCompleted?.Invoke(this);
    }

    public void SetExtraStamina(float amount) => data.extraStamina = Mathf.Max(0f, amount);
    private void RecalculateLookDirections() => data.lookDirection = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f) * Vector3.forward;

    public void ReviveCharacter(bool applyStatus)
    {
        data.dead = data.passedOut = data.fullyPassedOut = false;
        data.deathTimer = 0f; data.fallSeconds = 0f; fallSpeed = 0f;
        refs.ragdoll.ToggleCollision(true);
        if (applyStatus) refs.afflictions.ClearAllStatus(true, true);
    }
    public void RPCA_SetDead() { data.dead = data.passedOut = data.fullyPassedOut = true; walkTarget = null; refs.ragdoll.ToggleCollision(false); }
    public void RPC_SyncOnJoin(bool passedOut, bool fullyPassedOut, bool dead, bool sprinting, PhotonView currentItem, bool jumping, bool climbing, bool ropeClimbing, bool vineClimbing, float vinePercent, float ropePercent, bool crouching, bool reaching, PhotonView heldVine, PhotonView heldRope, bool[] badgeStatus, bool cannibalismPermitted, bool isSkeleton, int petrify)
    {
        data.passedOut = passedOut; data.fullyPassedOut = fullyPassedOut; data.dead = dead; data.isSprinting = sprinting;
        data.currentItem = currentItem != null ? currentItem.GetComponent<Item>() : null;
        data.isJumping = jumping; data.isClimbing = climbing; data.isRopeClimbing = ropeClimbing; data.isVineClimbing = vineClimbing;
        data.vinePercent = vinePercent; data.ropePercent = ropePercent; data.isCrouching = crouching; data.isReaching = reaching;
        data.heldVine = heldVine; data.heldRope = heldRope; data.badgeStatus = badgeStatus; data.cannibalismPermitted = cannibalismPermitted; data.isSkeleton = isSkeleton;
        data.SetPetrify(petrify);
    }
    public override string ToString() => $"{characterName} at {Center} {(data.dead ? "dead" : data.passedOut ? "passed out" : "alive")}";
}

public class CharacterRefs { public CharacterRagdoll ragdoll; public CharacterAfflictions afflictions; public CharacterItems items; }

public class CharacterData : MonoBehaviour
{
    public bool dead, passedOut, fullyPassedOut, isGrounded = true, isClimbing, isRopeClimbing, isVineClimbing, isSprinting, isJumping, isCrouching, isReaching, cannibalismPermitted, isSkeleton;
    public float vinePercent, ropePercent, currentStamina = 1f, extraStamina, sinceGrounded, deathTimer, fallSeconds, targetHipHeight = 1f;
    public Item currentItem;
    public PhotonView heldVine, heldRope;
    public bool[] badgeStatus = new bool[0];
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward, avarageVelocity, avarageLastFrameVelocity;
    public int petrify, pushes;
    internal List<CheckpointFlag> openedCheckpoints = new List<CheckpointFlag>();
    public void SetPetrify(int amount) { petrify = Mathf.Clamp(amount, 0, 100); GetComponent<CharacterAfflictions>()?.SetStatus(CharacterAfflictions.STATUSTYPE.Petrify, petrify / 100f, false); }
    public void PushAll() => pushes++;
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
    public bool collisionOn = true;
    public void ToggleCollision(bool enabled) { collisionOn = enabled; foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = enabled; }
    public void HaltBodyVelocity(bool includeItem) { foreach (var p in partList) if (p != null && p.Rig != null) { p.Rig.linearVelocity = Vector3.zero; p.Rig.angularVelocity = Vector3.zero; } }
}

public class Bodypart : MonoBehaviour { public BodypartType partType; public Rigidbody Rig => GetComponent<Rigidbody>(); }

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web, Crampon, Slippery, Petrify }
    public static int NumStatusTypes => Enum.GetValues(typeof(STATUSTYPE)).Length;
    public float[] currentStatuses = new float[NumStatusTypes];
    public float[] statusCaps = Enumerable.Repeat(1f, NumStatusTypes).ToArray();
    public int pushes;
    public float GetStatusCap(STATUSTYPE type) => statusCaps[(int)type];
    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];
    public void SetStatus(STATUSTYPE type, float amount, bool pushStatuses = true) { currentStatuses[(int)type] = Mathf.Clamp(amount, 0f, GetStatusCap(type)); if (pushStatuses) PushStatuses(); }
    // Positive damage of these kinds is scaled by the ascent's damage multiplier, as the game does.
    static bool Scaled(STATUSTYPE t) => t is STATUSTYPE.Injury or STATUSTYPE.Curse or STATUSTYPE.Poison or STATUSTYPE.Spores or STATUSTYPE.Cold or STATUSTYPE.Hot or STATUSTYPE.Drowsy;
    public bool AddStatus(STATUSTYPE type, float amount, bool fromRPC = false)
    {
        var character = GetComponent<Character>();
        if (character != null && character.statusLockedByWarp) return false;
        if (amount > 0f && Scaled(type)) amount *= Ascents.etcDamageMultiplier;
        SetStatus(type, GetCurrentStatus(type) + amount, !fromRPC);
        return true;
    }
    public void ClearAllStatus(bool excludeCurse = true, bool pushStatuses = true)
    {
        for (int i = 0; i < currentStatuses.Length; i++) if (!(excludeCurse && i == (int)STATUSTYPE.Curse)) currentStatuses[i] = 0f;
        if (pushStatuses) PushStatuses();
    }
    public void PushStatuses(Photon.Realtime.Player target = null) => pushes++;
    public void RPC_ApplyStatusesFromFloatArray(float[] deltas) { for (int i = 0; i < deltas.Length && i < NumStatusTypes; i++) if (deltas[i] != 0f) AddStatus((STATUSTYPE)i, deltas[i], true); }
    public override string ToString() => string.Join(", ", currentStatuses.Select((v, i) => (v, i)).Where(x => x.v > 0f).Select(x => $"{(STATUSTYPE)x.i}={x.v:0.###}"));
}

public class CharacterItems : MonoBehaviour
{
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public float lastEquippedSlotTime, lockedFromSwitchingUntil;
    Character character => GetComponent<Character>();
    public void LockFromSwitching(float seconds) => lockedFromSwitchingUntil = Time.time + seconds;
    Bodypart Part(BodypartType type) => character.refs.ragdoll.partList.FirstOrDefault(p => p != null && p.partType == type);

    public void EquipSlot(Optionable<byte> slotID)
    {
        var slot = slotID.IsSome ? character.player.GetItemSlot(slotID.Value) : null;
        var view = GetComponent<PhotonView>();
        if (slot == null || slot.IsEmpty()) { view.RPC("EquipSlotRpc", RpcTarget.All, -1, -1); return; }
        var go = PhotonNetwork.Instantiate("0_Items/" + slot.prefab.name, Part(BodypartType.Hand_R).transform.position, transform.rotation);
        var item = go.GetComponent<Item>();
        item.data = slot.data;
        view.RPC("EquipSlotRpc", RpcTarget.All, (int)slotID.Value, item.GetComponent<PhotonView>().ViewID);
    }
    public void EquipSlotRpc(int slotID, int objectViewID)
    {
        var old = character.data.currentItem;
        if (old != null) { UnAttachEquippedItem(); PhotonNetwork.Destroy(old.gameObject); }
        currentSelectedSlot = slotID < 0 ? Optionable<byte>.None : Optionable<byte>.Some((byte)slotID);
        var item = slotID < 0 ? null : PhotonView.Find(objectViewID)?.GetComponent<Item>();
        if (item == null) return;
        item.holderCharacter = character; item.itemState = ItemState.Held; character.data.currentItem = item; lastEquippedSlotTime = Time.time;
        item.transform.position = Part(BodypartType.Hand_R).transform.position;
        Attach(BodypartType.Hand_R, item.rig);
        if (!item.rightHandOnly) Attach(BodypartType.Hand_L, item.rig);
    }
    void Attach(BodypartType type, Rigidbody rig) => Part(type).Rig.gameObject.AddComponent<FixedJoint>().connectedBody = rig;
    public void UnAttachEquippedItem()
    {
        var item = character.data.currentItem;
        if (item == null) return;
        foreach (var part in character.refs.ragdoll.partList)
            foreach (var joint in part.Rig.GetComponents<FixedJoint>()) if (joint.connectedBody == item.rig) { joint.connectedBody = null; Destroy(joint); }
        item.holderCharacter = null; item.itemState = ItemState.Ground; character.data.currentItem = null;
    }
    // Host: drop the item of a slot (the held one if that slot is selected) at a position as a ground item; the slot empties.
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        var slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        Item dropped = character.data.currentItem;
        if (dropped != null && currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) { UnAttachEquippedItem(); currentSelectedSlot = Optionable<byte>.None; }
        else { dropped = PhotonNetwork.Instantiate("0_Items/" + slot.prefab.name, spawnPosition, Quaternion.identity).GetComponent<Item>(); dropped.data = slot.data; }
        dropped.transform.position = spawnPosition; dropped.itemState = ItemState.Ground; dropped.rig.isKinematic = false;
        slot.EmptyOut();
    }
}

public class Player : MonoBehaviour
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public ItemSlot tempFullSlot = new ItemSlot(250);
    public BackpackSlot backpackSlot = new BackpackSlot();
    public Character character;
    public PhotonView photonView => GetComponent<PhotonView>();
    public static Player Create(Photon.Realtime.Player owner)
    {
        var go = new GameObject($"Player [{owner.NickName}]");
        DontDestroyOnLoad(go);
        go.AddComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
        return go.AddComponent<Player>();
    }
    public ItemSlot GetItemSlot(byte slotID) => slotID == 250 ? tempFullSlot : slotID == 3 ? backpackSlot : slotID < itemSlots.Length ? itemSlots[slotID] : null;
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out var prefab)) return false;
        if (instanceData == null) { instanceData = new ItemInstanceData(Guid.NewGuid()); ItemInstanceDataHandler.AddInstanceData(instanceData); }
        if (Enum.TryParse(prefab.name, out BackpackSlot.BackpackType type) && type != BackpackSlot.BackpackType.None)
        {
            if (!backpackSlot.IsEmpty()) return false;
            backpackSlot.backpackType = type; slot = backpackSlot;
        }
        else slot = itemSlots.FirstOrDefault(s => s.IsEmpty()) ?? (tempFullSlot.IsEmpty() ? tempFullSlot : null);
        slot?.SetItem(prefab, instanceData);
        return slot != null;
    }
    public void SyncInventoryRPC(byte[] data, bool forceSync) => IBinarySerializable.GetFromManagedArray<InventorySyncData>(data).ApplyTo(this);
    public override string ToString() => $"[{string.Join(", ", itemSlots.Select(s => s.ToString()))}] temp={tempFullSlot} backpack={backpackSlot}";
}

public static class PlayerHandler
{
    public static Player[] GetAllPlayers() => UnityEngine.Object.FindObjectsByType<Player>(FindObjectsSortMode.None);
    public static Player GetPlayer(int actorNumber) => GetAllPlayers().FirstOrDefault(p => p.photonView.OwnerActorNr == actorNumber);
    public static void RegisterCharacter(Character character)
    {
        character.IsRegisteredToPlayer = true;
        if (character.IsLocal) Character.localCharacter = character;
        foreach (var luggage in UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None)) luggage.OnCharacterRegistered(character);
    }
}

public class CheckpointFlag : MonoBehaviour { }

public class CollisionModifier : MonoBehaviour
{
    public bool standable = true, applyEffects, applyPetrify;
    public float knockback, superBouncePow;
#pragma warning disable CS0169
    private bool standable_Conditional;
#pragma warning restore CS0169
}
public class Lava : MonoBehaviour { }
public class LavaRiver : MonoBehaviour { }
public class MovingLava : MonoBehaviour { }
namespace Peak
{
    // Characters that fall below the plane die.
    public class KillPlane : MonoBehaviour { void Update() { foreach (var c in Character.AllCharacters.ToArray()) if (c != null && !c.data.dead && c.Center.y < transform.position.y) c.RPCA_SetDead(); } }
}

public class Campfire : MonoBehaviour
{
    public enum FireState { Unlit, Lit, Put_Out }
    public FireState state;
    public float beenBurningFor, burnsFor = 180f;
    public Segment advanceToSegment;
    public ParticleSystem fireParticles, smokeParticlesLit, smokeParticlesOff;
    public GameObject logRoot;
    public bool lightOn;
    public static Campfire Create(Vector3 position, Segment advanceToSegment, Transform parent = null)
    {
        var go = new GameObject("Campfire");
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.AddComponent<PhotonView>();
        ParticleSystem Child(string name) { var c = new GameObject(name); c.transform.SetParent(go.transform, false); return c.AddComponent<ParticleSystem>(); }
        var fire = go.AddComponent<Campfire>();
        fire.advanceToSegment = advanceToSegment;
        fire.fireParticles = Child("Fire"); fire.smokeParticlesLit = Child("SmokeLit"); fire.smokeParticlesOff = Child("SmokeOff");
        fire.logRoot = new GameObject("Logs"); fire.logRoot.transform.SetParent(go.transform, false);
        return fire;
    }
    // Host: light it; the map moves on to the segment this campfire leads to.
    public void Light_Rpc()
    {
        if (state != FireState.Unlit) return;
        state = FireState.Lit;
        fireParticles?.Play(); smokeParticlesOff?.Stop(); smokeParticlesLit?.Play();
        UpdateLit();
        if (MapHandler.Exists && advanceToSegment > MapHandler.Instance.GetCurrentSegment()) MapHandler.Instance.currentSegment = advanceToSegment;
    }
    void Update()
    {
        if (state != FireState.Lit) return;
        beenBurningFor += Time.deltaTime;
        if (beenBurningFor < burnsFor) return;
        state = FireState.Put_Out;
        fireParticles?.Stop(); smokeParticlesLit?.Stop(); smokeParticlesOff?.Stop();
        HideLogs(); UpdateLit();
    }
    private void HideLogs() { if (logRoot != null) logRoot.SetActive(false); }
    private void UpdateLit() => lightOn = state == FireState.Lit;
    public override string ToString() => $"{name} {state} {beenBurningFor:0.#}s -> {advanceToSegment}";
}

public class MapHandler : MonoBehaviour
{
    [Serializable] public class MapSegment { public GameObject segmentCampfire; public BiomeType biome; }
    public static MapHandler Instance;
    public static bool Exists => Instance != null;
    public MapSegment[] segments = new MapSegment[0];
    internal Segment currentSegment;
    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
    public Segment GetCurrentSegment() => currentSegment;
    public static BiomeType GetBiomeForSegment(int segment) => Instance.segments[segment].biome;
    // Moves the run to a segment and brings every character to where it starts (the previous segment's campfire).
    public static void JumpToSegment(Segment segment)
    {
        Instance.currentSegment = segment;
        var from = (int)segment - 1 >= 0 && (int)segment - 1 < Instance.segments.Length ? Instance.segments[(int)segment - 1].segmentCampfire : null;
        if (from == null) return;
        int i = 0;
        foreach (var c in Character.AllCharacters.ToArray()) if (c != null) c.WarpPlayerRPC(from.transform.position + new Vector3(1.5f + i++, 1f, 0f), true);
    }
    // Host: a map whose segments have these biomes; each segment but the last gets a campfire at campfirePositions[i] leading to the next.
    public static MapHandler Create(BiomeType[] biomes, Vector3[] campfirePositions)
    {
        var map = new GameObject("Map").AddComponent<MapHandler>();
        map.segments = biomes.Select((b, i) => new MapSegment { biome = b, segmentCampfire = i < campfirePositions.Length ? Campfire.Create(campfirePositions[i], (Segment)(i + 1), map.transform).gameObject : null }).ToArray();
        return map;
    }
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    public int dayCount = 1;
    public float timeOfDay = 9f, dayLengthSeconds = 1200f, sunAngle;
    private string timeString;
    public string TimeString => timeString;
    void Awake() { instance = this; timeString = FloatToTimeString(timeOfDay); UpdateCycle(); }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update()
    {
        timeOfDay += Time.deltaTime * 24f / dayLengthSeconds;
        if (timeOfDay >= 24f) { timeOfDay -= 24f; dayCount++; }
        timeString = FloatToTimeString(timeOfDay);
        UpdateCycle();
    }
    public void setTimeOfDay(float time) { timeOfDay = (time % 24f + 24f) % 24f; UpdateCycle(); }
    public string FloatToTimeString(float time) { int m = (int)(time * 60f) % 1440, h = m / 60; return $"{(h % 12 == 0 ? 12 : h % 12)}:{m % 60:00} {(h < 12 ? "AM" : "PM")}"; }
    public void UpdateCycle() => sunAngle = timeOfDay / 24f * 360f - 90f;
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance;
    private float timeSinceRunStarted;
    private bool timerActive = true;
    public float RunTime => timeSinceRunStarted;
    public bool TimerActive => timerActive;
    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
    void Update() { if (timerActive) timeSinceRunStarted += Time.deltaTime; }
    private void RPC_SyncTime(float time, bool timerIsActive) { timeSinceRunStarted = time; timerActive = timerIsActive; }
}

public static class Ascents
{
    public static int currentAscent;
    static Ascents() => Simulation.Resetting += () => currentAscent = 0;
    public static float etcDamageMultiplier => currentAscent >= 2 ? 1.5f : 1f;
}

public abstract class GameStatus { }
public class SceneSwitchingStatus : GameStatus { }
public class GameHandler : MonoBehaviour
{
    static GameHandler instance;
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
    public static readonly List<GameStatus> Statuses = new List<GameStatus>();
    static GameHandler() => Simulation.Resetting += () => { services.Clear(); Statuses.Clear(); };
    public static GameHandler Instance { get { if (instance == null) { var go = new GameObject("GameHandler"); DontDestroyOnLoad(go); instance = go.AddComponent<GameHandler>(); } return instance; } }
    public static void AddStatus<T>(GameStatus status) where T : GameStatus => Statuses.Add(status);
    public static void ClearStatus<T>() where T : GameStatus => Statuses.RemoveAll(s => s is T);
    public static T GetService<T>() where T : class, new() { if (!services.TryGetValue(typeof(T), out var s)) services[typeof(T)] = s = new T(); return (T)s; }
}

public class MapBundleService
{
    public class MapBundleData { public int levelIndex; public bool Loading { get; internal set; } }
    public readonly HashSet<int> installedBundles = new HashSet<int>();
    public int framesToLoad = 5;
    // Loads the installed bundle nearest to a level number; its scene becomes loadable after a few frames.
    public MapBundleData LoadBundlesNearestIndex(int levelIndex, bool unloadOthers)
    {
        if (installedBundles.Count == 0) return null;
        var data = new MapBundleData { levelIndex = installedBundles.OrderBy(i => Math.Abs(i - levelIndex)).First(), Loading = true };
        GameHandler.Instance.StartCoroutine(LoadRoutine(data));
        return data;
    }
    IEnumerator LoadRoutine(MapBundleData data)
    {
        for (int i = 0; i < framesToLoad; i++) yield return null;
        SceneManager.SetLoadable("Level_" + data.levelIndex, true);
        data.Loading = false;
    }
}

public class LoadingScreen { public enum LoadingScreenType { Basic, Plane } }
public class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool loading { get; private set; }
    static LoadingScreenHandler() => Simulation.Resetting += () => loading = false;
    public void Load(LoadingScreen.LoadingScreenType type, Action onLoadComplete, params IEnumerator[] processes) { loading = true; StartCoroutine(LoadRoutine(onLoadComplete, processes)); }
    IEnumerator LoadRoutine(Action onLoadComplete, IEnumerator[] processes)
    {
        foreach (var process in processes) yield return StartCoroutine(process);
        loading = false;
        onLoadComplete?.Invoke();
    }
    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn = false, float extraYieldTimeA = 3f)
    {
        var operation = SceneManager.LoadSceneAsync(sceneName);
        if (operation == null) yield break;
        while (!operation.isDone) yield return null;
        if (yieldForCharacterSpawn) while (Character.localCharacter == null) yield return null;
        yield return new WaitForSecondsRealtime(extraYieldTimeA);
        GameHandler.ClearStatus<SceneSwitchingStatus>();
    }
}

public class LevelGeneration : MonoBehaviour
{
    public static int levelCount = 14;
    public int seed, variant;
    public bool generated;
    void Start() { if (!generated) Generate(seed); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(int seed) { this.seed = seed; variant = new System.Random(seed).Next(1000); generated = true; }
    public static string GetDailyLevel(int index) => "Level_" + ((index % levelCount + levelCount) % levelCount);
}

// The pause menu's main page: RESUME closes the menu, QUIT leaves the run for the "Title" scene.
public class PauseMenuMainPage : UIPage
{
    public Button resumeButton, quitButton;
    UIPageHandler Handler => GetComponentInParent<UIPageHandler>(true);
    void Awake() { resumeButton?.onClick.AddListener(Close); quitButton?.onClick.AddListener(OnQuitClicked); }
    // Host: a closed pause menu ("PauseMenu" with a UIPageHandler) holding this page and its two captioned buttons.
    public static PauseMenuMainPage Create()
    {
        var menu = new GameObject("PauseMenu");
        menu.SetActive(false);
        menu.AddComponent<UIPageHandler>();
        var pageObject = new GameObject("MainPage");
        pageObject.transform.SetParent(menu.transform, false);
        Button MakeButton(string name, string caption)
        {
            var b = new GameObject(name);
            b.transform.SetParent(pageObject.transform, false);
            var t = new GameObject("Text");
            t.transform.SetParent(b.transform, false);
            t.AddComponent<Text>().text = caption;
            return b.AddComponent<Button>();
        }
        var page = pageObject.AddComponent<PauseMenuMainPage>();
        page.resumeButton = MakeButton("ResumeButton", "RESUME");
        page.quitButton = MakeButton("QuitButton", "QUIT");
        return page;
    }
    public void Open() { Handler.gameObject.SetActive(true); Handler.TransitionToPage(this); }
    public void Close() => Handler.gameObject.SetActive(false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPageEnter() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnQuitClicked()
    {
        Close();
        GameHandler.AddStatus<SceneSwitchingStatus>(new SceneSwitchingStatus());
        var loader = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        loader.Load(LoadingScreen.LoadingScreenType.Basic, null, loader.LoadSceneProcess("Title", true, false, 0.5f));
    }
}

public enum ItemState { Ground, Held, InBackpack }

public class Item : MonoBehaviour
{
    public ushort itemID;
    public bool rightHandOnly;
    public Character holderCharacter;
    public ItemState itemState;
    internal ItemInstanceData data;
    [SerializeField] private int totalUses = -1;
    public Rigidbody rig => GetComponent<Rigidbody>();
    // Host: an item prefab (kept out of the scene) registered in the item database and as the network prefab "0_Items/<name>".
    public static Item CreatePrefab(ushort itemID, string name, bool rightHandOnly = false, int totalUses = -1)
    {
        var go = new GameObject(name).AsPrefab();
        go.layer = LayerMask.NameToLayer("Item");
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhotonView>();
        var item = go.AddComponent<Item>();
        item.itemID = itemID; item.rightHandOnly = rightHandOnly; item.totalUses = totalUses;
        ItemDatabase.Add(item);
        return item;
    }
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (data == null) ItemInstanceDataHandler.AddInstanceData(data = new ItemInstanceData(Guid.NewGuid()));
        return data.TryGetDataEntry(key, out T value) ? value : data.RegisterNewEntry<T>(key);
    }
    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation) { rig.isKinematic = value; transform.position = position; transform.rotation = rotation; }
    public void SetUseRemainingPercentage(float percentage) => GetData<FloatItemData>(DataEntryKey.UseRemainingPercentage).Value = percentage;
    public override string ToString() => $"{name} #{itemID} {itemState} at {transform.position} {data}";
}

public static class ItemDatabase
{
    static readonly Dictionary<ushort, Item> items = new Dictionary<ushort, Item>();
    static ItemDatabase() => Simulation.Resetting += items.Clear;
    public static void Add(Item prefab) { items[prefab.itemID] = prefab; PhotonNetwork.RegisterPrefab("0_Items/" + prefab.name, prefab.gameObject); }
    public static bool TryGetItem(ushort itemID, out Item item) => items.TryGetValue(itemID, out item) && item != null;
    public static bool TryGetItem(string itemName, ref Item item)
    {
        var found = items.Values.FirstOrDefault(i => i != null && string.Equals(i.name, itemName, StringComparison.OrdinalIgnoreCase));
        if (found == null) return false;
        item = found;
        return true;
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;
    public ItemSlot(byte slotID) => itemSlotID = slotID;
    public bool IsEmpty() => prefab == null;
    public virtual void EmptyOut() { prefab = null; data = null; }
    public void SetItem(Item itemPrefab, ItemInstanceData instanceData) { prefab = itemPrefab; data = instanceData; }
    public override string ToString() => IsEmpty() ? "empty" : $"{prefab.name}{(data != null && data.data.Count > 0 ? " {" + data + "}" : "")}";
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { None, Backpack }
    public BackpackType backpackType;
    public BackpackSlot() : base(3) { }
    public override void EmptyOut() { base.EmptyOut(); backpackType = BackpackType.None; }
}

public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();
    public ItemInstanceData(Guid guid) => this.guid = guid;
    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue { value = data != null && data.TryGetValue(key, out var v) ? v as T : null; return value != null; }
    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new() { var value = new T(); (data ??= new Dictionary<DataEntryKey, DataEntryValue>())[key] = value; return value; }
    public override string ToString() => string.Join(", ", (data ?? new Dictionary<DataEntryKey, DataEntryValue>()).Select(kv => $"{kv.Key}={kv.Value}"));
}

public static class ItemInstanceDataHandler
{
    static readonly Dictionary<Guid, ItemInstanceData> instances = new Dictionary<Guid, ItemInstanceData>();
    static ItemInstanceDataHandler() => Simulation.Resetting += instances.Clear;
    public static void AddInstanceData(ItemInstanceData instanceData) => instances[instanceData.guid] = instanceData;
    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData instanceData) => instances.TryGetValue(guid, out instanceData);
}

public enum DataEntryKey { ItemUses, PetterItemUses, UseRemainingPercentage, Used, Fuel, Cooked, Lit, ScoutCooldown, SpawnedBees, BackpackData }
public abstract class DataEntryValue { }
public class IntItemData : DataEntryValue { public int Value; public override string ToString() => Value.ToString(); }
public class FloatItemData : DataEntryValue { public float Value; public override string ToString() => Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
public class BoolItemData : DataEntryValue { public bool Value; public override string ToString() => Value.ToString(); }
public class OptionableIntItemData : DataEntryValue { public bool HasData; public int Value; public override string ToString() => HasData ? Value.ToString() : "none"; }
public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots = new ItemSlot[0];
    public void Init() { itemSlots = new ItemSlot[4]; for (byte i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot(i); }
    public void AddItem(Item prefab, ItemInstanceData data, byte slotID) => itemSlots[slotID].SetItem(prefab, data);
    public override string ToString() => "[" + string.Join(", ", itemSlots.Select(s => s.ToString())) + "]";
}

// What SyncInventoryRPC carries: per slot (main slots, backpack, temp) the item id and its instance-data guid.
public class InventorySyncData : IBinarySerializable
{
    public ushort[] itemIDs = new ushort[0];
    public Guid[] guids = new Guid[0];
    public InventorySyncData() { }
    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempSlot)
    {
        var all = slots.Append(backpackSlot).Append(tempSlot).ToArray();
        itemIDs = all.Select(s => s == null || s.IsEmpty() ? ushort.MaxValue : s.prefab.itemID).ToArray();
        guids = all.Select(s => s?.data?.guid ?? Guid.Empty).ToArray();
    }
    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteInt(itemIDs.Length);
        for (int i = 0; i < itemIDs.Length; i++) { serializer.WriteUshort(itemIDs[i]); serializer.WriteString(guids[i].ToString()); }
    }
    public void Deserialize(BinaryDeserializer deserializer)
    {
        int n = deserializer.ReadInt();
        itemIDs = new ushort[n]; guids = new Guid[n];
        for (int i = 0; i < n; i++) { itemIDs[i] = deserializer.ReadUShort(); guids[i] = Guid.Parse(deserializer.ReadString()); }
    }
    internal void ApplyTo(Player player)
    {
        var slots = player.itemSlots.Append(player.backpackSlot).Append(player.tempFullSlot).ToArray();
        for (int i = 0; i < slots.Length && i < itemIDs.Length; i++)
        {
            if (itemIDs[i] == ushort.MaxValue || !ItemDatabase.TryGetItem(itemIDs[i], out var prefab)) { slots[i].EmptyOut(); continue; }
            if (!ItemInstanceDataHandler.TryGetInstanceData(guids[i], out var data)) ItemInstanceDataHandler.AddInstanceData(data = new ItemInstanceData(guids[i]));
            slots[i].SetItem(prefab, data);
            if (slots[i] is BackpackSlot b && Enum.TryParse(prefab.name, out BackpackSlot.BackpackType type)) b.backpackType = type;
        }
    }
}

public class Luggage : MonoBehaviour
{
    public enum LuggageState { Closed, Opening, Open }
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();
    static Luggage() => Simulation.Resetting += ALL_LUGGAGE.Clear;
    public GameObject activateOnOpen;
    public List<Item> contents = new List<Item>();
    public float openSeconds = 0.5f;
    public bool hovered;
    public readonly List<Character> registeredCharacters = new List<Character>();
    private LuggageState currentState;
    private bool savesSpawnHistory = true;
    private List<Item> spawnedItems = new List<Item>();
    public LuggageState State => currentState;
    void Awake() => ALL_LUGGAGE.Add(this);
    void OnDestroy() => ALL_LUGGAGE.Remove(this);
    // Host: a luggage of type T with an animator (Luggage_Idle, Luggage_Open), an object shown when open, and the item prefabs it spawns.
    public static T Create<T>(string name, Vector3 position, params Item[] contents) where T : Luggage
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<PhotonView>();
        go.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController().AddState("Luggage_Idle").AddState("Luggage_Open", 0.5f);
        GameObject Child(string childName) { var c = new GameObject(childName); c.transform.SetParent(go.transform, false); return c; }
        var opened = Child("OpenedContents");
        opened.SetActive(false);
        var luggage = go.AddComponent<T>();
        luggage.activateOnOpen = opened;
        luggage.contents.AddRange(contents);
        if (luggage is RespawnChest chest) chest.skeleton = Child("Skeleton");
        return luggage;
    }
    public void HoverExit() => hovered = false;
    // Host: a character opens it (it plays Luggage_Open, then is open and spawns its items).
    public void Interact_CastFinished(Character interactor) { if (currentState == LuggageState.Closed) StartCoroutine(OpenRoutine(interactor)); }
    IEnumerator OpenRoutine(Character interactor)
    {
        currentState = LuggageState.Opening;
        ALL_LUGGAGE.Remove(this);
        HoverExit();
        GetComponent<Animator>()?.Play("Luggage_Open", 0, 0f);
        yield return new WaitForSeconds(openSeconds);
        currentState = LuggageState.Open;
        if (activateOnOpen != null) activateOnOpen.SetActive(true);
        OnOpened(interactor);
    }
    protected virtual void OnOpened(Character interactor) => SpawnItems();
    // Spawns only when there is no spawn history (or history is not kept).
    protected void SpawnItems()
    {
        if (savesSpawnHistory && spawnedItems.Count > 0) return;
        for (int i = 0; i < contents.Count; i++)
        {
            var item = PhotonNetwork.Instantiate("0_Items/" + contents[i].name, transform.position + new Vector3(0.5f * i - 0.5f, 0.5f, 1f), Quaternion.identity)?.GetComponent<Item>();
            if (item == null) continue;
            ItemInstanceDataHandler.AddInstanceData(item.data = new ItemInstanceData(Guid.NewGuid()));
            if (savesSpawnHistory) spawnedItems.Add(item);
        }
    }
    private void SetSpawnHistory(bool saves) { savesSpawnHistory = saves; if (!saves) spawnedItems.Clear(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCharacterRegistered(Character character) => registeredCharacters.Add(character);
    public override string ToString() => $"{name} ({GetType().Name}) {currentState} at {transform.position}";
}

public class LuggageCursed : Luggage
{
    public float curse = 0.1f;
    protected override void OnOpened(Character interactor) { base.OnOpened(interactor); interactor?.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, curse); }
}

// Opening revives the dead characters at the chest (then it has revived players and its skeleton goes); with nobody dead it spawns items.
public class RespawnChest : Luggage
{
    public GameObject skeleton;
    public bool IsSpent { get; private set; }
    private bool hasRevivedPlayers;
    public bool RevivedPlayers => hasRevivedPlayers;
    protected override void OnOpened(Character interactor)
    {
        IsSpent = true;
        var dead = Character.AllCharacters.Where(c => c != null && c.data.dead).ToList();
        if (dead.Count == 0) { SpawnItems(); return; }
        for (int i = 0; i < dead.Count; i++)
        {
            dead[i].photonView.RPC("ReviveCharacter", RpcTarget.All, true);
            dead[i].WarpPlayerRPC(transform.position + new Vector3(1f + i, 1f, 1.5f), true);
        }
        hasRevivedPlayers = true;
        if (skeleton != null) skeleton.SetActive(false);
    }
}

// A luggage that is not there: it fades (amount 0..1) while a character is near and vanishes at 1.
public class MirageLuggage : MonoBehaviour
{
    public float amount, revealDistance = 6f, fadeSeconds = 1f;
    void Update()
    {
        if (amount >= 1f) return;
        if (Character.AllCharacters.Any(c => c != null && Vector3.Distance(c.Center, transform.position) < revealDistance)) SetState(amount + Time.deltaTime / fadeSeconds);
    }
    private void SetState(float amount) => this.amount = Mathf.Clamp01(amount);
}
