/*
 * Connects saved-game restoration to live Unity and Photon objects, and pairs saved luggage
 * records with luggage found in the scene. A luggage target sets the open pose, the availability
 * list, the activated object and the respawn-chest state. A Harmony postfix lets the master client
 * send restored luggage state to a player who joins. The player load target exposes the readiness
 * checks and steps used to warp, revive and re-equip the local character, and can undo its own
 * warp if that fails. LuggageRestoration fixes the order of calls on a target and matches records
 * greedily by type, name, distance and path. LuggageRevisions keeps the newest revision per view
 * for one host, scene and room.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PEAKSaveManager
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin
    {
        private sealed partial class UnityLuggageRestoreTarget : ILuggageRestoreTarget
        {
            /// <summary>
            /// Poses the animator without firing animation events: it rebinds to the default pose,
            /// and for an open luggage it jumps to normalized time 1 of Luggage_Open, then
            /// evaluates a zero-length step so the pose shows at once. Both checks throw before
            /// anything changes, and the finally block puts fireEvents back even if a call throws.
            /// </summary>
            public void SetVisual(bool open)
            {
                Animator animator = luggage.GetComponent<Animator>();
                if (animator == null || animator.runtimeAnimatorController == null)
                    throw new InvalidOperationException("A restored luggage has no animator.");
                if (open && !animator.HasState(0, Animator.StringToHash("Luggage_Open")))
                    throw new InvalidOperationException("The game's luggage opening animation changed.");
                bool firedEvents = animator.fireEvents;
                animator.fireEvents = false;
                try {
                    animator.Rebind();
                    if (open) animator.Play("Luggage_Open", 0, 1f);
                    animator.Update(0f);
                }
                finally { animator.fireEvents = firedEvents; }
            }
            public void SetAvailable(bool available)
            {
                // The loop removes every copy of this luggage, so after the call the list holds it
                // at most once.
                while (Luggage.ALL_LUGGAGE.Remove(luggage)) { }
                if (available) Luggage.ALL_LUGGAGE.Add(luggage);
                luggage.HoverExit();
            }
            /// <summary>
            /// Luggage without an activateOnOpen object is left alone.
            /// </summary>
            public void SetActivatedObject(bool active)
            {
                if (luggage.activateOnOpen != null) luggage.activateOnOpen.SetActive(active);
            }
            /// <summary>
            /// Only respawn chests carry revival state; other luggage ignores this call. The
            /// skeleton stays visible only while no players have been revived.
            /// </summary>
            public void SetRevivalState(bool spent, bool revivedPlayers)
            {
                RespawnChest chest = luggage as RespawnChest;
                if (chest != null) {
                    SetRespawnChestState(chest, spent, revivedPlayers);
                    if (chest.skeleton != null) chest.skeleton.SetActive(!revivedPlayers);
                }
            }
        }

        [HarmonyPatch(typeof(Luggage), "OnCharacterRegistered")]
        private static class RestoredLuggageJoinPatch
        {
            /// <summary>
            /// Runs after the game registers a character with a luggage. It acts only on the master
            /// client in a room, for luggage this plugin restored and that is active, and only for
            /// remote owners. The batch gets a freshly incremented revision so the receiver treats
            /// it as newer than anything it already holds. Errors are logged rather than thrown so
            /// the game's own registration still finishes.
            /// </summary>
            private static void Postfix(Luggage __instance, Character __0)
            {
                if (Instance == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
                    !Instance.restoredLuggage.Contains(__instance) || !__instance.gameObject.activeInHierarchy) return;
                PhotonView view = GetPhotonView(__0);
                if (view?.Owner == null || view.Owner.IsLocal) return;
                try
                {
                    var batch = new LuggageBatch { scene = SceneManager.GetActiveScene().name };
                    batch.revision = ++Instance.luggageRevision;
                    batch.states.Add(CaptureLiveLuggage(__instance));
                    // The event expires at the current server timestamp plus
                    // PlayerLoadRequestLifetimeMs.
                    SendPlayerLoadEvent(view.OwnerActorNr, "luggage", Guid.NewGuid().ToString("N"), 0,
                        PhotonNetwork.ServerTimestamp + PlayerLoadRequestLifetimeMs, JsonConvert.SerializeObject(batch));
                }
                catch (Exception exception) { Instance.Logger.LogWarning($"Could not sync restored luggage to a joining player: {exception.Message}"); }
            }
        }

        private sealed class OwnerLoadReply
        {
            internal int actor;
            internal int viewId;
            internal bool completed;
            internal string error;
        }

        private sealed class UnityPlayerLoadTarget : IPlayerLoadTarget, IPlayerLandingTarget
        {
            /// <summary>
            /// Reads the character's private warp coroutine so the target can tell its own warp
            /// from a later one.
            /// </summary>
            private static readonly FieldInfo WarpRoutineField = AccessTools.Field(typeof(Character), "_warpRoutine");
            private static readonly WarpStatusLock StatusLock = new WarpStatusLock(typeof(Character));
            private static readonly MethodInfo SetWarpingMethod = AccessTools.PropertySetter(typeof(Character), "warping");
            private readonly Character character;
            private readonly PlayerSnapshot snapshot;
            private readonly Func<bool> requestIsCurrent;
            private readonly PhotonView view;
            private readonly byte? selectedSlot;
            private Coroutine ownedWarp;
            private bool warpCompleted;
            private bool equipmentStarted;
            /// <summary>
            /// Enabled flags of the ragdoll colliders taken just before the warp, put back only if
            /// the warp is abandoned.
            /// </summary>
            private readonly List<KeyValuePair<Collider, bool>> collisionBeforeWarp = new List<KeyValuePair<Collider, bool>>();

            internal UnityPlayerLoadTarget(Character character, PlayerSnapshot snapshot, Func<bool> requestIsCurrent)
            {
                this.character = character;
                this.snapshot = snapshot;
                this.requestIsCurrent = requestIsCurrent;
                view = GetPhotonView(character);
                // Resolves the slot once: a saved held item is matched against the item IDs of the
                // current slot prefabs.
                selectedSlot = PlayerLoadRestoration.ResolveEquippedSlot(snapshot.inventory, character.player?.itemSlots?.Length ?? 0,
                    slot => character.player?.GetItemSlot(slot)?.prefab?.itemID);
                // A held id of ushort.MaxValue means nothing was held, so only a real item with no
                // matching slot causes this warning.
                if (snapshot.inventory != null && snapshot.inventory.heldItemId != ushort.MaxValue && !selectedSlot.HasValue)
                    Instance?.Logger.LogWarning($"Saved held item {snapshot.inventory.heldItemId} is absent from native equippable slots; restoring empty hands.");
            }
            /// <summary>
            /// Fails as soon as a reference is missing, the view is not ours, the request is
            /// superseded, or another warp has replaced the coroutine this target started.
            /// </summary>
            public bool IsAvailable => character != null && character.IsLocal && character.player != null &&
                character.data != null && character.refs?.ragdoll != null && character.refs.items != null &&
                (view == null || view.IsMine) && requestIsCurrent() &&
                (ownedWarp == null || WarpRoutineField.GetValue(character) == ownedWarp);
            public float Realtime => Time.realtimeSinceStartup;
            public bool IsWarping => character != null && character.warping;
            public bool WarpCompleted => warpCompleted;
            /// <summary>
            /// Counts as arrived when the character's center is within 0.75 m of the saved
            /// position.
            /// </summary>
            public bool IsAtDestination => character != null && Vector3.Distance(character.Center, snapshot.position.ToUnity()) <= 0.75f;
            public bool RequiresStableLanding => LandingSelection.NeedsSupport(snapshot.character);
            public bool IsLandingStable {
                get {
                    // Stable means available, grounded, at the destination, and every ragdoll part
                    // moving at most 1.5 m/s; speeds are compared squared against 2.25.
                    if (!IsAvailable || !character.data.isGrounded || !IsAtDestination) return false;
                    foreach (Bodypart part in character.refs.ragdoll.partList)
                        if (part != null && part.Rig != null && part.Rig.linearVelocity.sqrMagnitude > 1.5f * 1.5f) return false;
                    return true;
                }
            }
            /// <summary>
            /// With no saved slot, ready means empty hands. Otherwise EquipSavedSlot must have run
            /// and the right item must be held by this character. It must be in a valid scene and
            /// jointed to the right hand, and also to the left unless it is right-hand only.
            /// </summary>
            public bool IsEquipmentReady {
                get {
                    if (!IsAvailable) return false;
                    Item held = character.data.currentItem;
                    if (!selectedSlot.HasValue) return held == null;
                    if (!equipmentStarted || held == null || held.rig == null || held.holderCharacter != character ||
                        held.itemID != snapshot.inventory.heldItemId || !held.gameObject.scene.IsValid()) return false;
                    return HasItemJoint(BodypartType.Hand_R, held.rig) && (held.rightHandOnly || HasItemJoint(BodypartType.Hand_L, held.rig));
                }
            }
            private bool HasItemJoint(BodypartType part, Rigidbody itemRig)
            {
                // Looks for a FixedJoint on any body part of the given type whose connected body
                // is the item's rigidbody.
                foreach (Bodypart bodypart in character.refs.ragdoll.partList) {
                    if (bodypart == null || bodypart.partType != part || bodypart.Rig == null) continue;
                    foreach (FixedJoint joint in bodypart.Rig.GetComponents<FixedJoint>())
                        if (joint.connectedBody == itemRig) return true;
                }
                return false;
            }
            public void ClearHeldItem()
            {
                CharacterItems items = character.refs.items;
                Item held = character.data.currentItem;
                PhotonView heldView = held != null ? GetPhotonView(held) : null;
                // The held item is detached only when it looks broken: it has no rigidbody, is
                // outside a valid scene, or, in a room, has no usable view id (0).
                if (held != null && (held.rig == null || !held.gameObject.scene.IsValid() ||
                    (PhotonNetwork.InRoom && (heldView == null || heldView.ViewID == 0)))) items.UnAttachEquippedItem();
                items.currentSelectedSlot = Optionable<byte>.None;
                PhotonView itemsView = GetPhotonView(items);
                // Slot -1 clears the selection everywhere. When the items component has no view,
                // the RPC method is called locally instead.
                if (itemsView != null) itemsView.RPC("EquipSlotRpc", RpcTarget.All, -1, -1);
                else items.EquipSlotRpc(-1, -1);
            }
            public void ApplyLook()
            {
                character.transform.eulerAngles = snapshot.rotation.ToUnity();
                character.data.lookValues = snapshot.character.lookValues.ToUnity();
                // Look directions are recomputed through reflection so they match the restored
                // look values.
                RecalculateLookDirectionsMethod.Invoke(character, null);
            }
            public void BeginWarp()
            {
                // These reflected members are checked up front because Finish needs all of them to
                // cancel the warp.
                if (WarpRoutineField == null || !StatusLock.IsSupported || SetWarpingMethod == null)
                    throw new InvalidOperationException("The game's teleport cleanup API changed.");
                foreach (Collider collider in character.refs.ragdoll.GetComponentsInChildren<Collider>(true))
                    collisionBeforeWarp.Add(new KeyValuePair<Collider, bool>(collider, collider.enabled));
                // The handler is attached before the warp starts so a completion cannot be missed.
                // The coroutine is read right after the RPC to capture the warp this call began.
                character.WarpCompleted += OnWarpCompleted;
                character.WarpPlayerRPC(snapshot.position.ToUnity(), false);
                ownedWarp = (Coroutine)WarpRoutineField.GetValue(character);
            }
            private void OnWarpCompleted(Character source)
            {
                // Ignores completions from other characters and from a warp that replaced ours.
                if (source == character && ownedWarp != null && WarpRoutineField.GetValue(character) == ownedWarp)
                    warpCompleted = true;
            }
            public void RestoreLifeState()
            {
                CharacterSnapshot saved = snapshot.character;
                character.data.dead = saved.dead; character.data.passedOut = saved.passedOut;
                // The death timer is 1 when dead and 0 otherwise, and ragdoll collision is turned
                // off for a dead character. PushAll runs last, after every field is set.
                character.data.fullyPassedOut = saved.fullyPassedOut; character.data.deathTimer = saved.dead ? 1f : 0f;
                character.data.SetPetrify(PlayerRestoration.GetSavedPetrify(saved.statuses));
                character.refs.ragdoll.ToggleCollision(!saved.dead);
                ApplyCharacterStatuses(character, saved.statuses); character.SetExtraStamina(saved.extraStamina);
                character.data.currentStamina = saved.currentStamina; character.data.PushAll();
            }
            public void HaltMotion()
            {
                character.refs.ragdoll.HaltBodyVelocity(true); character.data.avarageVelocity = Vector3.zero;
                character.data.avarageLastFrameVelocity = Vector3.zero; character.data.fallSeconds = 0f;
                Item held = character.data.currentItem;
                // Only a non-kinematic item rigidbody has its velocities cleared.
                if (held != null && held.rig != null && !held.rig.isKinematic) { held.rig.linearVelocity = Vector3.zero; held.rig.angularVelocity = Vector3.zero; }
            }
            public void EquipSavedSlot()
            {
                if (!selectedSlot.HasValue) return;
                character.refs.items.EquipSlot(Optionable<byte>.Some(selectedSlot.Value));
                // Switching is locked for 5 seconds, and equipmentStarted is what lets
                // IsEquipmentReady pass.
                character.refs.items.LockFromSwitching(5f); equipmentStarted = true;
            }
            /// <summary>
            /// Always unsubscribes. After a failure, and only while our own warp is still running,
            /// it stops that coroutine and clears warping through the reflected setter. It then
            /// releases the status lock, restores the recorded collider states and halts motion. A
            /// successful run is left as it is.
            /// </summary>
            public void Finish(bool succeeded)
            {
                if (character == null) return;
                character.WarpCompleted -= OnWarpCompleted;
                if (equipmentStarted && character.refs?.items != null) character.refs.items.lastEquippedSlotTime = Time.time;
                if (!succeeded && ownedWarp != null && character.warping && WarpRoutineField.GetValue(character) == ownedWarp) {
                    character.StopCoroutine(ownedWarp); SetWarpingMethod.Invoke(character, new object[] { false });
                    StatusLock.Release(character);
                    foreach (KeyValuePair<Collider, bool> original in collisionBeforeWarp)
                        if (original.Key != null) original.Key.enabled = original.Value;
                    if (character.refs?.ragdoll != null) HaltMotion();
                }
            }
        }

        private sealed class SavedMapLoader : ISavedMapLoader
        {
            private MapBundleService.MapBundleData bundle;
            public float Realtime => Time.realtimeSinceStartup;
            public bool CanLoad(string sceneName) => Application.CanStreamedLevelBeLoaded(sceneName);
            /// <summary>
            /// Loading lasts while the most recently requested bundle reports Loading.
            /// </summary>
            public bool IsLoading => bundle != null && bundle.Loading;
            public bool BeginBundleLoad(int levelNumber)
            {
                MapBundleService service = GameHandler.GetService<MapBundleService>();
                // Returns false when the service is absent or no bundle is returned for the
                // nearest level.
                bundle = service?.LoadBundlesNearestIndex(levelNumber, false);
                return bundle != null;
            }
        }
    }

    /// <summary>
    /// One luggage record, used both for saved entries and for live candidates; FindMatches treats
    /// a viewId above 0 as a network view.
    /// </summary>
    [Serializable]
    internal sealed class LuggageRestoreState
    {
        public int viewId;
        public string type;
        public string name;
        public string path;
        public Vector3Snapshot position;
        public bool open;
        public bool activated;
        public bool spent;
        public bool revivedPlayers;
    }

    internal static class LuggageRestoration
    {
        /// <summary>
        /// A 20 m radius, kept squared (400) so distances need no square root.
        /// </summary>
        internal const float MaxMatchDistanceSquared = 20f * 20f; // squared meters
        internal static void Apply(ILuggageRestoreTarget target, LuggageRestoreState state)
        {
            // Opening in progress is cancelled first. Spawn history is cleared only for closed
            // luggage, and open luggage is removed from the available list.
            target.CancelOpening();
            if (!state.open) target.ResetSpawnHistory();
            target.SetOpen(state.open);
            target.SetVisual(state.open);
            target.SetAvailable(!state.open);
            target.SetActivatedObject(state.activated);
            target.SetRevivalState(state.spent, state.revivedPlayers);
        }
        /// <summary>
        /// Candidates must share the saved type and name when those are set (ignoring case) and lie
        /// within 20 m. A path match scores 1 and outranks distance. Example: saved at the origin,
        /// A at (3,4,0) with no path match (25) and B at (10,0,0) with a path match (100): B wins.
        /// Equal-score distances within 0.0001 count as a tie and return -1, unless a strictly
        /// closer candidate comes later.
        /// </summary>
        internal static int FindMatch(LuggageRestoreState saved, IList<LuggageRestoreState> candidates)
        {
            // A missing or non-finite saved position cannot be matched.
            if (saved?.position == null || !IsFinite(saved.position)) return -1;
            int best = -1, bestScore = -1; float bestDistance = MaxMatchDistanceSquared; bool tied = false;
            for (int index = 0; index < candidates.Count; index++) {
                LuggageRestoreState candidate = candidates[index];
                if (candidate?.position == null || !IsFinite(candidate.position)) continue;
                if (!string.IsNullOrEmpty(saved.type) && !Same(saved.type, candidate.type)) continue;
                if (!string.IsNullOrEmpty(saved.name) && !Same(saved.name, candidate.name)) continue;
                float dx = saved.position.x - candidate.position.x, dy = saved.position.y - candidate.position.y, dz = saved.position.z - candidate.position.z;
                float distance = dx * dx + dy * dy + dz * dz;
                if (distance > MaxMatchDistanceSquared) continue;
                int score = !string.IsNullOrEmpty(saved.path) && Same(saved.path, candidate.path) ? 1 : 0;
                if (score < bestScore) continue;
                if (score > bestScore || distance < bestDistance - 0.0001f) { best = index; bestScore = score; bestDistance = distance; tied = false; }
                else if (Math.Abs(distance - bestDistance) <= 0.0001f) tied = true;
            }
            return tied ? -1 : best;
        }
        internal static int[] FindMatches(IList<LuggageRestoreState> saved, IList<LuggageRestoreState> candidates, bool requireNetworkView)
        {
            // Matching is greedy in saved order. A matched candidate is removed so two saved
            // entries never share one, and the original list maps positions back to input indexes.
            List<LuggageRestoreState> available = new List<LuggageRestoreState>(candidates);
            List<int> original = new List<int>(); for (int i = 0; i < candidates.Count; i++) original.Add(i);
            int[] matches = new int[saved.Count];
            for (int i = 0; i < saved.Count; i++) {
                int match = FindMatch(saved[i], available); matches[i] = -1;
                // If the network-view rule rejects a match, that entry gets -1 and the candidate
                // stays available for later entries.
                if (match >= 0 && (!requireNetworkView || available[match].viewId > 0)) { matches[i] = original[match]; available.RemoveAt(match); original.RemoveAt(match); }
            }
            return matches;
        }
        /// <summary>
        /// Null or any NaN or infinite coordinate is not finite.
        /// </summary>
        internal static bool IsFinite(Vector3Snapshot position) =>
            position != null && !float.IsNaN(position.x) && !float.IsInfinity(position.x) &&
            !float.IsNaN(position.y) && !float.IsInfinity(position.y) &&
            !float.IsNaN(position.z) && !float.IsInfinity(position.z);
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    // Newest map revision wins for each luggage network view, within one room's host.
    internal sealed class LuggageRevisions
    {
        /// <summary>
        /// Newest revision accepted for each view id.
        /// </summary>
        private readonly Dictionary<int, long> revisions = new Dictionary<int, long>();
        /// <summary>
        /// The host actor, scene and room that the stored revisions belong to.
        /// </summary>
        private int host; private string scene; private Room room;
        internal void Receive(int actor, string sceneName, long revision, IEnumerable<LuggageRestoreState> states)
        {
            // A change of host, scene or room drops every stored revision.
            if (host != actor || scene != sceneName || room != PhotonNetwork.CurrentRoom) { revisions.Clear(); host = actor; scene = sceneName; room = PhotonNetwork.CurrentRoom; }
            foreach (LuggageRestoreState state in states) {
                long current;
                // Keeps the maximum: receiving 5 and then 3 for one view leaves 5.
                if (!revisions.TryGetValue(state.viewId, out current) || revision > current) revisions[state.viewId] = revision;
            }
        }
        internal bool IsCurrent(int actor, string sceneName, long revision, int viewId)
        {
            // True only for the same host, scene and room and an exact revision match, so a state
            // carrying 3 after 5 was recorded counts as stale.
            long current; return host == actor && scene == sceneName && room == PhotonNetwork.CurrentRoom && revisions.TryGetValue(viewId, out current) && current == revision;
        }
    }
}
