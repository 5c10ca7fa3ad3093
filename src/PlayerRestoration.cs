/*
 * Matches saved player snapshots to connected players by name and derives the values replayed onto
 * a restored character. Name lookups compare case-insensitively and succeed only when exactly one
 * entry matches. FindUniquePlayer also explains a failed match through its reason output.
 * ApplyBeforeWarp fixes the order in which life state, life flags, inventory and character data
 * are reapplied through caller-supplied actions. BuildStatusReplay and GetSavedPetrify turn saved
 * status amounts into per-index clear/replay arrays and a clamped percentage.
 */
using System;
using System.Collections.Generic;
using Zorro.Core;

namespace PEAKSaveManager;

internal static class PlayerRestoration
{
    /// <summary>
    /// Counts every non-null entry with the same name, including the snapshot itself when it is in
    /// the collection. Both zero matches and two or more matches return false.
    /// </summary>
    internal static bool HasUniqueSavedName(PlayerSnapshot snapshot, IEnumerable<PlayerSnapshot> snapshots)
    {
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.playerName))
        {
            return false;
        }

        var matches = 0;
        foreach (var candidate in snapshots)
        {
            if (candidate != null
                && string.Equals(candidate.playerName, snapshot.playerName, StringComparison.OrdinalIgnoreCase))
            {
                matches++;
            }
        }

        return matches == 1;
    }

    /// <summary>
    /// Scans all players and stops at the second name match with an ambiguity reason. On success,
    /// reason stays null. getName is called once for each non-null candidate.
    /// </summary>
    internal static T FindUniquePlayer<T>(
        PlayerSnapshot snapshot,
        IEnumerable<T> players,
        Func<T, string> getName,
        out string reason)
        where T : class
    {
        reason = null;
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.playerName))
        {
            reason = "snapshot has no player name";
            return null;
        }

        T match = null;
        foreach (var candidate in players)
        {
            if (candidate == null || !string.Equals(getName(candidate), snapshot.playerName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (match != null)
            {
                reason = "multiple connected players have this name; identity is ambiguous";
                return null;
            }

            match = candidate;
        }

        if (match == null)
        {
            reason = "no connected player has the saved name (absent or renamed)";
        }
        return match;
    }

    internal static void ApplyBeforeWarp(
        CharacterSnapshot snapshot,
        Action<string, object[]> broadcast,
        Action restoreLifeFlags,
        Action restoreInventory,
        Action restoreCharacter)
    {
        // A null snapshot throws before anything is broadcast or restored.
        if (snapshot == null)
        {
            throw new InvalidOperationException("Cannot restore a player without a character snapshot.");
        }

        // Life state is broadcast first. A dead snapshot sends RPCA_SetDead with no arguments;
        // otherwise ReviveCharacter gets a single false argument. The three callbacks then run in
        // this order.
        if (snapshot.dead)
        {
            broadcast("RPCA_SetDead", new object[0]);
        }
        else
        {
            broadcast("ReviveCharacter", new object[] { false });
        }

        restoreLifeFlags();

        restoreInventory();

        restoreCharacter();
    }

    internal static void BuildStatusReplay(
        float[] caps,
        bool[] damageScaled,
        float[] savedAmounts,
        float damageMultiplier,
        out float[] clear,
        out float[] replay)
    {
        // Both outputs are sized by caps. damageScaled and savedAmounts must be at least as long,
        // and entries for absent statuses stay 0.
        clear = new float[caps.Length];
        replay = new float[caps.Length];

        for (var index = 0; index < caps.Length; index++)
        {
            // Zero-capacity entries are absent; every present status is cleared and replayed.
            if (caps[index] <= 0f)
            {
                continue;
            }

            // Negative saved amounts are clamped to zero before any scaling.
            var raw = Math.Max(0f, savedAmounts[index]);
            if (damageScaled[index] && raw > 0f)
            {
                // Scale by the owning player's current damage multiplier.
                if (damageMultiplier <= 0f)
                {
                    // The multiplier is only checked when a damage-scaled status has a positive
                    // amount, so a zero multiplier is tolerated otherwise.
                    throw new InvalidOperationException("Cannot restore saved statuses with a zero ascent damage multiplier.");
                }
                // Example: a saved 0.3 with multiplier 1.5 is replayed as 0.2.
                raw /= damageMultiplier;
            }

            // The clear value is one more than the cap, negated. For example, cap 1 gives -2,
            // whose size exceeds anything the status can hold.
            clear[index] = -(caps[index] + 1f);
            replay[index] = raw;
        }
    }

    internal static int GetSavedPetrify(IEnumerable<CharacterStatusSnapshot> statuses)
    {
        var result = 0;
        if (statuses == null)
        {
            return result;
        }

        foreach (var status in statuses)
        {
            if (status != null
                && string.Equals(status.statusType, "Petrify", StringComparison.OrdinalIgnoreCase))
            {
                // Converts a fraction to a percentage clamped to 0–100; for example, 0.456 becomes
                // 46 and 1.3 becomes 100. A later Petrify entry overwrites an earlier one.
                result = Math.Max(0, Math.Min(100, (int)Math.Round(status.amount * 100f)));
            }
        }

        return result;
    }
}
