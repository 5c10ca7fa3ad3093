/*
 * Sets up the plugin and carries the cross-client side of restoration. Awake binds autosave
 * settings, picks the save directory, applies Harmony patches and registers for Photon events, and
 * Update runs the autosave timer. Host and clients talk through one custom Photon event, a
 * seven-element array of plugin id, protocol, kind, request id, view id, expiry and payload. Each
 * request goes to one actor, and its "reply" is matched in ownerLoadReplies. Luggage is matched
 * and applied on the host, then applied and confirmed by every client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.UI;

namespace PEAKSaveManager
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Incremented for each luggage batch the host sends, which gives batches a positive,
        /// rising revision that clients compare through LuggageRevisions.
        /// </summary>
        long luggageRevision;
        public const string PluginGuid = "com.lucasbrivatia.peakallyouneedsavemanager";
        /// <summary>
        /// Both ends must use the same event code and protocol number; OnEvent ignores events that
        /// differ in either.
        /// </summary>
        private const byte PlayerLoadEventCode = 173;
        private const int PlayerLoadProtocol = 5;
        /// <summary>
        /// How long a request stays valid, in milliseconds of Photon server time counted from when
        /// it is sent.
        /// </summary>
        private const int PlayerLoadRequestLifetimeMs = 30000;
        public const string PluginName = "The All You Need Save Manager Continued";
        public const string PluginVersion = "1.2.4";
        private const string SaveFilePattern = "*.json";
        private const int UiWindowId = 129193;
        private const string PauseMenuButtonObjectName = "PeakSaveManagerButton";
        private const float PendingSeedLifetimeSeconds = 90f;

        private static SaveManagerPlugin Instance;
        /// <summary>
        /// Seed queued by a load for the next level generation; null when none is pending.
        /// </summary>
        private static int? PendingSeedForLoad;
        private static float PendingSeedSetRealtime;

        private Harmony harmony;
        private ConfigEntry<bool> autoSaveEnabled;
        private ConfigEntry<float> autoSaveIntervalSeconds;

        private string saveDirectory;
        private string preferredSaveDirectory;
        private string fallbackSaveDirectory;
        private bool showUi;
        private bool isLoading;
        private float lastAutoSaveTime;
        private float statusMessageUntil;
        private bool hasConfirmationPending;
        private Action confirmationAction;
        private bool stylesBuilt;
        private GUIStyle windowStyle;
        private GUIStyle sectionStyle;
        private GUIStyle titleStyle;
        private GUIStyle subtitleStyle;
        private GUIStyle normalLabelStyle;
        private GUIStyle errorLabelStyle;
        private GUIStyle softButtonStyle;
        private GUIStyle dangerButtonStyle;
        private GUIStyle textFieldStyle;
        private GUIStyle cardStyle;
        private GUIStyle cardWarningStyle;
        private Texture2D overlayTexture;
        private Texture2D windowTexture;
        private Texture2D sectionTexture;
        private Texture2D cardTexture;
        private Texture2D warningCardTexture;
        private Texture2D buttonTexture;
        private Texture2D buttonHoverTexture;
        private Texture2D dangerButtonTexture;
        private Texture2D textFieldTexture;
        private SaveManagerPausePage pauseMenuPage;
        private UIPageHandler pauseMenuPageHandler;
        private UIPage pauseMenuMainPage;
        private Button pauseMenuButtonTemplate;
        private bool quitPendingSaveDecision;
        private PauseMenuMainPage quitPendingPage;
        private bool allowVanillaQuitClick;
        /// <summary>
        /// Luggage objects this plugin has restored. Destroyed entries are purged before each new
        /// restore.
        /// </summary>
        private readonly HashSet<Luggage> restoredLuggage = new HashSet<Luggage>();
        /// <summary>
        /// Warning texts for skipped luggage. Because this is a set, the same skip is logged only
        /// once.
        /// </summary>
        private readonly HashSet<string> worldRestoreWarnings = new HashSet<string>();
        private readonly LuggageRevisions receivedLuggageRevisions = new LuggageRevisions();
        private readonly List<string> landingRestoreWarnings = new List<string>();
        /// <summary>
        /// Outstanding requests keyed by request id. Each holds the actor the reply must come from
        /// and the expected view id, and entries exist only while the sending routine waits.
        /// </summary>
        private readonly Dictionary<string, OwnerLoadReply> ownerLoadReplies = new Dictionary<string, OwnerLoadReply>();
        /// <summary>
        /// View ids with an owner restoration running on this client, used to refuse a second
        /// request for the same character.
        /// </summary>
        private readonly HashSet<int> ownerLoadsInProgress = new HashSet<int>();
        /// <summary>
        /// Private game members found by reflection. Any of them may be null if the game changes,
        /// which ValidateLuggageApi turns into an exception.
        /// </summary>
        static readonly FieldInfo SpawnHistoryField = AccessTools.Field(typeof(Luggage), "savesSpawnHistory");
        static readonly FieldInfo SpawnedItemsField = AccessTools.Field(typeof(Luggage), "spawnedItems");
        static readonly MethodInfo SetSpawnHistoryMethod = AccessTools.Method(typeof(Luggage), "SetSpawnHistory");
        static readonly FieldInfo ConditionalStandableField = AccessTools.Field(typeof(CollisionModifier), "standable_Conditional");
        static readonly FieldInfo LuggageStateField = AccessTools.Field(typeof(Luggage), "currentState");

        /// <summary>
        /// Host-side fan-out: it sends one request per other player, then waits frame by frame
        /// until every reply arrives; an empty error string means success. A client error, a
        /// departed player, a host change or the deadline throws (5 seconds for a world-probe, 15
        /// for luggage, in local real time). The finally block removes this routine's entries, so
        /// late replies find no match in OnEvent and are dropped. With no other players it
        /// completes at once.
        /// </summary>
        private IEnumerator SyncLuggageClientsRoutine(string kind, string payload)
        {
            if (!PhotonNetwork.InRoom) yield break;
            if (!PhotonNetwork.IsMasterClient) throw new InvalidOperationException("Only the host can restore luggage.");
            var requests = new List<string>();
            // Expiry uses Photon server time so clients can judge it on the shared clock, while
            // the deadline uses this machine's real time.
            var expiresAt = PhotonNetwork.ServerTimestamp + PlayerLoadRequestLifetimeMs;
            var deadline = Time.realtimeSinceStartup + (kind == "world-probe" ? 5f : 15f);
            try
            {
                foreach (var player in PhotonNetwork.PlayerListOthers)
                {
                    // Each request id is a GUID without dashes, unique per player and per call.
                    var request = Guid.NewGuid().ToString("N");
                    ownerLoadReplies.Add(request, new OwnerLoadReply { actor = player.ActorNumber, viewId = 0 });
                    requests.Add(request);
                    SendPlayerLoadEvent(player.ActorNumber, kind, request, 0, expiresAt, payload);
                }
                while (true)
                {
                    var complete = true;
                    foreach (var request in requests)
                    {
                        var reply = ownerLoadReplies[request];
                        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
                            PhotonNetwork.CurrentRoom.GetPlayer(reply.actor) == null)
                            throw new InvalidOperationException("A player left or the host changed during luggage restoration.");
                        if (reply.completed && !string.IsNullOrEmpty(reply.error))
                            throw new InvalidOperationException("A client could not restore luggage: " + reply.error);
                        complete &= reply.completed;
                    }
                    if (complete) break;
                    if (Time.realtimeSinceStartup >= deadline)
                        throw new TimeoutException(
                            kind == "world-probe"
                                ? "Every player in the room needs this save-manager version for luggage synchronization."
                                : "A client did not confirm luggage restoration.");
                    yield return null;
                }
            }
            finally
            {
                foreach (var request in requests) ownerLoadReplies.Remove(request);
            }
        }

        /// <summary>
        /// Client handler. A world-probe only confirms that the reflected luggage API exists. A
        /// luggage batch must be non-null, hold at most 1024 states, carry a positive revision and
        /// name the active scene. Each state needs a positive, unique view id and a finite
        /// position. The revision is recorded before the apply coroutine starts, and any failure
        /// goes back as the reply's error text.
        /// </summary>
        private void HandleLuggageRequest(string kind, string payload, int actor, string request, int expiresAt)
        {
            try
            {
                if (kind == "world-probe")
                {
                    ValidateLuggageApi();
                    SendPlayerLoadEvent(actor, "reply", request, 0, expiresAt, "");
                    return;
                }
                var batch = JsonConvert.DeserializeObject<LuggageBatch>(payload);
                if (batch == null || batch.states == null || batch.states.Count > 1024 || batch.revision <= 0 ||
                    batch.scene != SceneManager.GetActiveScene().name)
                    throw new InvalidOperationException("Luggage batch belongs to a different or unavailable scene.");
                var seen = new HashSet<int>();
                foreach (var state in batch.states)
                {
                    if (state == null || state.viewId <= 0 || !seen.Add(state.viewId) ||
                        !LuggageRestoration.IsFinite(state.position))
                        throw new InvalidOperationException("Invalid or duplicate luggage identity.");
                }
                receivedLuggageRevisions.Receive(actor, batch.scene, batch.revision, batch.states);
                StartCoroutine(ReceiveLuggageRoutine(batch, actor, request, expiresAt));
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Luggage synchronization failed: " + ex.Message);
                SendPlayerLoadEvent(actor, "reply", request, 0, expiresAt, ex.Message);
            }
        }

        /// <summary>
        /// Retries every frame for up to 10 seconds until every state resolves, then applies them
        /// all at once and replies with the error text or an empty string. Each attempt aborts if
        /// the room was left, the requesting actor is no longer master, the request has expired or
        /// the scene changed.
        /// </summary>
        private IEnumerator ReceiveLuggageRoutine(
            LuggageBatch batch, int actor, string request, int expiresAt)
        {
            var deadline = Time.realtimeSinceStartup + 10f;
            string error = null;
            var targets = new List<Luggage>();
            while (true)
            {
                try
                {
                    if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient?.ActorNumber != actor ||
                        expiresAt - PhotonNetwork.ServerTimestamp <= 0 ||
                        batch.scene != SceneManager.GetActiveScene().name)
                        throw new InvalidOperationException("Luggage restoration expired or the host/scene changed.");
                    targets.Clear();
                    foreach (var state in batch.states)
                    {
                        // A state superseded by a newer revision gets a null placeholder, so
                        // targets stays index-aligned with batch.states, and it is not applied.
                        if (!receivedLuggageRevisions.IsCurrent(actor, batch.scene, batch.revision, state.viewId))
                        {
                            targets.Add(null);
                            continue;
                        }
                        var view = PhotonView.Find(state.viewId);
                        var luggage = view != null ? view.GetComponent<Luggage>() : null;
                        // A view that has not spawned yet stops this attempt early and leaves
                        // targets shorter than the batch, so the next frame tries again.
                        if (luggage == null) break;
                        // A found object must match the host's type, normalized name and position
                        // within MaxMatchDistanceSquared. A mismatch fails at once rather than
                        // retrying.
                        if (!string.Equals(state.type, luggage.GetType().FullName, StringComparison.Ordinal) ||
                            !string.Equals(state.name, NormalizeObjectName(luggage.name), StringComparison.Ordinal) ||
                            (luggage.transform.position - state.position.ToUnity()).sqrMagnitude > LuggageRestoration.MaxMatchDistanceSquared)
                            throw new InvalidOperationException("A luggage network identity does not match the host.");
                        targets.Add(luggage);
                    }
                    // Nothing is applied until every state resolved, and the API is checked again
                    // right before.
                    if (targets.Count == batch.states.Count)
                    {
                        ValidateLuggageApi();
                        for (var i = 0; i < targets.Count; i++)
                        {
                            if (targets[i] != null) ApplyRestoredLuggage(targets[i], batch.states[i]);
                        }
                        break;
                    }
                    if (Time.realtimeSinceStartup >= deadline)
                        throw new TimeoutException("Luggage network objects did not become ready.");
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Logger.LogWarning("Luggage synchronization failed: " + error);
                    break;
                }
                yield return null;
            }
            // A reply is sent only while still in a room, since no host could receive it after
            // leaving.
            if (PhotonNetwork.InRoom)
                SendPlayerLoadEvent(actor, "reply", request, 0, expiresAt, error ?? "");
        }
        /// <summary>
        /// Host-side luggage restore. Saved container snapshots are used when present, otherwise
        /// the legacy list. Either way only states 0 (closed) and 1 (open) are allowed, and a
        /// missing activated flag follows the open state. Live luggage is rescanned every frame
        /// until each saved entry has a match or readyDeadline passes. Matched objects are set on
        /// the host, then the same batch goes to every client for confirmation.
        /// </summary>
        private IEnumerator RestoreLuggageRoutine(List<ContainerSnapshot> containers, List<LuggageSnapshot> legacy, float readyDeadline)
        {
            var snapshots = new List<LuggageRestoreState>();
            if (containers != null && containers.Count > 0)
            {
                foreach (var container in containers)
                {
                    if (container == null || !IsLuggageContainerSnapshot(container)) continue;
                    if (container.state < 0 || container.state > 1)
                        throw new InvalidOperationException("Invalid saved luggage state.");
                    snapshots.Add(new LuggageRestoreState
                    {
                        type = container.containerType,
                        name = NormalizeObjectName(container.objectName),
                        path = container.objectPath,
                        position = container.position,
                        open = container.state == 1,
                        activated = container.activatedObjectActive ?? container.state == 1,
                        spent = container.boolA,
                        revivedPlayers = container.boolB
                    });
                }
            }
            else if (legacy != null)
            {
                foreach (var luggage in legacy)
                {
                    if (luggage == null) continue;
                    if (luggage.state < 0 || luggage.state > 1)
                        throw new InvalidOperationException("Invalid legacy luggage state.");
                    // Legacy entries only record whether they were respawn chests, so the type is
                    // set just for those and left null otherwise.
                    snapshots.Add(new LuggageRestoreState
                    {
                        type = luggage.isRespawnChest ? typeof(RespawnChest).FullName : null,
                        name = NormalizeObjectName(luggage.objectName),
                        path = luggage.objectPath,
                        position = luggage.position,
                        open = luggage.state == 1,
                        activated = luggage.activatedObjectActive ?? luggage.state == 1,
                        spent = luggage.respawnChestSpent,
                        revivedPlayers = luggage.respawnChestRevivedPlayers
                    });
                }
            }
            if (snapshots.Count == 0) yield break;
            // Clients enforce the same 1024 limit when they receive a batch.
            if (snapshots.Count > 1024) throw new InvalidOperationException("Too many saved luggage objects.");
            ValidateLuggageApi();

            var batch = new LuggageBatch
            {
                scene = SceneManager.GetActiveScene().name,
                revision = ++luggageRevision
            };
            List<Luggage> targets = new List<Luggage>();
            Luggage[] live;
            List<LuggageRestoreState> currentStates;
            int[] matches;

            while (true)
            {
                if (batch.scene != SceneManager.GetActiveScene().name ||
                    (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient))
                    throw new InvalidOperationException("The host or scene changed during luggage matching.");
                live = UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None)
                    .Where(x => x != null)
                    .ToArray();
                currentStates = live.Select(CaptureLiveLuggage).ToList();
                // For each saved entry, matches holds an index into live and currentStates, or a
                // negative value when no unique match was found.
                matches = LuggageRestoration.FindMatches(snapshots, currentStates, PhotonNetwork.InRoom);
                // The loop ends as soon as every entry has matched or the deadline has passed.
                // After the deadline, entries still unmatched are skipped below.
                if (!matches.Any(index => index < 0) || Time.realtimeSinceStartup >= readyDeadline) break;
                yield return null;
            }

            targets.Clear();
            batch.states.Clear();
            for (var i = 0; i < snapshots.Count; i++)
            {
                var source = snapshots[i];
                var matchIndex = matches[i];
                if (matchIndex < 0)
                {
                    var warning = "Skipped saved luggage '" + (source.name ?? "unnamed") +
                        "' at (" + source.position?.x + ", " + source.position?.y + ", " + source.position?.z + "): " +
                        "no unique nearby network object. The map may have changed; player restoration will continue.";
                    if (worldRestoreWarnings.Add(warning)) Logger.LogWarning(warning);
                    continue;
                }
                // The live state keeps its own view id, type, name, path and position for clients
                // to verify; only the four saved flags are copied over. targets and batch.states
                // grow together, so their indices line up.
                var current = currentStates[matchIndex];
                current.open = source.open;
                current.activated = source.activated;
                current.spent = source.spent;
                current.revivedPlayers = source.revivedPlayers;
                targets.Add(live[matchIndex]);
                batch.states.Add(current);
            }
            // When nothing matched, nothing changes locally and no client request is sent.
            if (targets.Count == 0) yield break;
            restoredLuggage.RemoveWhere(x => x == null);
            for (var i = 0; i < targets.Count; i++) ApplyRestoredLuggage(targets[i], batch.states[i]);
            var sync = SyncLuggageClientsRoutine("luggage", JsonConvert.SerializeObject(batch));
            using (sync as IDisposable)
                while (sync.MoveNext()) yield return sync.Current;
            Logger.LogInfo(string.Format("Restored {0} luggage states and confirmed all current clients.", targets.Count));
        }
        /// <summary>
        /// Captures how a live luggage object looks now. A missing view gives view id 0, and spent
        /// is false for anything that is not a respawn chest.
        /// </summary>
        static LuggageRestoreState CaptureLiveLuggage(Luggage luggage)
        {
            var view = GetPhotonView(luggage);
            var respawn = luggage as RespawnChest;
            return new LuggageRestoreState
            {
                viewId = view != null ? view.ViewID : 0,
                type = luggage.GetType().FullName,
                name = NormalizeObjectName(luggage.name),
                path = BuildTransformPath(luggage.transform),
                position = new Vector3Snapshot(luggage.transform.position),
                open = GetLuggageState(luggage) == 1,
                activated = luggage.activateOnOpen != null && luggage.activateOnOpen.activeSelf,
                spent = respawn != null && respawn.IsSpent,
                revivedPlayers = GetRespawnChestHasRevivedPlayers(respawn)
            };
        }
        private void ApplyRestoredLuggage(Luggage luggage, LuggageRestoreState state)
        {
            LuggageRestoration.Apply(new UnityLuggageRestoreTarget(luggage), state);
            restoredLuggage.Add(luggage);
        }
        /// <summary>
        /// Called before any luggage is changed, on the host and on clients. It throws when a
        /// reflected member is missing or the state field is no longer an enum.
        /// </summary>
        private static void ValidateLuggageApi()
        {
            if (LuggageStateField == null || !LuggageStateField.FieldType.IsEnum || SpawnHistoryField == null ||
                SpawnedItemsField == null || SetSpawnHistoryMethod == null)
                throw new InvalidOperationException("The game's luggage restoration API changed.");
        }
        /// <summary>
        /// Returns the snapshot unchanged when LandingSelection says no support is needed or the
        /// saved spot passes the strict support test. Otherwise it searches a 0.5 m grid inside a
        /// circle of HorizontalLimit, casting down 20 m from 10 m above. Each safe hit, raised by
        /// torso height and accepted by LandingSelection.Closest and HasLandingSupport, becomes a
        /// candidate, and the closest wins. The result is a JSON copy, so the original snapshot and
        /// the save file stay unchanged.
        /// </summary>
        private PlayerSnapshot ResolvePlayerLanding(Character character, PlayerSnapshot snapshot)
        {
            if (!LandingSelection.NeedsSupport(snapshot?.character)) return snapshot;
            if (snapshot.position == null || double.IsNaN(LandingSelection.DistanceSquared(snapshot.position, snapshot.position)))
                throw new InvalidOperationException("Saved landing position is missing or nonfinite.");
            if (ConditionalStandableField == null) throw new InvalidOperationException("Native terrain standability API changed.");
            var savedPosition = snapshot.position.ToUnity();
            var mapLayer = LayerMask.NameToLayer("Map");
            if (mapLayer < 0) throw new InvalidOperationException("Cannot check saved landing: Map collision layer is missing.");
            // Syncs transforms so the raycasts below see colliders at their current positions.
            Physics.SyncTransforms();
            var mask = 1 << mapLayer;
            var ragdollRadius = 0.3f;
            // The torso height is the hip height plus the hip part's distance from the character
            // centre (0.3 m by default), clamped to 0.9–1.4 m. For example, a hip height of 0.8
            // and a distance of 0.3 give 1.1 m.
            foreach (var part in character.refs.ragdoll.partList)
                if (part != null && part.partType == BodypartType.Hip)
                    ragdollRadius = Vector3.Distance(character.Center, part.transform.position);
            var torsoHeight = Mathf.Clamp(character.data.targetHipHeight + ragdollRadius, 0.9f, 1.4f);
            if (HasLandingSupport(character, savedPosition, torsoHeight, mask, true)) return snapshot;
            var candidates = new List<Vector3Snapshot>();
            for (var x = -LandingSelection.HorizontalLimit; x <= LandingSelection.HorizontalLimit; x += 0.5f)
                for (var z = -LandingSelection.HorizontalLimit; z <= LandingSelection.HorizontalLimit; z += 0.5f)
                {
                    if (x * x + z * z > LandingSelection.HorizontalLimit * LandingSelection.HorizontalLimit) continue;
                    // RaycastAll keeps every surface in a column, so a ledge beneath an overhang
                    // can still qualify.
                    foreach (var hit in Physics.RaycastAll(
                        savedPosition + new Vector3(x, 10f, z), Vector3.down, 20f, mask, QueryTriggerInteraction.Ignore))
                    {
                        if (!IsSafeLandingSurface(character, hit)) continue;
                        var candidate = hit.point + Vector3.up * torsoHeight;
                        var candidateSnapshot = new Vector3Snapshot(candidate);
                        // Calling Closest with a single candidate works as a filter: a null result
                        // means LandingSelection rejects that point.
                        if (LandingSelection.Closest(snapshot.position, new[] { candidateSnapshot }) == null) continue;
                        if (HasLandingSupport(character, candidate, torsoHeight, mask, false))
                            candidates.Add(candidateSnapshot);
                    }
                }
            var recovered = LandingSelection.Closest(snapshot.position, candidates);
            if (recovered == null) throw new InvalidOperationException("No stable landing within 8m horizontally / 8m vertically (10m total) of '" +
                snapshot.playerName + "'. Saved position is unsafe; player teleport cancelled.");
            var corrected = JsonConvert.DeserializeObject<PlayerSnapshot>(JsonConvert.SerializeObject(snapshot));
            corrected.position = recovered;
            var offset = Vector3.Distance(savedPosition, recovered.ToUnity());
            var warning = string.Format("{0}: stable landing offset {1:F1}m", snapshot.playerName, offset);
            // This warning feeds the partial-load summary in LoadSaveRoutineCore.
            landingRestoreWarnings.Add(warning);
            Logger.LogWarning(warning + "; saved=" + savedPosition.ToString("F3") + ", landing=" +
                recovered.ToUnity().ToString("F3") + ". Save file unchanged.");
            return corrected;
        }
        /// <summary>
        /// Rejects a hit that is steeper than MinimumNormalY allows, belongs to a rigidbody, or
        /// sits under any lava or kill-plane component. It also rejects a CollisionModifier that is
        /// not plainly standable or that applies effects, petrify, knockback or bounce. Surfaces
        /// without a modifier pass.
        /// </summary>
        private static bool IsSafeLandingSurface(Character character, RaycastHit hit)
        {
            if (hit.collider == null || hit.normal.y < LandingSelection.MinimumNormalY || hit.collider.attachedRigidbody != null) return false;
            if (hit.collider.GetComponentInParent<Lava>() != null || hit.collider.GetComponentInParent<LavaRiver>() != null ||
                hit.collider.GetComponentInParent<MovingLava>() != null || hit.collider.GetComponentInParent<Peak.KillPlane>() != null)
                return false;
            var modifier = hit.collider.GetComponent<CollisionModifier>();
            return modifier == null || (modifier.standable && !(bool)ConditionalStandableField.GetValue(modifier) &&
                !modifier.applyEffects && !modifier.applyPetrify && modifier.knockback <= 0f && modifier.superBouncePow <= 0f);
        }
        /// <summary>
        /// Casts a 3 by 3 grid of rays 0.3 m apart, starting 0.35 m above the torso point and
        /// reaching 0.3 m below the expected feet. Every ray must hit a safe surface that
        /// IsSupportSample accepts, and the hit heights may differ by at most 0.35 m, so hits at
        /// 10.0 and 10.4 fail. A clear capsule above the highest hit is then required.
        /// </summary>
        private static bool HasLandingSupport(Character character, Vector3 torso, float torsoHeight, int mask, bool preserveOriginal)
        {
            var lowest = float.PositiveInfinity;
            var highest = float.NegativeInfinity;
            for (var ox = -1; ox <= 1; ox++)
                for (var oz = -1; oz <= 1; oz++)
                {
                    RaycastHit hit;
                    if (!Physics.Raycast(torso + new Vector3(ox * 0.3f, 0.35f, oz * 0.3f), Vector3.down,
                        out hit, torsoHeight + 0.65f, mask, QueryTriggerInteraction.Ignore) ||
                        !IsSafeLandingSurface(character, hit))
                        return false;
                    if (!LandingSelection.IsSupportSample(torso.y - hit.point.y, torsoHeight, hit.normal.y, preserveOriginal))
                        return false;
                    lowest = Mathf.Min(lowest, hit.point.y);
                    highest = Mathf.Max(highest, hit.point.y);
                }
            if (highest - lowest > 0.35f) return false;
            // The capsule runs from 0.4 m above the highest hit to at least 0.35 m above the torso
            // point, with a 0.3 m radius.
            var center = new Vector3(torso.x, highest + 0.4f, torso.z);
            var capsuleTop = new Vector3(torso.x, Mathf.Max(torso.y + 0.35f, center.y), torso.z);
            // Every layer and trigger counts. Any collider not under this character fails,
            // including one with no Character parent at all, since null differs from character.
            foreach (var collider in Physics.OverlapCapsule(center, capsuleTop, 0.3f, ~0, QueryTriggerInteraction.Collide))
                if (collider.GetComponentInParent<Character>() != character) return false;
            return true;
        }

        /// <summary>
        /// The array layout must match the parse in OnEvent. The event is sent reliably to one
        /// actor, and a refused send throws.
        /// </summary>
        private static void SendPlayerLoadEvent(
            int actor, string kind, string requestId, int viewId, int expiresAt, string payload)
        {
            if (!PhotonNetwork.RaiseEvent(PlayerLoadEventCode, new object[]
            {
                PluginGuid, PlayerLoadProtocol, kind, requestId, viewId, expiresAt, payload
            }, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable))
                throw new InvalidOperationException("Could not send the player restoration request.");
        }

        /// <summary>
        /// Ignores anything that is not this plugin's event with exactly seven typed fields.
        /// Replies count only for an outstanding request, from the actor it was sent to, with the
        /// same view id. Requests count only from the current master and before their expiry.
        /// Luggage kinds need view id 0, while probe and restore must name a character this client
        /// owns, and failures on that path are answered with the error text.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != PlayerLoadEventCode ||
                !(photonEvent.CustomData is object[] data) ||
                data.Length != 7 || !(data[0] is string guid) || guid != PluginGuid ||
                !(data[1] is int protocol) || protocol != PlayerLoadProtocol ||
                !(data[2] is string kind) || !(data[3] is string requestId) ||
                !(data[4] is int viewId) || !(data[5] is int expiresAt) || !(data[6] is string payload)) return;

            if (kind == "reply")
            {
                OwnerLoadReply reply;
                if (ownerLoadReplies.TryGetValue(requestId, out reply) &&
                    reply.actor == photonEvent.Sender && reply.viewId == viewId)
                {
                    reply.error = payload;
                    reply.completed = true;
                }
                return;
            }
            if ((kind != "probe" && kind != "restore" && kind != "world-probe" && kind != "luggage") ||
                PhotonNetwork.MasterClient == null ||
                photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber ||
                expiresAt - PhotonNetwork.ServerTimestamp <= 0) return;
            if (kind == "world-probe" || kind == "luggage")
            {
                if (viewId == 0) HandleLuggageRequest(kind, payload, photonEvent.Sender, requestId, expiresAt);
                return;
            }
            try
            {
                var view = PhotonView.Find(viewId);
                var character = view != null && view.IsMine ? view.GetComponent<Character>() : null;
                if (character == null || !character.IsLocal)
                    throw new InvalidOperationException("Requested player is not owned by this client.");
                if (kind == "probe")
                {
                    SendPlayerLoadEvent(photonEvent.Sender, "reply", requestId, viewId, expiresAt, "");
                    return;
                }
                var snapshot = JsonConvert.DeserializeObject<PlayerSnapshot>(payload);
                if (snapshot?.position == null || snapshot.rotation == null ||
                    snapshot.character?.lookValues == null)
                    throw new InvalidOperationException("Player position or view snapshot is missing.");
                // Add returns false when a restore is already running for this view, so one
                // character cannot be restored twice at once. The id is removed when the routine
                // ends.
                if (!ownerLoadsInProgress.Add(viewId))
                    throw new InvalidOperationException("A restoration is already running for this player.");
                StartCoroutine(RestoreRequestedPlayerRoutine(
                    character, snapshot, photonEvent.Sender, requestId, viewId, expiresAt));
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Owner restoration request failed: " + ex.Message);
                SendPlayerLoadEvent(photonEvent.Sender, "reply", requestId, viewId, expiresAt, ex.Message);
            }
        }

        /// <summary>
        /// Drives the owner-side restore with a validity check that stays true only while the
        /// requester is master and the request has not expired. MoveNext sits in its own try
        /// because C# forbids yield return inside a try block that has a catch. The outer
        /// try/finally disposes the routine and releases the view id on every exit. Afterwards a
        /// reply goes back with the error, which is empty on success.
        /// </summary>
        private IEnumerator RestoreRequestedPlayerRoutine(
            Character character, PlayerSnapshot snapshot, int requester, string requestId,
            int viewId, int expiresAt)
        {
            var error = "";
            var routine = PlayerLoadRestoration.Restore(new UnityPlayerLoadTarget(
                character, snapshot,
                () => PhotonNetwork.MasterClient != null &&
                    PhotonNetwork.MasterClient.ActorNumber == requester &&
                    expiresAt - PhotonNetwork.ServerTimestamp > 0));
            try
            {
                while (true)
                {
                    object yielded;
                    try
                    {
                        if (!routine.MoveNext()) break;
                        yielded = routine.Current;
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        Logger.LogError("Owner player restoration failed: " + ex);
                        break;
                    }
                    yield return yielded;
                }
            }
            finally
            {
                (routine as IDisposable)?.Dispose();
                ownerLoadsInProgress.Remove(viewId);
            }
            if (PhotonNetwork.InRoom)
                SendPlayerLoadEvent(requester, "reply", requestId, viewId, expiresAt, error);
        }

        /// <summary>
        /// Sets the static instance and binds the two autosave settings. It prefers a PeakSaves
        /// folder under the game root, with one under persistent data as fallback. It then applies
        /// every Harmony patch in this assembly and registers this object with Photon so OnEvent
        /// receives events.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            autoSaveEnabled = Config.Bind("AutoSave", "Enable AutoSave", true, "Automatically create rolling autosaves");
            autoSaveIntervalSeconds = Config.Bind("AutoSave", "Interval Seconds", 300f, "Seconds between autosaves");

            preferredSaveDirectory = Path.Combine(BepInEx.Paths.GameRootPath, "PeakSaves");
            fallbackSaveDirectory = Path.Combine(Application.persistentDataPath, "PeakSaves");
            saveDirectory = preferredSaveDirectory;

            EnsureSaveDirectoryReady(false);

            harmony = new Harmony(PluginGuid);
            harmony.PatchAll();
            // Without this registration OnEvent is never called, and host requests to this client
            // would time out.
            PhotonNetwork.AddCallbackTarget(this);

            RefreshSaveFileList();
            SetStatus("Save manager ready.", Color.cyan, 2f);
            Logger.LogInfo("Loaded The All You Need Save Manager 1.0.0 by Meldara Brivatia");
        }

        /// <summary>
        /// Undoes Awake's registration and patches. An unpatch failure is only logged, so UI
        /// resources are still released.
        /// </summary>
        private void OnDestroy()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            try { harmony?.UnpatchAll(PluginGuid); }
            catch (Exception ex) { Logger.LogWarning($"Failed to unpatch Harmony cleanly: {ex}"); }
            DestroyUiResources();
        }

        /// <summary>
        /// Keeps the cursor free while the UI is open. Autosave runs only with the UI closed and no
        /// load in progress, at an interval of at least 15 seconds of scaled game time; a
        /// configured 5 becomes 15.
        /// </summary>
        private void Update()
        {
            if (showUi)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }

            if (!showUi && !isLoading && autoSaveEnabled.Value && Time.time - lastAutoSaveTime > Mathf.Max(15f, autoSaveIntervalSeconds.Value))
            {
                if (CanAutoSaveNow())
                    TrySaveGame("Autosave");

                // The timer restarts even when CanAutoSaveNow refuses, so a refused autosave waits
                // a full interval before the next try.
                lastAutoSaveTime = Time.time;
            }
        }
    }
}
