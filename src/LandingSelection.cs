/*
 * Decides whether a saved character needs ground under it, tests whether a probed surface counts
 * as support, and picks the nearest landing point within horizontal, vertical and total distance
 * limits.
 */
using System;
using System.Collections.Generic;

namespace PEAKSaveManager;

internal static class LandingSelection
{
    internal const float HorizontalLimit = 8f;
    internal const float VerticalLimit = 8f;
    internal const float DistanceLimit = 10f;
    internal const float MinimumNormalY = 0.819152f;

    internal static bool NeedsSupport(CharacterSnapshot saved)
    {
        // A null snapshot gives false; only a grounded character that is alive, conscious and not
        // climbing, rope climbing or vine climbing needs support.
        return saved != null
            && saved.isGrounded
            && !saved.dead
            && !saved.passedOut
            && !saved.fullyPassedOut
            && !saved.isClimbing
            && !saved.isRopeClimbing
            && !saved.isVineClimbing;
    }

    internal static bool IsSupportSample(
        float belowTorso,
        float torsoHeight,
        float normalY,
        bool preserveOriginal)
    {
        // Preserving the original position tightens the tolerance: with torsoHeight 1.0 the limit
        // is 1.15 instead of 1.30, and the sample must also lie at least 0.65 below the torso.
        float maximumBelow = torsoHeight + (preserveOriginal ? 0.15f : 0.30f);
        return normalY >= MinimumNormalY
            && belowTorso <= maximumBelow
            && belowTorso >= 0.65f;
    }

    internal static double DistanceSquared(Vector3Snapshot a, Vector3Snapshot b)
    {
        double dx = (double)a.x - b.x;
        double dy = (double)a.y - b.y;
        double dz = (double)a.z - b.z;
        return dx * dx + dy * dy + dz * dz;
    }

    internal static Vector3Snapshot Closest(
        Vector3Snapshot original,
        IEnumerable<Vector3Snapshot> safeCandidates)
    {
        Vector3Snapshot closest = null;
        double closestDistance = double.PositiveInfinity;
        // Squared distances are compared, so no square root is needed; the limit here is 100.
        const double LimitSquared = (double)DistanceLimit * DistanceLimit;

        foreach (Vector3Snapshot candidate in safeCandidates)
        {
            if (candidate == null)
                continue;

            double dx = (double)candidate.x - original.x;
            double dz = (double)candidate.z - original.z;
            double horizontal = dx * dx + dz * dz;
            double vertical = Math.Abs((double)candidate.y - original.y);
            double distance = DistanceSquared(original, candidate);

            // Candidates with NaN or infinite distance are rejected, the strict less-than keeps
            // the earlier candidate on a tie, and null comes back if none qualify.
            if (!double.IsNaN(distance)
                && !double.IsInfinity(distance)
                && horizontal <= HorizontalLimit * HorizontalLimit
                && vertical <= VerticalLimit
                && distance <= LimitSquared
                && distance < closestDistance)
            {
                closest = candidate;
                closestDistance = distance;
            }
        }

        return closest;
    }
}
