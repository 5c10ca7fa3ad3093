/*
 * Drives a player through a saved-position load in fixed phases and picks which inventory slot to
 * re-equip. Restore is a coroutine: it waits out any warp already running, clears the held item,
 * applies the saved look, starts the warp and waits for it to land, then restores life state,
 * equips the saved slot and, for landing-aware targets, waits for steady ground. Each wait has its
 * own deadline on target.Realtime and rechecks that the player is still available every step.
 * Finish receives the outcome from a finally block, so it also runs when a check throws or the
 * enumerator is disposed early. ResolveEquippedSlot supplies the slot choice by probing slots in a
 * set priority order.
 */
using System;
using System.Collections;

namespace PEAKSaveManager;

internal static class PlayerLoadRestoration
{
    internal const float WarpTimeoutSeconds = 10f;
    internal const float EquipTimeoutSeconds = 5f;

    internal static IEnumerator Restore(IPlayerLoadTarget target)
    {
        var succeeded = false;
        try
        {
            // Each phase resets the deadline from the current Realtime, so a slow earlier phase
            // does not eat into the next one's budget.
            var deadline = target.Realtime + WarpTimeoutSeconds;
            while (target.IsWarping)
            {
                Check(target, deadline, "Previous player teleport did not finish.");
                yield return null;
            }

            CheckAvailable(target);
            // Release the currently held item before warping.
            target.ClearHeldItem();
            // Establish the saved view direction before entering the destination.
            target.ApplyLook();
            target.BeginWarp();
            deadline = target.Realtime + WarpTimeoutSeconds;
            // All three must hold at once: the warp reports completion, no warp is still running,
            // and the player is at the destination.
            while (!target.WarpCompleted || target.IsWarping || !target.IsAtDestination)
            {
                Check(target, deadline, "Player teleport did not complete at the saved position.");
                yield return null;
            }

            CheckAvailable(target);
            target.RestoreLifeState();
            target.HaltMotion();
            target.EquipSavedSlot();
            deadline = target.Realtime + EquipTimeoutSeconds;
            while (!target.IsEquipmentReady)
            {
                Check(target, deadline, "Saved item did not finish equipping.");
                yield return null;
            }

            CheckAvailable(target);
            // Motion is halted a second time because frames have passed during the equip wait
            // since the first call.
            target.HaltMotion();
            if (target is IPlayerLandingTarget landing && landing.RequiresStableLanding)
            {
                deadline = target.Realtime + 4f;
                // The value -1 means "not currently stable"; any unstable frame resets it.
                // Example: stable at 1.00, 1.20 and 1.40 breaks at 1.40, since 0.40 is at least
                // 0.35. The 4-second deadline covers the whole phase, including restarts.
                var stableSince = -1f;
                while (true)
                {
                    Check(target, deadline, "Player did not settle on stable ground after load.");
                    if (!landing.IsLandingStable)
                    {
                        stableSince = -1f;
                    }
                    else if (stableSince < 0f)
                    {
                        stableSince = target.Realtime;
                    }
                    else if (target.Realtime - stableSince >= 0.35f)
                    {
                        break;
                    }

                    yield return null;
                }
            }

            // Reached only when every phase finished; on an exception or early disposal, Finish
            // gets false.
            succeeded = true;
        }
        finally
        {
            target.Finish(succeeded);
        }
    }

    private static void Check(IPlayerLoadTarget target, float deadline, string message)
    {
        // Availability is tested before the timeout, so a vanished player is reported as such
        // rather than as a timeout.
        CheckAvailable(target);
        if (target.Realtime >= deadline)
        {
            throw new TimeoutException(message);
        }
    }

    private static void CheckAvailable(IPlayerLoadTarget target)
    {
        if (!target.IsAvailable)
        {
            throw new InvalidOperationException("Player disappeared or changed ownership during load.");
        }
    }

    /// <summary>
    /// Returns null when there is no snapshot or heldItemId is ushort.MaxValue. Otherwise it
    /// returns the first slot whose item equals heldItemId, probing in order: selectedSlotId,
    /// equippedMainSlotIndex, slot 250 if equippedTempSlot, main slots from 0 upward, then 250,
    /// then 3.
    /// </summary>
    internal static byte? ResolveEquippedSlot(
        InventorySnapshot snapshot,
        int mainSlotCount,
        Func<byte, ushort?> getItemId)
    {
        if (snapshot == null || snapshot.heldItemId == ushort.MaxValue)
        {
            return null;
        }

        if (Matches(snapshot.selectedSlotId, snapshot.heldItemId, mainSlotCount, getItemId))
        {
            return (byte)snapshot.selectedSlotId!.Value;
        }

        if (Matches(snapshot.equippedMainSlotIndex, snapshot.heldItemId, mainSlotCount, getItemId))
        {
            return (byte)snapshot.equippedMainSlotIndex!.Value;
        }

        if (snapshot.equippedTempSlot && Matches(250, snapshot.heldItemId, mainSlotCount, getItemId))
        {
            return 250;
        }

        // The slot < 250 bound also stops the byte counter from wrapping when mainSlotCount
        // exceeds 255.
        for (byte slot = 0; slot < mainSlotCount && slot < 250; slot++)
        {
            if (Matches(slot, snapshot.heldItemId, mainSlotCount, getItemId))
            {
                return slot;
            }
        }

        if (Matches(250, snapshot.heldItemId, mainSlotCount, getItemId))
        {
            return 250;
        }

        return Matches(3, snapshot.heldItemId, mainSlotCount, getItemId) ? (byte)3 : null;
    }

    private static bool Matches(
        int? slot,
        ushort heldItemId,
        int mainSlotCount,
        Func<byte, ushort?> getItemId)
    {
        // Rejects null, negative or above-255 slots, and slots at or past mainSlotCount except 3
        // and 250. Example: with mainSlotCount 3, only 0, 1, 2, 3 and 250 can match. A null item
        // id from getItemId never matches.
        if (slot is null or < 0 or > byte.MaxValue
            || (slot.Value >= mainSlotCount && slot.Value != 3 && slot.Value != 250))
        {
            return false;
        }

        return getItemId((byte)slot.Value) == heldItemId;
    }
}
