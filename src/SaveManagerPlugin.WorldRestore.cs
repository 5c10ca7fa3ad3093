/*
 * Restores a saved world into the live scene: run day, clock and timer, campfire states, mirage
 * luggage, luggage contents, world objects and loose ground items.
 * RestoreWorldInteractablesRoutine is the coroutine that sets the order, running the restore steps
 * in passes spread over time, with all luggage passes sharing one real-time deadline. Scene
 * objects are matched to snapshots by transform path first, then by normalized name and distance,
 * then for ground items by distance alone. Each matched object is removed from the candidate pool,
 * so one scene object serves at most one snapshot. Saved usage values are written into the item's
 * ItemInstanceData entries, clamped to valid ranges. Reflected members that are null are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Newtonsoft.Json;

namespace PEAKSaveManager
{
    public sealed partial class SaveManagerPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Each optional field is written only when it has a value, so a field missing from the
        /// save leaves the existing entry alone. Counts, fuel and cooldown are floored at zero and
        /// the percentage is clamped to 0..1; for example a saved percentage of 1.4 is written as 1
        /// and a fuel of -3 as 0.
        /// </summary>
        private static void ApplyItemUsageData(ItemInstanceData data, ItemSlotSnapshot snapshot)
        {
            if (data == null || snapshot == null) return;
            // The generic entries are applied first, so the explicit fields below are written
            // after them.
            bool hasGenericData = ApplyGenericItemData(data, snapshot.dataEntries);
            ItemUsesRestoration.ApplyLegacy(data, snapshot.itemUses, hasGenericData);
            if (snapshot.petterItemUses.HasValue) SetItemDataEntry(data, DataEntryKey.PetterItemUses, new IntItemData { Value = Mathf.Max(0, snapshot.petterItemUses.Value) });
            if (snapshot.useRemainingPercentage.HasValue) SetItemDataEntry(data, DataEntryKey.UseRemainingPercentage, new FloatItemData { Value = Mathf.Clamp01(snapshot.useRemainingPercentage.Value) });
            if (snapshot.used.HasValue) SetItemDataEntry(data, DataEntryKey.Used, new BoolItemData { Value = snapshot.used.Value });
            if (snapshot.fuel.HasValue) SetItemDataEntry(data, DataEntryKey.Fuel, new FloatItemData { Value = Mathf.Max(0f, snapshot.fuel.Value) });
            if (snapshot.cookedAmount.HasValue) SetItemDataEntry(data, DataEntryKey.Cooked, new IntItemData { Value = Mathf.Max(0, snapshot.cookedAmount.Value) });
            if (snapshot.flareActive.HasValue) SetItemDataEntry(data, DataEntryKey.Lit, new BoolItemData { Value = snapshot.flareActive.Value });
            if (snapshot.screamTime.HasValue) SetItemDataEntry(data, DataEntryKey.ScoutCooldown, new FloatItemData { Value = Mathf.Max(0f, snapshot.screamTime.Value) });
            if (snapshot.spawnedBees.HasValue) SetItemDataEntry(data, DataEntryKey.SpawnedBees, new BoolItemData { Value = snapshot.spawnedBees.Value });
        }

        /// <summary>
        /// An existing entry whose slot array is null or empty is re-initialised with Init, as is a
        /// newly registered one. The method returns false only when instanceData is null or
        /// registration yields null, and backpackData is then null.
        /// </summary>
        private static bool TryEnsureBackpackData(ItemInstanceData instanceData, out BackpackData backpackData)
        {
            backpackData = null;
            if (instanceData == null) return false;

            if (instanceData.TryGetDataEntry(DataEntryKey.BackpackData, out backpackData) && backpackData != null)
            {
                if (backpackData.itemSlots == null || backpackData.itemSlots.Length == 0)
                {
                    backpackData.Init();
                }
                return true;
            }

            backpackData = instanceData.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
            if (backpackData == null) return false;
            backpackData.Init();
            return true;
        }

        /// <summary>
        /// Day/night and run timer are restored in separate try blocks, so a failure in one is
        /// logged and does not stop the other.
        /// </summary>
        private void RestoreRunMetadata(SaveMetadata metadata)
        {
            if (metadata == null) return;

            try
            {
                // Falls back to a scene search when the static instance is not set.
                DayNightManager dayNight = DayNightManager.instance ?? UnityEngine.Object.FindFirstObjectByType<DayNightManager>();
                if (dayNight != null)
                {
                    if (metadata.runDay.HasValue) dayNight.dayCount = Mathf.Max(0, metadata.runDay.Value);
                    if (metadata.timeOfDay.HasValue) dayNight.setTimeOfDay(metadata.timeOfDay.Value);
                    // The shown clock uses the saved inGameTime string if it is not blank, else
                    // the string formatted from timeOfDay, else an empty string.
                    string displayedTime = !string.IsNullOrWhiteSpace(metadata.inGameTime)
                        ? metadata.inGameTime
                        : metadata.timeOfDay.HasValue ? dayNight.FloatToTimeString(metadata.timeOfDay.Value) : string.Empty;
                    SetDayNightTimeString(dayNight, displayedTime);
                    // UpdateCycle runs only after day count, time and clock string have all been
                    // set.
                    dayNight.UpdateCycle();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to restore day/night metadata: " + ex.Message);
            }

            // Without a saved run time, the timer is left as it is.
            if (!metadata.runTimeSeconds.HasValue) return;
            try
            {
                RunManager runManager = RunManager.Instance ?? UnityEngine.Object.FindFirstObjectByType<RunManager>();
                if (runManager == null) return;
                float runTime = Mathf.Max(0f, metadata.runTimeSeconds.Value);
                // A save without runTimerActive is treated as a running timer.
                bool timerActive = metadata.runTimerActive ?? true;
                // Prefers the reflected sync RPC, which takes both values at once; otherwise the
                // two fields are written directly, each only if its reflected field was found.
                if (RunManagerRpcSyncTimeMethod != null)
                {
                    RunManagerRpcSyncTimeMethod.Invoke(runManager, new object[] { runTime, timerActive });
                }
                else
                {
                    RunManagerTimeSinceRunStartedField?.SetValue(runManager, runTime);
                    RunManagerTimerActiveField?.SetValue(runManager, timerActive);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to restore run timer metadata: " + ex.Message);
            }
        }

        /// <summary>
        /// For each snapshot, the campfire is looked up under the map segment at segmentIndex, even
        /// among inactive children. Snapshots with an out-of-range index or no campfire are skipped
        /// without logging.
        /// </summary>
        private void RestoreCampfires(List<CampfireSnapshot> campfireSnapshots)
        {
            if (campfireSnapshots == null || campfireSnapshots.Count == 0) return;
            MapHandler mapHandler = UnityEngine.Object.FindFirstObjectByType<MapHandler>();
            if (mapHandler == null || mapHandler.segments == null) return;

            foreach (CampfireSnapshot campfireSnapshot in campfireSnapshots)
            {
                if (campfireSnapshot.segmentIndex < 0 || campfireSnapshot.segmentIndex >= mapHandler.segments.Length) continue;
                MapHandler.MapSegment segment = mapHandler.segments[campfireSnapshot.segmentIndex];
                if (segment == null || segment.segmentCampfire == null) continue;
                Campfire campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>(true);
                if (campfire == null) continue;

                // The saved state is clamped to 0..2 before the cast, so a stored 7 becomes 2 and
                // a stored -1 becomes 0.
                Campfire.FireState desiredState = (Campfire.FireState)Mathf.Clamp(campfireSnapshot.state, 0, 2);
                campfire.state = desiredState;
                campfire.beenBurningFor = Mathf.Max(0f, campfireSnapshot.beenBurningFor);
                campfire.advanceToSegment = ClampSegment(campfireSnapshot.advanceToSegment);
                // Particle systems are switched to match the state; Put_Out stops all three and
                // hides the logs when the reflected method exists.
                switch (desiredState)
                {
                    case Campfire.FireState.Unlit:
                        if (campfire.fireParticles != null) campfire.fireParticles.Stop();
                        if (campfire.smokeParticlesLit != null) campfire.smokeParticlesLit.Stop();
                        if (campfire.smokeParticlesOff != null) campfire.smokeParticlesOff.Play();
                        break;
                    case Campfire.FireState.Lit:
                        if (campfire.fireParticles != null) campfire.fireParticles.Play();
                        if (campfire.smokeParticlesOff != null) campfire.smokeParticlesOff.Stop();
                        if (campfire.smokeParticlesLit != null) campfire.smokeParticlesLit.Play();
                        break;
                    case Campfire.FireState.Put_Out:
                        if (campfire.fireParticles != null) campfire.fireParticles.Stop();
                        if (campfire.smokeParticlesOff != null) campfire.smokeParticlesOff.Stop();
                        if (campfire.smokeParticlesLit != null) campfire.smokeParticlesLit.Stop();
                        CampfireHideLogsMethod?.Invoke(campfire, null);
                        break;
                }
                // Called for every state after the particles have been switched, when the
                // reflected method exists.
                CampfireUpdateLitMethod?.Invoke(campfire, null);
            }
        }

        /// <summary>
        /// Runs restore passes at start, after 0.2 s and after a further 1.1 s, each repeating the
        /// luggage and world object steps. The nested luggage routines are stepped by hand with
        /// MoveNext and their yields are passed through, so their waits happen inside this
        /// coroutine. Each one is disposed afterwards when it implements IDisposable.
        /// </summary>
        private IEnumerator RestoreWorldInteractablesRoutine(SaveEnvelope envelope)
        {
            if (envelope == null) yield break;

            // Computed once, so the three luggage passes share one 5-second real-time budget and
            // later passes only get whatever remains. realtimeSinceStartup is not affected by
            // Time.timeScale.
            float luggageReadyDeadline = Time.realtimeSinceStartup + 5.0f;

            RestoreCampfires(envelope.campfires);
            RestoreMirageContainerStates(envelope.containerStates);
            IEnumerator firstLuggagePass = RestoreLuggageRoutine(envelope.containerStates, envelope.luggageStates, luggageReadyDeadline);
            using (firstLuggagePass as IDisposable)
            {
                while (firstLuggagePass.MoveNext()) yield return firstLuggagePass.Current;
            }
            // World objects are restored after each luggage pass.
            RestoreWorldObjects(envelope.worldObjects, envelope.formatVersion);

            // Second pass repeats campfires, mirage containers, luggage and world objects.
            yield return new WaitForSeconds(0.2f);
            RestoreCampfires(envelope.campfires);
            RestoreMirageContainerStates(envelope.containerStates);
            IEnumerator secondLuggagePass = RestoreLuggageRoutine(envelope.containerStates, envelope.luggageStates, luggageReadyDeadline);
            using (secondLuggagePass as IDisposable)
            {
                while (secondLuggagePass.MoveNext()) yield return secondLuggagePass.Current;
            }
            RestoreWorldObjects(envelope.worldObjects, envelope.formatVersion);

            // The final pass skips campfires. Ground items are restored only here, and world
            // objects are applied once more after them.
            yield return new WaitForSeconds(1.1f);
            RestoreMirageContainerStates(envelope.containerStates);
            IEnumerator finalLuggagePass = RestoreLuggageRoutine(envelope.containerStates, envelope.luggageStates, luggageReadyDeadline);
            using (finalLuggagePass as IDisposable)
            {
                while (finalLuggagePass.MoveNext()) yield return finalLuggagePass.Current;
            }
            RestoreWorldObjects(envelope.worldObjects, envelope.formatVersion);
            RestoreGroundItems(envelope.groundItems);
            RestoreWorldObjects(envelope.worldObjects, envelope.formatVersion);
        }

        /// <summary>
        /// Only snapshots typed as mirage luggage are handled. Each first tries a match within a
        /// squared distance of 400, that is 20 units, and only then any distance. Snapshots are
        /// handled in list order, so an earlier snapshot claims a shared candidate first.
        /// </summary>
        private void RestoreMirageContainerStates(List<ContainerSnapshot> containerSnapshots)
        {
            if (containerSnapshots == null) return;

            // Filters out destroyed objects through Unity's overloaded null check.
            List<MirageLuggage> sceneMirage = new List<MirageLuggage>(FindObjectsByType<MirageLuggage>(FindObjectsSortMode.None).Where(mirage => mirage != null));

            for (int i = 0; i < containerSnapshots.Count; i++)
            {
                ContainerSnapshot snapshot = containerSnapshots[i];
                if (snapshot == null || !IsMirageContainerSnapshot(snapshot)) continue;

                MirageLuggage target = FindMirageForContainerSnapshot(snapshot, sceneMirage, 400f)
                    ?? FindMirageForContainerSnapshot(snapshot, sceneMirage, float.MaxValue);
                if (target == null) continue;

                // Removing the match keeps it from being assigned to a later snapshot.
                sceneMirage.Remove(target);
                ApplyMirageContainerSnapshot(target, snapshot);
            }
        }

        /// <summary>
        /// A blank type counts as luggage. The suffix checks include the leading dot, so a name
        /// such as "X.MirageLuggage" does not match ".Luggage".
        /// </summary>
        private static bool IsLuggageContainerSnapshot(ContainerSnapshot snapshot)
        {
            if (snapshot == null) return false;
            string type = snapshot.containerType;
            if (string.IsNullOrWhiteSpace(type)) return true;
            if (type.Equals(typeof(Luggage).FullName, StringComparison.OrdinalIgnoreCase)) return true;
            if (type.Equals(typeof(LuggageCursed).FullName, StringComparison.OrdinalIgnoreCase)) return true;
            if (type.Equals(typeof(RespawnChest).FullName, StringComparison.OrdinalIgnoreCase)) return true;
            return type.EndsWith(".Luggage", StringComparison.OrdinalIgnoreCase)
                || type.EndsWith(".LuggageCursed", StringComparison.OrdinalIgnoreCase)
                || type.EndsWith(".RespawnChest", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the luggage check, a blank type is never treated as mirage luggage.
        /// </summary>
        private static bool IsMirageContainerSnapshot(ContainerSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.containerType)) return false;
            string type = snapshot.containerType;
            return type.Equals(typeof(MirageLuggage).FullName, StringComparison.OrdinalIgnoreCase)
                || type.EndsWith(".MirageLuggage", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An exact transform path match, ignoring case, wins regardless of distance. Otherwise the
        /// nearest candidate within maxDistanceSquared is chosen, limited to those whose normalized
        /// name equals the snapshot's when the snapshot has a name. Because of &lt;=, a tie goes to
        /// the later candidate.
        /// </summary>
        private static MirageLuggage FindMirageForContainerSnapshot(ContainerSnapshot snapshot, List<MirageLuggage> candidates, float maxDistanceSquared)
        {
            if (snapshot == null || candidates == null || candidates.Count == 0) return null;

            if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    MirageLuggage candidate = candidates[i];
                    if (candidate == null) continue;
                    if (string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.OrdinalIgnoreCase)) return candidate;
                }
            }

            MirageLuggage best = null;
            // Starting at the limit means only candidates within it can win; with float.MaxValue
            // any finite distance qualifies.
            float bestDistSq = maxDistanceSquared;
            // A snapshot without a position is matched against the world origin.
            Vector3 wanted = snapshot.position != null ? snapshot.position.ToUnity() : Vector3.zero;
            string normalizedWanted = NormalizeObjectName(snapshot.objectName);

            for (int i = 0; i < candidates.Count; i++)
            {
                MirageLuggage candidate = candidates[i];
                if (candidate == null) continue;
                string candidateName = NormalizeObjectName(candidate.name);
                if (!string.IsNullOrWhiteSpace(normalizedWanted) && !string.Equals(candidateName, normalizedWanted, StringComparison.OrdinalIgnoreCase)) continue;

                float distSq = (candidate.transform.position - wanted).sqrMagnitude;
                if (distSq <= bestDistSq)
                {
                    bestDistSq = distSq;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Active state comes from boolA. The amount is 1 whenever state is above zero, else floatA
        /// clamped to 0..1; for example state 0 with floatA 0.35 gives 0.35, and state 2 gives 1.
        /// Exceptions from the reflected call are ignored.
        /// </summary>
        private static void ApplyMirageContainerSnapshot(MirageLuggage mirage, ContainerSnapshot snapshot)
        {
            if (mirage == null || snapshot == null) return;
            mirage.gameObject.SetActive(snapshot.boolA);
            if (MirageLuggageSetStateMethod != null)
            {
                try
                {
                    float amount = Mathf.Clamp01(snapshot.state > 0 ? 1f : snapshot.floatA);
                    MirageLuggageSetStateMethod.Invoke(mirage, new object[] { amount });
                }
                catch { }
            }
        }

        /// <summary>
        /// Scene items that pass IsGroundItemCandidate form the pool. Each snapshot either claims a
        /// pool item within a squared distance of 16, that is 4 units, or gets a newly spawned
        /// item. Pool items left unclaimed at the end are destroyed.
        /// </summary>
        private void RestoreGroundItems(List<GroundItemSnapshot> itemSnapshots)
        {
            if (itemSnapshots == null) return;

            Item[] sceneItems = FindObjectsByType<Item>(FindObjectsSortMode.None);
            List<Item> groundCandidates = new List<Item>(sceneItems.Where(IsGroundItemCandidate));

            for (int i = 0; i < itemSnapshots.Count; i++)
            {
                GroundItemSnapshot snapshot = itemSnapshots[i];
                // Snapshots whose itemId is ushort.MaxValue are skipped.
                if (snapshot == null || snapshot.itemId == ushort.MaxValue) continue;

                Item target = FindGroundItemForSnapshot(snapshot, groundCandidates, 16f);
                if (target != null)
                {
                    groundCandidates.Remove(target);
                    ApplyGroundItemSnapshot(target, snapshot);
                    continue;
                }

                // Spawned items are never added to the pool, so the cleanup loop below leaves them
                // alone.
                Item spawned = TrySpawnGroundItem(snapshot);
                if (spawned != null) ApplyGroundItemSnapshot(spawned, snapshot);
            }

            // Anything still in the pool had no matching snapshot and is removed.
            for (int i = 0; i < groundCandidates.Count; i++)
            {
                Item extra = groundCandidates[i];
                if (extra == null) continue;
                try
                {
                    // Uses a networked destroy when in a room and the item has a positive view ID,
                    // and a local destroy otherwise. Failures are logged per item so the loop
                    // continues.
                    if (PhotonNetwork.InRoom)
                    {
                        PhotonView extraView = GetPhotonView(extra);
                        if (extraView != null && extraView.ViewID > 0)
                        {
                            PhotonNetwork.Destroy(extra.gameObject);
                            continue;
                        }
                    }
                    UnityEngine.Object.Destroy(extra.gameObject);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to remove extra ground item: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Matching has three stages, each requiring the same itemID: exact transform path, then
        /// nearest with a matching normalized name, then nearest of any name. The distance limit
        /// holds in both distance stages. Example with limit 16: if the only same-ID candidate has
        /// another name and lies 3 units away, it is skipped in stage two but wins in stage three
        /// with 9. At 5 units, 25 is over the limit, so nothing is returned and the caller spawns a
        /// new item.
        /// </summary>
        private static Item FindGroundItemForSnapshot(GroundItemSnapshot snapshot, List<Item> candidates, float maxDistanceSquared)
        {
            if (snapshot == null || candidates == null || candidates.Count == 0) return null;

            if (!string.IsNullOrWhiteSpace(snapshot.objectPath))
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    Item candidate = candidates[i];
                    if (candidate == null || candidate.itemID != snapshot.itemId) continue;
                    if (string.Equals(BuildTransformPath(candidate.transform), snapshot.objectPath, StringComparison.OrdinalIgnoreCase)) return candidate;
                }
            }

            Item best = null;
            float bestDistSq = maxDistanceSquared;
            // Unlike the mirage lookup, the position is used without a null check.
            Vector3 wanted = snapshot.position.ToUnity();
            string normalizedWanted = NormalizeObjectName(snapshot.objectName);

            for (int i = 0; i < candidates.Count; i++)
            {
                Item candidate = candidates[i];
                if (candidate == null) continue;
                if (candidate.itemID != snapshot.itemId) continue;
                string candidateName = NormalizeObjectName(candidate.name);
                if (!string.IsNullOrWhiteSpace(normalizedWanted) && !string.Equals(candidateName, normalizedWanted, StringComparison.OrdinalIgnoreCase)) continue;

                float distSq = (candidate.transform.position - wanted).sqrMagnitude;
                if (distSq <= bestDistSq)
                {
                    bestDistSq = distSq;
                    best = candidate;
                }
            }

            // bestDistSq is still the limit here, because it only changes when a best candidate is
            // set.
            if (best != null) return best;

            for (int i = 0; i < candidates.Count; i++)
            {
                Item candidate = candidates[i];
                if (candidate == null || candidate.itemID != snapshot.itemId) continue;
                float distSq = (candidate.transform.position - wanted).sqrMagnitude;
                if (distSq <= bestDistSq)
                {
                    bestDistSq = distSq;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Places the item at the saved pose, sets kinematic mode, restores velocities and then
        /// applies usage data.
        /// </summary>
        private static void ApplyGroundItemSnapshot(Item item, GroundItemSnapshot snapshot)
        {
            if (item == null || snapshot == null) return;

            Vector3 position = snapshot.position.ToUnity();
            Quaternion rotation = Quaternion.Euler(snapshot.rotation.ToUnity());
            Transform t = item.transform;
            t.position = position;
            t.rotation = rotation;

            try
            {
                // If the networked call throws, only the local rigidbody flag is set.
                item.SetKinematicNetworked(snapshot.isKinematic, position, rotation);
            }
            catch
            {
                if (item.rig != null) item.rig.isKinematic = snapshot.isKinematic;
            }

            if (item.rig != null)
            {
                try
                {
                    // Missing velocities are written as zero, so the item comes to rest rather
                    // than keeping its current motion.
                    item.rig.linearVelocity = snapshot.velocity != null ? snapshot.velocity.ToUnity() : Vector3.zero;
                    item.rig.angularVelocity = snapshot.angularVelocity != null ? snapshot.angularVelocity.ToUnity() : Vector3.zero;
                }
                catch { }
            }

            ApplyItemUsageData(item, snapshot);
        }

        /// <summary>
        /// Writes usage data into the item's instance data, creating it if needed. The remaining
        /// percentage is also passed to the item's own setter, and itemUses, floored at zero, goes
        /// into the reflected total-uses field. Failures in either are ignored.
        /// </summary>
        private static void ApplyItemUsageData(Item item, GroundItemSnapshot snapshot)
        {
            if (item == null || snapshot == null) return;

            ItemInstanceData data = EnsureItemInstanceData(item);
            ApplyItemUsageData(data, snapshot);

            if (snapshot.useRemainingPercentage.HasValue)
            {
                try { item.SetUseRemainingPercentage(snapshot.useRemainingPercentage.Value); }
                catch { }
            }

            if (snapshot.itemUses.HasValue && ItemTotalUsesField != null)
            {
                try { ItemTotalUsesField.SetValue(item, Mathf.Max(0, snapshot.itemUses.Value)); }
                catch { }
            }
        }

        /// <summary>
        /// Does the same as the container-slot overload and also restores backpack contents. The
        /// backpack is touched only when the snapshot has at least one saved slot. Every backpack
        /// slot is emptied and then the first ones are filled in order; with 4 slots and 2 saved,
        /// slots 0 and 1 are set and 2 and 3 stay empty. Saved slots beyond the backpack's length
        /// are dropped.
        /// </summary>
        private static void ApplyItemUsageData(ItemInstanceData data, GroundItemSnapshot snapshot)
        {
            if (data == null || snapshot == null) return;

            bool hasGenericData = ApplyGenericItemData(data, snapshot.dataEntries);

            ItemUsesRestoration.ApplyLegacy(data, snapshot.itemUses, hasGenericData);
            if (snapshot.petterItemUses.HasValue) SetItemDataEntry(data, DataEntryKey.PetterItemUses, new IntItemData { Value = Mathf.Max(0, snapshot.petterItemUses.Value) });
            if (snapshot.useRemainingPercentage.HasValue) SetItemDataEntry(data, DataEntryKey.UseRemainingPercentage, new FloatItemData { Value = Mathf.Clamp01(snapshot.useRemainingPercentage.Value) });
            if (snapshot.used.HasValue) SetItemDataEntry(data, DataEntryKey.Used, new BoolItemData { Value = snapshot.used.Value });
            if (snapshot.fuel.HasValue) SetItemDataEntry(data, DataEntryKey.Fuel, new FloatItemData { Value = Mathf.Max(0f, snapshot.fuel.Value) });
            if (snapshot.cookedAmount.HasValue) SetItemDataEntry(data, DataEntryKey.Cooked, new IntItemData { Value = Mathf.Max(0, snapshot.cookedAmount.Value) });
            if (snapshot.flareActive.HasValue) SetItemDataEntry(data, DataEntryKey.Lit, new BoolItemData { Value = snapshot.flareActive.Value });
            if (snapshot.screamTime.HasValue) SetItemDataEntry(data, DataEntryKey.ScoutCooldown, new FloatItemData { Value = Mathf.Max(0f, snapshot.screamTime.Value) });
            if (snapshot.spawnedBees.HasValue) SetItemDataEntry(data, DataEntryKey.SpawnedBees, new BoolItemData { Value = snapshot.spawnedBees.Value });
            if (snapshot.backpackSlots.Count > 0 && TryEnsureBackpackData(data, out BackpackData backpack))
            {
                for (int i = 0; i < backpack.itemSlots.Length; i++)
                {
                    backpack.itemSlots[i].EmptyOut();
                    if (i < snapshot.backpackSlots.Count) SetItemSlot(backpack.itemSlots[i], snapshot.backpackSlots[i]);
                }
            }
        }

        /// <summary>
        /// Returns false when the reflected field is missing, the value is null or not
        /// ItemInstanceData, or the read throws.
        /// </summary>
        private static bool TryGetItemInstanceData(Item item, out ItemInstanceData data)
        {
            data = null;
            if (item == null || ItemDataField == null) return false;
            try
            {
                data = ItemDataField.GetValue(item) as ItemInstanceData;
                return data != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// If no data can be read, new data is created and stored on the item when possible. If the
        /// field is missing or the write fails, the new data is still returned but is not attached
        /// to the item.
        /// </summary>
        private static ItemInstanceData EnsureItemInstanceData(Item item)
        {
            if (item == null) return null;
            ItemInstanceData data;
            if (TryGetItemInstanceData(item, out data)) return data;

            data = CreateItemInstanceData();
            if (ItemDataField != null)
            {
                try { ItemDataField.SetValue(item, data); }
                catch { }
            }
            return data;
        }

        /// <summary>
        /// Looks up the prefab by itemId. In a room, Photon instantiation is tried first with the
        /// "0_Items/" prefixed name and then with the bare name, ignoring failures. If neither
        /// produces an object, or there is no room, the prefab is instantiated locally. Any other
        /// exception is logged and null is returned.
        /// </summary>
        private Item TrySpawnGroundItem(GroundItemSnapshot snapshot)
        {
            try
            {
                Item prefab = null;
                if (!ItemDatabase.TryGetItem(snapshot.itemId, out prefab) || prefab == null) return null;

                Vector3 position = snapshot.position.ToUnity();
                Quaternion rotation = Quaternion.Euler(snapshot.rotation.ToUnity());
                GameObject spawned = null;
                if (PhotonNetwork.InRoom)
                {
                    string[] candidates = new[] { "0_Items/" + prefab.name, prefab.name };
                    for (int i = 0; i < candidates.Length && spawned == null; i++)
                    {
                        try { spawned = PhotonNetwork.Instantiate(candidates[i], position, rotation); }
                        catch { }
                    }
                }

                if (spawned == null) spawned = UnityEngine.Object.Instantiate(prefab.gameObject, position, rotation);
                return spawned != null ? spawned.GetComponent<Item>() : null;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format("Failed to spawn ground item {0}: {1}", snapshot?.itemId, ex.Message));
                return null;
            }
        }
    }
}
