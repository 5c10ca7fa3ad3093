/*
 * Loads a save into the running game as a coroutine that reports any failure instead of throwing.
 * It checks the save file, picks the scene, and forces the level seed through a Harmony prefix for
 * a limited time. It restores each player locally or by sending a request to the client that owns
 * the character and waiting for its reply. It also rebuilds item data, respawn chests and the
 * network objects placed during the run. Private game members are reached through reflection
 * handles looked up once by name, and the shared state (isLoading, warning lists, pending seed,
 * ownerLoadReplies) is cleared when the load ends.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zorro.Core;

namespace PEAKSaveManager
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// TryReadSaveEnvelope rejects any envelope whose formatVersion is above this, so a version
        /// 3 save is refused with "made by a newer save format (version 3)".
        /// </summary>
        private const int SaveFormatVersion = 2;
        /// <summary>
        /// Saves below this version carry no world-object list, so RestoreWorldObjects leaves the
        /// scene's live objects untouched for them.
        /// </summary>
        private const int WorldObjectsFormatVersion = 2;
        private bool lastSceneLoadSucceeded;
        // Weight, thorns and crampons follow from what is carried or touched; the game recomputes them.
        private static readonly HashSet<CharacterAfflictions.STATUSTYPE> SkippedSavedStatuses = new HashSet<CharacterAfflictions.STATUSTYPE>
        {
            CharacterAfflictions.STATUSTYPE.Weight, CharacterAfflictions.STATUSTYPE.Thorns, CharacterAfflictions.STATUSTYPE.Crampon
        };
        /// <summary>
        /// Each handle is resolved once, when the type is first used, from a member name the game
        /// does not expose publicly. A handle whose member is not found is null: only
        /// SetDayNightTimeString guards against that with ?., and every other use would throw when
        /// it is called.
        /// </summary>
        static readonly FieldInfo CharacterDataCheckpointFlagsField = AccessTools.Field(typeof(CharacterData), "openedCheckpoints");
        static readonly FieldInfo CharacterItemsCurrentSelectedSlotField = AccessTools.Field(typeof(CharacterItems), "currentSelectedSlot");
        static readonly FieldInfo OptionableByteHasValueField = AccessTools.Field(typeof(Optionable<byte>), "hasValue");
        static readonly FieldInfo OptionableByteValueField = AccessTools.Field(typeof(Optionable<byte>), "value");
        static readonly MethodInfo RunManagerRpcSyncTimeMethod = AccessTools.Method(typeof(RunManager), "RPC_SyncTime");
        static readonly FieldInfo RunManagerTimeSinceRunStartedField = AccessTools.Field(typeof(RunManager), "timeSinceRunStarted");
        static readonly FieldInfo RunManagerTimerActiveField = AccessTools.Field(typeof(RunManager), "timerActive");
        static readonly MethodInfo CampfireHideLogsMethod = AccessTools.Method(typeof(Campfire), "HideLogs");
        static readonly MethodInfo CampfireUpdateLitMethod = AccessTools.Method(typeof(Campfire), "UpdateLit");
        static readonly MethodInfo MirageLuggageSetStateMethod = AccessTools.Method(typeof(MirageLuggage), "SetState");
        static readonly FieldInfo ItemTotalUsesField = AccessTools.Field(typeof(Item), "totalUses");
        static readonly FieldInfo ItemDataField = AccessTools.Field(typeof(Item), "data");
        static readonly MethodInfo RecalculateLookDirectionsMethod = AccessTools.Method(typeof(Character), "RecalculateLookDirections");
        static readonly FieldInfo DayNightTimeStringField = AccessTools.Field(typeof(DayNightManager), "timeString");
        static readonly FieldInfo RespawnChestRevivedPlayersField = AccessTools.Field(typeof(RespawnChest), "hasRevivedPlayers");
        static readonly MethodInfo RespawnChestSpentSetter = AccessTools.PropertySetter(typeof(RespawnChest), "IsSpent");

        private sealed partial class UnityLuggageRestoreTarget
        {
            private readonly Luggage luggage;
            internal UnityLuggageRestoreTarget(Luggage luggage) { this.luggage = luggage; }
            /// <summary>
            /// Stops every coroutine on the luggage object, including an opening that is still in
            /// progress, so it cannot change the state set afterwards.
            /// </summary>
            public void CancelOpening() => luggage.StopAllCoroutines();
            public void ResetSpawnHistory()
            {
                (SpawnedItemsField.GetValue(luggage) as IList)?.Clear();
                SetSpawnHistoryMethod.Invoke(luggage, new object[] { false });
            }
            /// <summary>
            /// Sets the private state field by parsing the enum member name from the field's own
            /// type, so the enum type is never named here.
            /// </summary>
            public void SetOpen(bool open) => LuggageStateField.SetValue(luggage, Enum.Parse(LuggageStateField.FieldType, open ? "Open" : "Closed"));
        }

        [HarmonyPatch(typeof(LevelGeneration), nameof(LevelGeneration.Generate))]
        private static class PendingSeedPatch
        {
            /// <summary>
            /// Replaces the seed argument of LevelGeneration.Generate only while a pending seed
            /// exists; otherwise the game's own seed is used.
            /// </summary>
            private static void Prefix(ref int seed)
            {
                if (!PendingSeedForLoad.HasValue) return;
                // Time.realtimeSinceStartup ignores timeScale. A seed set longer ago than
                // PendingSeedLifetimeSeconds is dropped and the game's seed stands, so a later,
                // unrelated generation does not reuse it.
                if (Time.realtimeSinceStartup - PendingSeedSetRealtime > PendingSeedLifetimeSeconds) { ClearPendingSeedForLoad(); return; }
                seed = PendingSeedForLoad.Value;
            }
        }

        /// <summary>
        /// Drives the core routine by hand because C# forbids yield return inside a try that has a
        /// catch. Only exceptions thrown by MoveNext are caught: they are logged, shown as a red
        /// status for 8 seconds, and end the load.
        /// </summary>
        private IEnumerator LoadSaveRoutine(string fullPath)
        {
            isLoading = true;
            worldRestoreWarnings.Clear();
            landingRestoreWarnings.Clear();
            var routine = LoadSaveRoutineCore(fullPath);
            try
            {
                // Each value the core yields is passed on unchanged, so the caller waits exactly
                // as the core asks.
                while (true)
                {
                    object current;
                    try
                    {
                        if (!routine.MoveNext()) break;
                        current = routine.Current;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Load of '{fullPath}' failed: {ex}");
                        SetStatus($"Load failed: {ex.Message}", Color.red, 8f);
                        break;
                    }
                    yield return current;
                }
            }
            finally
            {
                (routine as IDisposable)?.Dispose();
                isLoading = false;
                ClearPendingSeedForLoad();
            }
        }

        private static bool TryReadSaveEnvelope(string fullPath, out SaveEnvelope envelope, out string error)
        {
            envelope = null;
            // Only IO, JSON and access errors are turned into an error message; any other
            // exception leaves this method.
            try { envelope = JsonConvert.DeserializeObject<SaveEnvelope>(File.ReadAllText(fullPath)); }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                error = "not a readable save file (" + ex.Message + ")";
                return false;
            }
            // Checks run in a fixed order, and the first one that fails gives the message: missing
            // envelope or a version of 0 or below, then a newer version, then missing metadata,
            // then a missing player list. On any failure the envelope is returned as null.
            error = envelope == null || envelope.formatVersion <= 0 ? "not a save file"
                : envelope.formatVersion > SaveFormatVersion ? $"made by a newer save format (version {envelope.formatVersion})"
                : envelope.metadata == null ? "the save has no metadata"
                : envelope.players == null ? "the save has no player list" : null;
            if (error != null) envelope = null;
            return error == null;
        }

        private static string ResolveTargetScene(SaveMetadata metadata) => SavedMapRestoration.ResolveScene(metadata, LevelGeneration.GetDailyLevel);
        /// <summary>
        /// True when any saved field points into a run. For example, sceneName "Airport" with
        /// currentSegment 1 still gives true.
        /// </summary>
        private static bool SaveNeedsNonAirportScene(SaveMetadata metadata) => metadata != null &&
            (IsRunScene(metadata.sceneName) || IsRunScene(metadata.levelName) || metadata.levelNumber.HasValue ||
             metadata.dailyLevelIndex.HasValue || metadata.currentSegment > 0 || !string.IsNullOrWhiteSpace(metadata.currentBiomeName));
        /// <summary>
        /// A blank name is not a run scene, and neither is " airport " once it is trimmed and
        /// compared without regard to case.
        /// </summary>
        private static bool IsRunScene(string sceneName) => !string.IsNullOrWhiteSpace(sceneName) && !sceneName.Trim().Equals("Airport", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Records real time along with the seed, so PendingSeedPatch can expire it.
        /// </summary>
        private static void SetPendingSeedForLoad(int seed) { PendingSeedForLoad = seed; PendingSeedSetRealtime = Time.realtimeSinceStartup; }
        private static void ClearPendingSeedForLoad() => PendingSeedForLoad = null;
        private static PhotonView GetPhotonView(Component component) => component != null ? component.GetComponent<PhotonView>() : null;
        /// <summary>
        /// Clamps to 0 up to the number of Segment values minus one. With three values, -1 gives 0
        /// and 99 gives 2.
        /// </summary>
        private static Segment ClampSegment(int segment) => (Segment)Mathf.Clamp(segment, 0, Enum.GetValues(typeof(Segment)).Length - 1);

        private static Player FindPlayer(PlayerSnapshot snapshot, List<PlayerSnapshot> snapshots, out string reason)
        {
            // A name that is missing or shared by two saved players could match the wrong live
            // player, so such snapshots are refused with a reason.
            if (!PlayerRestoration.HasUniqueSavedName(snapshot, snapshots))
            {
                reason = "the saved name is missing or shared by several saved players";
                return null;
            }
            // Live players are matched by the nickname of the owner of their PhotonView.
            return PlayerRestoration.FindUniquePlayer(snapshot, FindObjectsByType<Player>(FindObjectsSortMode.None),
                player => GetPhotonView(player)?.Owner?.NickName, out reason);
        }

        // A null snapshot only asks the owner whether it can restore; a snapshot is landed and restored by the owner.
        private IEnumerator RestoreOnPlayerOwnerRoutine(Character character, PlayerSnapshot snapshot)
        {
            snapshot = ResolvePlayerLanding(character, snapshot);
            var view = GetPhotonView(character);
            // A character without a PhotonView, or one this client owns, is restored here. A null
            // snapshot here has nothing to do.
            if (view == null || view.IsMine)
            {
                if (snapshot == null) yield break;
                var restore = PlayerLoadRestoration.Restore(new UnityPlayerLoadTarget(character, snapshot, () => true));
                using (restore as IDisposable)
                    while (restore.MoveNext()) yield return restore.Current;
                yield break;
            }
            // A remote owner gets an event: "probe" with an empty payload when there is no
            // snapshot, otherwise "restore" with the snapshot as JSON. A fresh request id ties the
            // reply to this call.
            var kind = snapshot == null ? "probe" : "restore";
            var request = Guid.NewGuid().ToString("N");
            var reply = new OwnerLoadReply { actor = view.OwnerActorNr, viewId = view.ViewID };
            // A probe waits 5 seconds of real time; a restore waits PlayerLoadRequestLifetimeMs,
            // which is also sent, added to the server timestamp, as the request's expiry.
            var deadline = Time.realtimeSinceStartup + (snapshot == null ? 5f : PlayerLoadRequestLifetimeMs / 1000f);
            ownerLoadReplies.Add(request, reply);
            try
            {
                SendPlayerLoadEvent(reply.actor, kind, request, reply.viewId, PhotonNetwork.ServerTimestamp + PlayerLoadRequestLifetimeMs,
                    snapshot == null ? "" : JsonConvert.SerializeObject(snapshot));
                // Polls once per frame. Leaving the room, the owner leaving, or passing the
                // deadline each throw, and LoadSaveRoutine turns that into a failed load.
                while (!reply.completed)
                {
                    if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.GetPlayer(reply.actor) == null)
                        throw new InvalidOperationException("A player left during player restoration.");
                    if (Time.realtimeSinceStartup >= deadline)
                        throw new TimeoutException(snapshot == null
                            ? "Every player in the room needs this save-manager version to restore players."
                            : "A player did not confirm their restoration.");
                    yield return null;
                }
                // A completed reply that carries an error also fails the load.
                if (!string.IsNullOrEmpty(reply.error))
                    throw new InvalidOperationException("A player could not restore their character: " + reply.error);
            }
            finally
            {
                // Removes the reply entry however the wait ends, so ownerLoadReplies does not keep
                // stale requests.
                ownerLoadReplies.Remove(request);
            }
        }

        private static string BuildTransformPath(Transform transform)
        {
            var parts = new List<string>();
            // Walks up to the root, inserting each name at the front, so the path reads root
            // first. For example, "Map(Clone)" > "Rock" gives "Map/Rock". A null transform gives
            // null.
            for (var current = transform; current != null; current = current.parent) parts.Insert(0, NormalizeObjectName(current.name));
            return parts.Count > 0 ? string.Join("/", parts) : null;
        }
        /// <summary>
        /// Removes every "(Clone)" in the name, not only a trailing one, then trims.
        /// </summary>
        private static string NormalizeObjectName(string name) => name?.Replace("(Clone)", "").Trim();

        // Returns whether the item-uses entry was restored, so that the legacy field leaves it alone.
        private static bool ApplyGenericItemData(ItemInstanceData data, List<ItemDataEntrySnapshot> entries)
        {
            var restoredItemUses = false;
            // Entries are skipped when they are null, have an unknown key, are backpack data, have
            // a type not found in the game's DataEntryValue assembly, have an abstract or
            // unrelated type, or have JSON that does not parse. Missing JSON is read as "{}". A
            // later entry with the same key overwrites an earlier one.
            if (data == null || entries == null) return false;
            foreach (var entry in entries)
            {
                DataEntryKey key;
                if (entry == null || !Enum.TryParse(entry.key, out key) || key == DataEntryKey.BackpackData) continue;
                var type = typeof(DataEntryValue).Assembly.GetType(entry.type ?? "");
                if (type == null || type.IsAbstract || !typeof(DataEntryValue).IsAssignableFrom(type)) continue;
                DataEntryValue value;
                try { value = (DataEntryValue)JsonConvert.DeserializeObject(entry.json ?? "{}", type); }
                catch (JsonException) { continue; }
                if (key == DataEntryKey.ItemUses)
                {
                    // An item-uses value that normalizes to null is skipped and does not count as
                    // restored, so the legacy field can still apply.
                    value = ItemUsesRestoration.Normalize(value);
                    if (value == null) continue;
                    restoredItemUses = true;
                }
                if (value != null) SetItemDataEntry(data, key, value);
            }
            return restoredItemUses;
        }

        private static void SetItemDataEntry(ItemInstanceData data, DataEntryKey key, DataEntryValue value)
        {
            // Creates the dictionary when the item data has none yet.
            data.data ??= new Dictionary<DataEntryKey, DataEntryValue>();
            data.data[key] = value;
        }
        private static void SetDayNightTimeString(DayNightManager dayNight, string text) => DayNightTimeStringField?.SetValue(dayNight, text);
        private static void ClearBackpackSlot(Player player)
        {
            if (player.backpackSlot == null) return;
            // Empties the slot and also resets its backpack type to None.
            player.backpackSlot.EmptyOut();
            player.backpackSlot.backpackType = BackpackSlot.BackpackType.None;
        }
        private static bool IsGroundItemCandidate(Item item) => item != null && item.gameObject.activeInHierarchy &&
            item.holderCharacter == null && item.itemState == ItemState.Ground;
        /// <summary>
        /// Maps Closed to 0 and any other state to 1.
        /// </summary>
        private static int GetLuggageState(Luggage luggage) => LuggageStateField.GetValue(luggage).ToString() == "Closed" ? 0 : 1;
        private static void SetRespawnChestState(RespawnChest chest, bool spent, bool revivedPlayers)
        {
            // IsSpent has a non-public setter, so it is called through reflection.
            RespawnChestSpentSetter.Invoke(chest, new object[] { spent });
            RespawnChestRevivedPlayersField.SetValue(chest, revivedPlayers);
        }
        private static bool GetRespawnChestHasRevivedPlayers(RespawnChest chest) => chest != null && (bool)RespawnChestRevivedPlayersField.GetValue(chest);

        // World objects are network objects placed during the run; older formats did not record them.
        private static List<PhotonView> FindWorldObjects() => FindObjectsByType<PhotonView>(FindObjectsSortMode.None)
            .Where(view => view.name.Contains("(Clone)") && view.GetComponent<Character>() == null && view.GetComponent<Player>() == null &&
                view.GetComponent<Item>() == null && view.GetComponent<Luggage>() == null).ToList();

        private void RestoreWorldObjects(List<WorldObjectSnapshot> saved, int formatVersion)
        {
            // Returns before touching the scene, so a save without this data never destroys live
            // objects.
            if (saved == null || formatVersion < WorldObjectsFormatVersion) return;
            var live = FindWorldObjects();
            foreach (var snapshot in saved)
            {
                if (snapshot?.position == null || string.IsNullOrWhiteSpace(snapshot.objectName)) continue;
                var position = snapshot.position.ToUnity();
                // A missing rotation becomes Euler (0,0,0), that is, no rotation.
                var rotation = Quaternion.Euler((snapshot.rotation ?? new Vector3Snapshot()).ToUnity());
                // Matching is greedy in save order. Each snapshot takes the nearest unclaimed live
                // object with the same normalized name, and that object then leaves the pool. So
                // if the save has two spikes and the scene has one, one spike is moved and the
                // other is instantiated.
                var target = live.Where(view => NormalizeObjectName(view.name) == snapshot.objectName)
                    .OrderBy(view => (view.transform.position - position).sqrMagnitude).FirstOrDefault();
                if (target == null)
                {
                    // Respawns by the saved name; an object that cannot be instantiated is logged
                    // and skipped.
                    try { PhotonNetwork.Instantiate(snapshot.objectName, position, rotation); }
                    catch (Exception ex) { Logger.LogWarning($"Could not respawn world object '{snapshot.objectName}': {ex.Message}"); }
                    continue;
                }
                live.Remove(target);
                target.transform.position = position;
                target.transform.rotation = rotation;
            }
            // Live objects left without a matching snapshot are destroyed, so an empty saved list
            // removes all of them.
            foreach (var extra in live) PhotonNetwork.Destroy(extra.gameObject);
        }
    }
}
