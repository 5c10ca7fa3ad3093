/*
 * Runs the host side of loading a save. It reads and checks the save envelope, may reload the
 * saved map with its seed and ascent, and waits until saved players resolve to live, initialized
 * characters. It then moves the map to the saved segment, restores world luggage, and finally
 * restores each player's life state, inventory and character data. Sub-steps are enumerators
 * stepped by hand inside one coroutine, so their waits run in sequence and an exception from any
 * of them ends the whole load. lastSceneLoadSucceeded carries the scene-load result back, and the
 * two restore-warning collections feed the final partial-load summary.
 */
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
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
using Zorro.Core.Serizalization;

namespace PEAKSaveManager
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Stops early, before touching the game, on an unreadable save, an empty player list or a
        /// non-host in a room. Later incompatibilities throw instead, which ends the coroutine with
        /// the exception. Players are resolved through FindPlayer against the whole snapshot list
        /// in three passes: once to wait for readiness, once for the owner-side pass and once for
        /// the apply pass.
        /// </summary>
        private IEnumerator LoadSaveRoutineCore(string fullPath)
        {
            Logger.LogInfo($"Load requested from '{fullPath}'.");

            SaveEnvelope envelope;
            string error;
            if (!TryReadSaveEnvelope(fullPath, out envelope, out error))
            {
                SetStatus($"Incompatible save: {error}", Color.yellow, 6f);
                yield break;
            }

            if (envelope.players.Count == 0)
            {
                SetStatus("Save file has no player snapshots.", Color.yellow, 6f);
                yield break;
            }

            // Outside a room, as in offline play, anyone may load. Inside a room only the master
            // client continues, since ApplyPlayerSnapshotRoutine and SyncLuggageClientsRoutine
            // both throw for a non-host in a room.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                SetStatus("Only host can load shared saves.", Color.yellow, 4f);
                yield break;
            }

            // targetScene may be empty when the metadata names no map. That is only tolerated when
            // SaveNeedsNonAirportScene reports no run scene is needed; in that case loading goes
            // on in whatever scene is open.
            var targetScene = ResolveTargetScene(envelope.metadata);
            var saveNeedsRunScene = SaveNeedsNonAirportScene(envelope.metadata);
            if (string.IsNullOrWhiteSpace(targetScene) && saveNeedsRunScene)
            {
                throw new InvalidOperationException("The save does not identify a map. Loading into the current map is disabled.");
            }
            // Refuses the reverse mismatch, where the save was written outside a run scene but a
            // run scene is active now. An empty saved scene name skips this check.
            if (!string.IsNullOrWhiteSpace(envelope.metadata.sceneName) && !IsRunScene(envelope.metadata.sceneName) && IsRunScene(SceneManager.GetActiveScene().name))
            {
                throw new InvalidOperationException("The save was made in the Airport; load it from the Airport.");
            }
            
            // Prepare is stepped by hand and its yielded values are passed through, so any waits
            // it asks for happen inside this coroutine before the scene decision below.
            if (!string.IsNullOrWhiteSpace(targetScene))
            {
                Logger.LogInfo($"Preparing saved map '{targetScene}' and its resource bundle.");
                var prepareMap = SavedMapRestoration.Prepare(targetScene, new SavedMapLoader());
                while (prepareMap.MoveNext())
                {
                    yield return prepareMap.Current;
                }
            }

            // The open level is loaded again when it was generated from another seed, or has moved on from a saved Beach,
            // which is not jumped back to.
            var mustLoadScene = !string.IsNullOrEmpty(targetScene) &&
                                (!string.Equals(SceneManager.GetActiveScene().name, targetScene, StringComparison.OrdinalIgnoreCase) ||
                                 (envelope.metadata.levelSeed != 0 && FindFirstObjectByType<LevelGeneration>()?.seed != envelope.metadata.levelSeed) ||
                                 (ClampSegment(envelope.metadata.currentSegment) == Segment.Beach && MapHandler.Exists &&
                                  FindFirstObjectByType<MapHandler>()?.GetCurrentSegment() != Segment.Beach));

            // A seed of zero is treated as no seed. The pending seed is set or cleared before
            // LoadSceneRoutine runs, so a seed left over from an earlier load is not carried into
            // this one.
            if (envelope.metadata.levelSeed != 0)
            {
                SetPendingSeedForLoad(envelope.metadata.levelSeed);
                Logger.LogInfo($"Queued seed {PendingSeedForLoad.Value} for next level generation");
            }
            else
            {
                ClearPendingSeedForLoad();
            }
            
            // Load the saved map before waiting for players. Scene changes can
            // despawn characters.
            if (mustLoadScene)
            {
                // LoadSceneRoutine reports through lastSceneLoadSucceeded, because a coroutine
                // cannot return a value. The flag is reset at the start of that routine, so a
                // stale true from an earlier load cannot pass this check.
                yield return StartCoroutine(LoadSceneRoutine(targetScene, envelope.metadata.ascent));
                if (!lastSceneLoadSucceeded)
                {
                    SetStatus($"Failed to load scene '{targetScene}'.", Color.red, 6f);
                    yield break;
                }
            }
            else
            {
                // Without a reload the ascent is applied here; on the reload path LoadSceneRoutine
                // sets it instead.
                Ascents.currentAscent = envelope.metadata.ascent;
            }

            // Example: four saved players and a host in a room of three give a target of three and
            // a 45 second wait. A single-player save waits at most 20 seconds.
            var desiredMatchedPlayers = GetDesiredMatchedPlayerCount(envelope.players);
            var matchTimeoutSeconds = desiredMatchedPlayers > 1 ? 45f : 20f;
            yield return StartCoroutine(WaitForPlayersRoutine(envelope.players, desiredMatchedPlayers, matchTimeoutSeconds));

            // Recounted because WaitForPlayersRoutine may have stopped on its timeout rather than
            // on reaching the target, and it reports nothing back itself.
            var matchedPlayers = CountMatchedPlayers(envelope.players);
            if (matchedPlayers <= 0)
            {
                // Diagnostic pass only. For each snapshot it logs the FindPlayer reason if there
                // is one, otherwise the first readiness problem of the resolved player. It then
                // gives up without changing anything.
                foreach (var snapshot in envelope.players)
                {
                    var player = FindPlayer(snapshot, envelope.players, out var skipReason);
                    LogSkippedPlayer(snapshot, skipReason ?? GetPlayerRestoreReadinessIssue(player));
                }
                
                SetStatus("No ready, uniquely matched players were found. See log for details.", Color.yellow, 7f);
                yield break;
            }

            // A partial match is not fatal. Unmatched snapshots are skipped in the apply pass and
            // show up in the partial-load summary.
            if (matchedPlayers < desiredMatchedPlayers)
            {
                Logger.LogWarning($"Continuing load with {matchedPlayers}/{desiredMatchedPlayers} currently matched players ({CountSavedPlayers(envelope.players)} saved).");
            }

            // A save that needs a run scene cannot be restored without a map handler, because the
            // segment and biome checks below depend on it.
            if (saveNeedsRunScene && !MapHandler.Exists)
            {
                throw new InvalidOperationException("The saved map has no initialized map handler.");
            }

            if (MapHandler.Exists)
            {
                // The saved segment is clamped, then checked against the live segment array before
                // its biome is compared with the save. A saved segment beyond this map's segments,
                // or a biome mismatch reported by ValidateBiome, throws and stops the load.
                var targetSegment = ClampSegment(envelope.metadata.currentSegment);
                var mapHandler = FindFirstObjectByType<MapHandler>();
                if (mapHandler == null || mapHandler.segments == null || (int)targetSegment >= mapHandler.segments.Length)
                {
                    throw new InvalidOperationException("The saved map segment is unavailable in this game version.");
                }
                SavedMapRestoration.ValidateBiome(
                    envelope.metadata,
                    MapHandler.GetBiomeForSegment((int)targetSegment).ToString());
                var current = mapHandler != null ? mapHandler.GetCurrentSegment() : Segment.Beach;
                // Beach is never jumped to; a Beach save whose map had moved past Beach was
                // already reloaded above. Otherwise the jump only happens when the map sits on a
                // different segment, and it is followed by a 0.75 second pause in scaled time.
                if (targetSegment != Segment.Beach && targetSegment != current)
                {
                    MapHandler.JumpToSegment(targetSegment);
                    yield return new WaitForSeconds(0.75f);
                }
            }

            // First per-player pass. Every ready player gets the owner-side routine with no
            // snapshot, before luggage and world state are restored. Players that are not ready
            // are skipped silently here and reported in the final pass.
            foreach (var snapshot in envelope.players)
            {
                var player = FindPlayer(snapshot, envelope.players, out _);
                if (!IsPlayerReadyForRestore(player))
                {
                    continue;
                }

                var ownerRestore = RestoreOnPlayerOwnerRoutine(player.character, null);
                // Disposing the sub-routine runs its pending finally blocks if this loop is left
                // before the sub-routine finishes. A using statement accepts the null that the
                // cast gives for a non-disposable enumerator.
                using (ownerRestore as IDisposable)
                {
                    while (ownerRestore.MoveNext())
                    {
                        yield return ownerRestore.Current;
                    }
                }
            }

            // Asks every other client to answer a world-probe within five seconds. A client
            // without a compatible luggage handler, or a timeout, throws and ends the load before
            // any luggage is restored. Offline it finishes at once.
            var worldProbe = SyncLuggageClientsRoutine("world-probe", "");
            using (worldProbe as IDisposable)
            {
                while (worldProbe.MoveNext())
                {
                    yield return worldProbe.Current;
                }
            }

            var worldRestore = RestoreWorldInteractablesRoutine(envelope);
            using (worldRestore as IDisposable)
            {
                while (worldRestore.MoveNext())
                {
                    yield return worldRestore.Current;
                }
            }

            // Final pass. restoredPlayers stops two snapshots that resolve to the same live Player
            // from both being applied; the second is logged and counted as not applied. Example:
            // three snapshots, two of which resolve to one player, restore two players and produce
            // a 2/3 partial status.
            var appliedCount = 0;
            var restoredPlayers = new HashSet<Player>();
            foreach (var snapshot in envelope.players)
            {
                var player = FindPlayer(snapshot, envelope.players, out var matchWarning);
                if (player == null || !IsPlayerReadyForRestore(player))
                {
                    LogSkippedPlayer(snapshot, matchWarning ?? GetPlayerRestoreReadinessIssue(player));
                    continue;
                }

                if (!restoredPlayers.Add(player))
                {
                    Logger.LogWarning($"Skipped duplicate snapshot for '{snapshot.playerName}': this player was already restored.");
                    continue;
                }

                // Applying may throw, for example on the host check, a failed life transition or a
                // bad backpack, and that ends the whole load. Players applied before then keep
                // their restored state.
                var playerRestore = ApplyPlayerSnapshotRoutine(player, snapshot);
                using (playerRestore as IDisposable)
                {
                    while (playerRestore.MoveNext())
                    {
                        yield return playerRestore.Current;
                    }
                }
                appliedCount++;
            }

            // Run metadata is restored only when at least one player was applied; a zero count
            // leaves it untouched.
            if (appliedCount <= 0)
            {
                SetStatus("Load finished but no players were restored.", Color.yellow, 6f);
            }
            else
            {
                RestoreRunMetadata(envelope.metadata);
                // The load counts as partial when any snapshot was not applied, any luggage state
                // went unmatched, or any player was moved to a nearby landing spot. Both warning
                // collections are instance fields filled by the luggage and landing code.
                if (appliedCount < envelope.players.Count || worldRestoreWarnings.Count > 0 || landingRestoreWarnings.Count > 0)
                {
                    // Luggage skips appear as a count and landing corrections as their joined
                    // messages, giving for example " Skipped 2 unmatched luggage states. Ann:
                    // stable landing offset 1.5m."
                    var skippedSummary = worldRestoreWarnings.Count > 0
                        ? $" Skipped {worldRestoreWarnings.Count} unmatched luggage states."
                        : "";
                    if (landingRestoreWarnings.Count > 0)
                    {
                        skippedSummary += " " + string.Join("; ", landingRestoreWarnings) + ".";
                    }

                    Logger.LogWarning($"Load partially restored '{fullPath}' ({appliedCount}/{envelope.players.Count} players).{skippedSummary} See skipped-state reasons above.");
                    SetStatus($"Partial load: restored {appliedCount}/{envelope.players.Count} saved players.{skippedSummary} See log.", Color.yellow, 9f);
                }
                else
                {
                    Logger.LogInfo($"Load succeeded for '{fullPath}' ({appliedCount}/{envelope.players.Count} players).");
                    SetStatus($"Loaded save successfully ({appliedCount}/{envelope.players.Count} players).", Color.green, 4f);
                }
            }
        }

        /// <summary>
        /// Loads sceneName through the game's loading screen when its handler is available,
        /// otherwise through SceneManager. It then waits up to 45 seconds of unscaled time for the
        /// active scene to carry that name, ignoring case. On the loading-screen path it also waits
        /// for LoadingScreenHandler.loading to clear. Success is reported only through
        /// lastSceneLoadSucceeded.
        /// </summary>
        private IEnumerator LoadSceneRoutine(string sceneName, int ascent)
        {
            // Reset first, so every exit except the success branch leaves the flag false.
            lastSceneLoadSucceeded = false;
            Ascents.currentAscent = ascent;
            try
            {
                // A failure to mark the scene switch is only logged, and the load still goes
                // ahead.
                GameHandler.AddStatus<SceneSwitchingStatus>(new SceneSwitchingStatus());
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Could not set scene switching status: {exception.Message}");
            }

            var usedLoadingScreen = false;
            try
            {
                var loadingScreenHandler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
                if (loadingScreenHandler != null)
                {
                    // Handing the load to the loading screen means completion is judged later by
                    // LoadingScreenHandler.loading rather than by an async operation.
                    loadingScreenHandler.Load(LoadingScreen.LoadingScreenType.Plane, null, new[]
                    {
                        loadingScreenHandler.LoadSceneProcess(sceneName, true, true, 0.5f)
                    });
                    usedLoadingScreen = true;
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"LoadingScreenHandler load failed, using fallback load: {exception.Message}");
            }

            // Fallback path. It waits up to 45 seconds of unscaled time for the async load, then
            // falls through to the common wait below either way, so the total can reach about 90
            // seconds. A load that cannot start exits with the flag still false.
            if (!usedLoadingScreen)
            {
                var operation = SceneManager.LoadSceneAsync(sceneName);
                if (operation == null)
                {
                    Logger.LogError($"Could not start fallback scene load for '{sceneName}'.");
                    yield break;
                }

                var fallbackTimeout = 45f;
                while (!operation.isDone && fallbackTimeout > 0f)
                {
                    fallbackTimeout -= Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            // Unscaled time keeps both timeouts running even if the game's time scale is zero
            // during the transition.
            var timeout = 45f;
            while (timeout > 0f)
            {
                var isSceneLoaded = string.Equals(
                    SceneManager.GetActiveScene().name,
                    sceneName,
                    StringComparison.OrdinalIgnoreCase);
                var loadCompleted = !usedLoadingScreen || !LoadingScreenHandler.loading;

                if (isSceneLoaded && loadCompleted)
                {
                    lastSceneLoadSucceeded = true;
                    yield break;
                }

                timeout -= Time.unscaledDeltaTime;
                yield return null;
            }

            Logger.LogWarning($"Timed out waiting for scene '{sceneName}' to finish loading.");
        }

        /// <summary>
        /// Counts distinct live players that both resolve from a snapshot and pass every readiness
        /// check. Example: three snapshots, two resolving to the same ready player and one to
        /// nobody, give 1.
        /// </summary>
        private int CountMatchedPlayers(List<PlayerSnapshot> players)
        {
            if (players == null || players.Count == 0)
            {
                return 0;
            }

            var matchedPlayers = new HashSet<Player>();
            for (var i = 0; i < players.Count; i++)
            {
                var player = FindPlayer(players[i], players, out _);
                if (IsPlayerReadyForRestore(player))
                {
                    matchedPlayers.Add(player);
                }
            }

            return matchedPlayers.Count;
        }

        /// <summary>
        /// Null-safe on the snapshot, so unmatched or missing entries can still be logged; a null
        /// snapshot prints an empty name and actor.
        /// </summary>
        private void LogSkippedPlayer(PlayerSnapshot snapshot, string reason)
        {
            Logger.LogWarning($"Skipped saved player '{snapshot?.playerName}' (saved actor: {snapshot?.actorNumber}): {reason}.");
        }

        private static bool IsPlayerReadyForRestore(Player player)
        {
            return GetPlayerRestoreReadinessIssue(player) == null;
        }

        /// <summary>
        /// Runs its checks in order and returns the first failure as text; null means ready. The
        /// last check compares the owner of the player's view with the owner of the character's
        /// view, so a character owned by a different actor than its player is not ready.
        /// </summary>
        private static string GetPlayerRestoreReadinessIssue(Player player)
        {
            if (player == null)
            {
                return "player is not available";
            }

            var character = player.character;
            if (character == null)
            {
                return "matched player is connected but their character has not spawned";
            }

            if (!character.IsRegisteredToPlayer || !character.IsInitialized)
            {
                return "matched character is not registered/initialized yet";
            }

            if (character.warping)
            {
                return "matched character still has a native warp in progress";
            }

            if (character.data == null || character.refs == null || character.refs.ragdoll == null ||
                character.refs.afflictions == null || character.refs.items == null)
            {
                return "matched character is missing required life/inventory components";
            }

            var playerView = GetPhotonView(player);
            var characterView = GetPhotonView(character);
            if (playerView == null || characterView == null || playerView.Owner == null || characterView.Owner == null ||
                playerView.Owner.ActorNumber != characterView.Owner.ActorNumber)
            {
                return "matched player and character network owners do not agree";
            }

            return null;
        }

        /// <summary>
        /// Null entries are not counted, and a null or empty list gives 0.
        /// </summary>
        private int CountSavedPlayers(List<PlayerSnapshot> players)
        {
            if (players == null || players.Count == 0)
            {
                return 0;
            }

            return players.Count(snapshot => snapshot != null);
        }

        /// <summary>
        /// Gives how many matched players to wait for. That is 0 or 1 when at most one is saved,
        /// and 1 offline, as a non-host, or when the room holds at most one player. Otherwise it is
        /// the smaller of the saved and live room counts; five saved with three in the room gives
        /// 3.
        /// </summary>
        private int GetDesiredMatchedPlayerCount(List<PlayerSnapshot> players)
        {
            var savedCount = CountSavedPlayers(players);
            if (savedCount <= 1)
            {
                return savedCount;
            }

            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return 1;
            }

            var liveCount = CountCurrentRoomPlayers();
            if (liveCount <= 1)
            {
                return 1;
            }

            return Math.Min(savedCount, liveCount);
        }

        /// <summary>
        /// Counts non-null entries in the room's player dictionary, which includes this client.
        /// Gives 0 when there is no room or player table.
        /// </summary>
        private int CountCurrentRoomPlayers()
        {
            if (PhotonNetwork.CurrentRoom?.Players == null)
            {
                return 0;
            }

            return PhotonNetwork.CurrentRoom.Players.Count(pair => pair.Value != null);
        }

        /// <summary>
        /// Polls every 0.1 seconds of real time until the matched count reaches desiredMatches or
        /// the timeout runs out, logging only when the count improves. The timeout drops by a fixed
        /// 0.1 per poll, so a 45 second limit allows about 450 polls, and limits under one second
        /// are raised to one. It never fails; the caller recounts and decides.
        /// </summary>
        private IEnumerator WaitForPlayersRoutine(List<PlayerSnapshot> players, int desiredMatches, float timeoutSeconds)
        {
            if (desiredMatches <= 0)
            {
                yield break;
            }

            var timeout = Mathf.Max(1f, timeoutSeconds);
            var bestMatched = 0;

            while (timeout > 0f)
            {
                var matchedCount = CountMatchedPlayers(players);
                if (matchedCount > bestMatched)
                {
                    bestMatched = matchedCount;
                    Logger.LogInfo($"Ready player match progress: {matchedCount}/{desiredMatches}.");
                }

                if (matchedCount >= desiredMatches)
                {
                    yield break;
                }

                timeout -= 0.1f;
                yield return new WaitForSecondsRealtime(0.1f);
            }

            Logger.LogWarning($"Timed out waiting for initialized, uniquely matched player characters ({CountMatchedPlayers(players)}/{desiredMatches} ready).");
        }

        /// <summary>
        /// Host-only apply of one snapshot. ApplyBeforeWarp receives four callbacks and decides how
        /// to use them: an RPC sender that checks the native life transition, a life-flag sync,
        /// inventory application and character-data application. Afterwards the player's owner is
        /// asked to restore the snapshot through RestoreOnPlayerOwnerRoutine.
        /// </summary>
        private IEnumerator ApplyPlayerSnapshotRoutine(Player player, PlayerSnapshot snapshot)
        {
            if (!IsPlayerReadyForRestore(player))
            {
                throw new InvalidOperationException($"Cannot restore '{snapshot?.playerName}': player character is not ready.");
            }

            var character = player.character;
            var lifeView = GetPhotonView(character);
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                throw new InvalidOperationException("Only the host can restore player life state.");
            }

            PlayerRestoration.ApplyBeforeWarp(
                snapshot.character,
                (rpc, arguments) =>
                {
                    // RpcTarget.All also runs the RPC on this client immediately, so the host's
                    // character data can be checked right after the call. A dead snapshot needs
                    // dead, passedOut and fullyPassedOut all true. A living one needs all three
                    // false plus zero deathTimer and fallSeconds; anything else throws before
                    // inventory is touched.
                    lifeView.RPC(rpc, RpcTarget.All, arguments);
                    var expected = snapshot.character.dead;
                    if (character.data.dead != expected || character.data.passedOut != expected || character.data.fullyPassedOut != expected ||
                        (!expected && (character.data.deathTimer != 0f || character.data.fallSeconds != 0f)))
                    {
                        throw new InvalidOperationException(
                            $"Native life transition failed for '{snapshot.playerName}' on the host. Inventory was not restored.");
                    }
                },
                () => RestoreSavedLifeFlags(character, snapshot.character),
                () => ApplyInventory(player, character, snapshot.inventory),
                () => ApplyCharacterSnapshot(character, snapshot.character));

            var restore = RestoreOnPlayerOwnerRoutine(character, snapshot);
            using (restore as IDisposable)
            {
                while (restore.MoveNext())
                {
                    yield return restore.Current;
                }
            }
        }

        /// <summary>
        /// Writes the saved movement, life and stamina values straight into the local character
        /// data, with extra stamina going through SetExtraStamina. Statuses and checkpoint flags
        /// are applied after that. A null character or snapshot leaves everything unchanged.
        /// </summary>
        private void ApplyCharacterSnapshot(Character character, CharacterSnapshot snapshot)
        {
            if (character == null || snapshot == null)
            {
                return;
            }

            character.data.dead = snapshot.dead;
            character.data.passedOut = snapshot.passedOut;
            character.data.fullyPassedOut = snapshot.fullyPassedOut;
            character.data.isGrounded = snapshot.isGrounded;
            character.data.isClimbing = snapshot.isClimbing;
            character.data.isRopeClimbing = snapshot.isRopeClimbing;
            character.data.isVineClimbing = snapshot.isVineClimbing;
            character.data.isSprinting = snapshot.isSprinting;
            character.data.currentStamina = snapshot.currentStamina;
            character.SetExtraStamina(snapshot.extraStamina);
            character.data.sinceGrounded = snapshot.sinceGrounded;
            ApplyCharacterStatuses(character, snapshot.statuses);
            ApplyCharacterCheckpointFlags(character, snapshot.checkpointFlagPaths);
        }

        /// <summary>
        /// Sends RPC_SyncOnJoin to everyone with the saved passedOut, fullyPassedOut, dead and
        /// petrify values. Every other argument is read from the character's current data, so only
        /// those saved values change. The arguments are positional and must follow the RPC's
        /// parameter order.
        /// </summary>
        private static void RestoreSavedLifeFlags(Character character, CharacterSnapshot snapshot)
        {
            var data = character.data;
            var view = GetPhotonView(character);

            view.RPC("RPC_SyncOnJoin", RpcTarget.All,
                snapshot.passedOut, snapshot.fullyPassedOut, snapshot.dead, data.isSprinting,
                data.currentItem != null ? GetPhotonView(data.currentItem) : null,
                data.isJumping, data.isClimbing, data.isRopeClimbing, data.isVineClimbing,
                data.vinePercent, data.ropePercent, data.isCrouching, data.isReaching,
                data.heldVine != null ? GetPhotonView(data.heldVine) : null,
                data.heldRope != null ? GetPhotonView(data.heldRope) : null,
                data.badgeStatus, data.cannibalismPermitted, data.isSkeleton,
                PlayerRestoration.GetSavedPetrify(snapshot.statuses));
        }

        /// <summary>
        /// On the owning client it clears all statuses, sets each saved status whose name parses
        /// (ignoring case) with negative amounts raised to 0, and pushes once at the end. Unknown
        /// names, SkippedSavedStatuses and Slippery are dropped, and an empty list still clears and
        /// pushes, leaving no statuses. When another client owns the character's view, the remote
        /// RPC path is used instead.
        /// </summary>
        private static void ApplyCharacterStatuses(Character character, List<CharacterStatusSnapshot> statusSnapshots)
        {
            if (character == null || character.refs == null || character.refs.afflictions == null)
            {
                return;
            }

            var afflictions = character.refs.afflictions;
            var characterView = GetPhotonView(character);
            if (characterView != null && !characterView.IsMine)
            {
                RestoreRemoteCharacterStatuses(character, statusSnapshots);
                return;
            }

            afflictions.ClearAllStatus(false, true);

            if (statusSnapshots == null || statusSnapshots.Count == 0)
            {
                afflictions.PushStatuses(null);
                return;
            }

            for (var i = 0; i < statusSnapshots.Count; i++)
            {
                var statusSnapshot = statusSnapshots[i];
                if (statusSnapshot == null || string.IsNullOrWhiteSpace(statusSnapshot.statusType))
                {
                    continue;
                }
                if (!Enum.TryParse<CharacterAfflictions.STATUSTYPE>(statusSnapshot.statusType, true, out var statusType))
                {
                    continue;
                }
                if (SkippedSavedStatuses.Contains(statusType))
                {
                    continue;
                }
                if (statusType == CharacterAfflictions.STATUSTYPE.Slippery)
                {
                    continue;
                }

                var statusAmount = Mathf.Max(0f, statusSnapshot.amount);
                afflictions.SetStatus(statusType, statusAmount, false);
            }

            afflictions.PushStatuses(null);
        }

        /// <summary>
        /// Builds three arrays indexed by status enum value: caps for restorable types, a flag for
        /// the seven damage-scaled types, and the saved amounts, where a repeated type keeps its
        /// last amount. BuildStatusReplay turns these and the ascent damage multiplier into a
        /// clearing array and a replay array. Both are sent to all clients as two RPCs, in that
        /// order.
        /// </summary>
        private static void RestoreRemoteCharacterStatuses(Character character, List<CharacterStatusSnapshot> statuses)
        {
            var count = CharacterAfflictions.NumStatusTypes;
            var caps = new float[count];
            var damageScaled = new bool[count];
            var amounts = new float[count];
            for (var i = 0; i < count; i++)
            {
                var statusType = (CharacterAfflictions.STATUSTYPE)i;
                if (IsRestorableRemoteStatus(statusType))
                {
                    caps[i] = character.refs.afflictions.GetStatusCap(statusType);
                }
                damageScaled[i] =
                    statusType == CharacterAfflictions.STATUSTYPE.Injury ||
                    statusType == CharacterAfflictions.STATUSTYPE.Curse ||
                    statusType == CharacterAfflictions.STATUSTYPE.Poison ||
                    statusType == CharacterAfflictions.STATUSTYPE.Spores ||
                    statusType == CharacterAfflictions.STATUSTYPE.Cold ||
                    statusType == CharacterAfflictions.STATUSTYPE.Hot ||
                    statusType == CharacterAfflictions.STATUSTYPE.Drowsy;
            }
            if (statuses != null)
            {
                foreach (var status in statuses)
                {
                    // Enum.TryParse also accepts numeric text. IsDefined drops numbers that name
                    // no member, such as "99", before they are used as an array index.
                    if (status == null ||
                        !Enum.TryParse(status.statusType, true, out CharacterAfflictions.STATUSTYPE statusType) ||
                        !Enum.IsDefined(typeof(CharacterAfflictions.STATUSTYPE), statusType) ||
                        !IsRestorableRemoteStatus(statusType))
                    {
                        continue;
                    }
                    amounts[(int)statusType] = Mathf.Max(0f, status.amount);
                }
            }

            PlayerRestoration.BuildStatusReplay(
                caps, damageScaled, amounts, Ascents.etcDamageMultiplier,
                out var clear, out var replay);
            var view = GetPhotonView(character);
            view.RPC("RPC_ApplyStatusesFromFloatArray", RpcTarget.All, new object[] { clear });
            view.RPC("RPC_ApplyStatusesFromFloatArray", RpcTarget.All, new object[] { replay });
        }

        /// <summary>
        /// These four types are left out of the remote replay for both caps and amounts.
        /// </summary>
        private static bool IsRestorableRemoteStatus(CharacterAfflictions.STATUSTYPE type)
        {
            return type != CharacterAfflictions.STATUSTYPE.Weight &&
                type != CharacterAfflictions.STATUSTYPE.Thorns &&
                type != CharacterAfflictions.STATUSTYPE.Crampon &&
                type != CharacterAfflictions.STATUSTYPE.Slippery;
        }

        /// <summary>
        /// Replaces the character's opened-checkpoint list, read through reflection, with the live
        /// CheckpointFlag objects whose transform paths match the saved ones, ignoring case. The
        /// list is cleared first, so an empty saved list leaves it empty. Paths that match nothing
        /// are skipped, and for a repeated path the first object found wins.
        /// </summary>
        private static void ApplyCharacterCheckpointFlags(Character character, List<string> checkpointFlagPaths)
        {
            if (character == null || character.data == null || CharacterDataCheckpointFlagsField == null)
            {
                return;
            }

            try
            {
                if (!(CharacterDataCheckpointFlagsField.GetValue(character.data) is IList openedCheckpoints))
                {
                    return;
                }

                openedCheckpoints.Clear();

                if (checkpointFlagPaths == null || checkpointFlagPaths.Count == 0)
                {
                    return;
                }

                var checkpoints = UnityEngine.Object.FindObjectsByType<CheckpointFlag>(FindObjectsSortMode.None);
                var checkpointByPath = new Dictionary<string, CheckpointFlag>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < checkpoints.Length; i++)
                {
                    var checkpoint = checkpoints[i];
                    if (checkpoint == null)
                    {
                        continue;
                    }

                    var path = BuildTransformPath(checkpoint.transform);
                    if (string.IsNullOrWhiteSpace(path) || checkpointByPath.ContainsKey(path))
                    {
                        continue;
                    }

                    checkpointByPath[path] = checkpoint;
                }

                for (var i = 0; i < checkpointFlagPaths.Count; i++)
                {
                    var path = checkpointFlagPaths[i];
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    if (!checkpointByPath.TryGetValue(path, out var checkpoint) || checkpoint == null)
                    {
                        continue;
                    }

                    openedCheckpoints.Add(checkpoint);
                }
            }
            catch
            {
                // Never let optional checkpoint restore interrupt core character restore.
            }
        }

        /// <summary>
        /// Reads the private selected-slot field by reflection. It gives -1 and false when the
        /// items component, the field or a present value is missing, or when reading throws.
        /// </summary>
        private static bool TryGetCharacterSelectedSlot(Character character, out int selectedSlot)
        {
            selectedSlot = -1;

            var items = character != null && character.refs != null ? character.refs.items : null;
            if (items == null || CharacterItemsCurrentSelectedSlotField == null)
            {
                return false;
            }

            try
            {
                if (TryReadOptionableByte(CharacterItemsCurrentSelectedSlotField.GetValue(items), out var value))
                {
                    selectedSlot = value;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Typed Optionable&lt;byte&gt; values are read directly; anything else goes through the
        /// reflected presence and value fields. When the presence field exists it must hold a
        /// boolean true. The value may be a byte or an int from 0 to 255, so 300, for example, is
        /// rejected.
        /// </summary>
        private static bool TryReadOptionableByte(object optionableValue, out byte value)
        {
            value = 0;
            if (optionableValue == null)
            {
                return false;
            }

            if (optionableValue is Optionable<byte> typed)
            {
                if (!typed.IsSome)
                {
                    return false;
                }

                value = typed.Value;
                return true;
            }

            try
            {
                if (OptionableByteHasValueField != null)
                {
                    var hasValue = OptionableByteHasValueField.GetValue(optionableValue);
                    if (!(hasValue is bool) || !(bool)hasValue)
                    {
                        return false;
                    }
                }

                if (OptionableByteValueField != null)
                {
                    var rawValue = OptionableByteValueField.GetValue(optionableValue);
                    if (rawValue is byte byteValue)
                    {
                        value = byteValue;
                        return true;
                    }

                    if (rawValue is int intValue && intValue >= 0 && intValue <= byte.MaxValue)
                    {
                        value = (byte)intValue;
                        return true;
                    }
                }
            }
            catch
            {
                // Fall through to reflection failure behavior.
            }

            return false;
        }

        /// <summary>
        /// Validation happens before any slot is emptied, so an unsupported backpack type or a
        /// missing backpack prefab throws with the inventory untouched. Every main slot, the
        /// temporary slot and the backpack slot are then emptied and refilled from the snapshot.
        /// The result is sent to all clients with SyncInventoryRPC.
        /// </summary>
        private void ApplyInventory(Player player, Character character, InventorySnapshot snapshot)
        {
            if (player == null || snapshot == null)
            {
                return;
            }
            Item backpackPrefab = null;
            BackpackSlot.BackpackType backpackType = BackpackSlot.BackpackType.None;
            if (snapshot.hasBackpack)
            {
                // A blank saved type falls back to "Backpack". The parsed type must be a defined
                // member other than None, and its name doubles as the item id.
                var requestedType = string.IsNullOrWhiteSpace(snapshot.backpackType)
                    ? "Backpack"
                    : snapshot.backpackType;
                if (player.backpackSlot == null ||
                    !Enum.TryParse(requestedType, true, out backpackType) ||
                    backpackType == BackpackSlot.BackpackType.None ||
                    !Enum.IsDefined(typeof(BackpackSlot.BackpackType), backpackType))
                {
                    throw new InvalidOperationException(
                        $"Cannot restore backpack: unsupported type '{requestedType}'. Inventory was not cleared.");
                }
                var backpackItemId = backpackType.ToString();
                if (!ItemDatabase.TryGetItem(backpackItemId, ref backpackPrefab) || backpackPrefab == null)
                {
                    throw new InvalidOperationException(
                        $"Cannot restore backpack: item prefab '{backpackItemId}' is unavailable. Inventory was not cleared.");
                }
            }

            if (player.itemSlots != null)
            {
                for (var i = 0; i < player.itemSlots.Length; i++)
                {
                    player.itemSlots[i].EmptyOut();
                }
            }

            if (player.tempFullSlot != null)
            {
                player.tempFullSlot.EmptyOut();
            }

            ClearBackpackSlot(player);

            // Only as many main slots as both sides have are filled. Five saved slots and three
            // live slots restore the first three and drop the rest.
            var mainSlotCount = player.itemSlots != null ? player.itemSlots.Length : 0;
            for (var i = 0; i < snapshot.mainSlots.Count && i < mainSlotCount; i++)
            {
                SetItemSlot(player.itemSlots[i], snapshot.mainSlots[i]);
            }

            SetItemSlot(player.tempFullSlot, snapshot.tempSlot);

            if (snapshot.hasBackpack && player.backpackSlot != null)
            {
                player.backpackSlot.backpackType = backpackType;
                var backpackData = CreateItemInstanceData();
                player.backpackSlot.SetItem(backpackPrefab, backpackData);
                // Saved backpack items go into their own slot index. Empty entries and ids missing
                // from the item database are skipped without error, and nothing is added when the
                // backpack data cannot be obtained.
                if (TryEnsureBackpackData(backpackData, out var backpack))
                {
                    var backpackSlotCount = backpack.itemSlots != null ? backpack.itemSlots.Length : 0;
                    for (var i = 0; i < snapshot.backpackSlots.Count && i < backpackSlotCount; i++)
                    {
                        var sourceSlot = snapshot.backpackSlots[i];
                        if (!sourceSlot.HasItem())
                        {
                            continue;
                        }

                        Item sourcePrefab = null;
                        if (ItemDatabase.TryGetItem(sourceSlot.itemId, ref sourcePrefab) && sourcePrefab != null)
                        {
                            backpack.AddItem(sourcePrefab, CreateItemInstanceData(sourceSlot), (byte)i);
                        }
                    }
                }
            }

            // The whole inventory is serialized once and sent to every client, this one included.
            if (player.itemSlots != null)
            {
                var syncData = IBinarySerializable.ToManagedArray<InventorySyncData>(
                    new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
                var playerView = GetPhotonView(player);
                if (playerView != null)
                {
                    playerView.RPC(
                        "SyncInventoryRPC",
                        RpcTarget.All,
                        syncData,
                        true);
                }
            }
        }

        /// <summary>
        /// Leaves the slot as it is, already emptied by ApplyInventory, when there is no item or
        /// the id is not in the item database.
        /// </summary>
        private static void SetItemSlot(ItemSlot slot, ItemSlotSnapshot snapshot)
        {
            if (slot == null || snapshot == null || !snapshot.HasItem())
            {
                return;
            }

            Item prefab = null;
            if (ItemDatabase.TryGetItem(snapshot.itemId, ref prefab) && prefab != null)
            {
                slot.SetItem(prefab, CreateItemInstanceData(snapshot));
            }
        }

        /// <summary>
        /// Each call makes a fresh GUID and registers the instance data with
        /// ItemInstanceDataHandler before it is attached to a slot.
        /// </summary>
        private static ItemInstanceData CreateItemInstanceData()
        {
            var data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            return data;
        }

        /// <summary>
        /// Adds the saved usage data on top of a freshly registered instance.
        /// </summary>
        private static ItemInstanceData CreateItemInstanceData(ItemSlotSnapshot snapshot)
        {
            var data = CreateItemInstanceData();
            ApplyItemUsageData(data, snapshot);
            return data;
        }
    }
}
