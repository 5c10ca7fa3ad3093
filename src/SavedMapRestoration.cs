/*
 * Works out which level scene a save refers to, makes that scene loadable, and checks that the
 * loaded biome matches the save. ResolveScene reconciles the saved scene name, level name, level
 * number and daily index, and throws instead of guessing when they disagree. TryGetLevelNumber is
 * the shared parser for the "Level_N" form used by every step. Prepare is a coroutine that loads
 * the level's resource bundle only when the scene cannot already be loaded, with a two-minute
 * limit. ValidateBiome runs against the loaded world and stops restoration on a mismatch.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace PEAKSaveManager;

internal static class SavedMapRestoration
{
    internal const float BundleTimeoutSeconds = 2f * 60f;

    /// <summary>
    /// Blank names and "Airport" are skipped; every other name must parse as Level_N. The result is
    /// null when nothing identifies a level, such as a save that names only Airport.
    /// </summary>
    internal static string ResolveScene(
        SaveMetadata metadata,
        Func<int, string> resolveDailyLevel)
    {
        if (metadata == null)
        {
            return null;
        }

        string result = null;
        // Both identifiers must agree; a mismatch has no safe single match.
        foreach (var candidate in new[] { metadata.sceneName, metadata.levelName })
        {
            if (string.IsNullOrWhiteSpace(candidate)
                || candidate.Equals("Airport", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var trimmed = candidate.Trim();
            if (!TryGetLevelNumber(trimmed, out _))
            {
                throw new InvalidOperationException($"Invalid saved map name '{trimmed}'.");
            }

            if (result != null && !result.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Saved map identifiers disagree; refusing to choose another map.");
            }

            result = trimmed;
        }

        // A level number overrides the names with its canonical form. Example: sceneName "level_7"
        // with levelNumber 7 resolves to "Level_7", while levelNumber 8 throws.
        if (metadata.levelNumber.HasValue)
        {
            if (metadata.levelNumber.Value < 0)
            {
                throw new InvalidOperationException("Invalid saved map number.");
            }

            var constructed = "Level_" + metadata.levelNumber.Value.ToString(CultureInfo.InvariantCulture);
            if (result != null && !result.Equals(constructed, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Saved map name and number disagree.");
            }

            result = constructed;
        }

        // The daily index is consulted only when no name or number produced a result, and its
        // output must still parse as Level_N.
        if (result == null && metadata.dailyLevelIndex.HasValue)
        {
            // Legacy saves may store only the raw daily level index.
            result = resolveDailyLevel(metadata.dailyLevelIndex.Value);
            if (!TryGetLevelNumber(result, out _))
            {
                throw new InvalidOperationException("The legacy save's daily map cannot be resolved.");
            }
        }

        return result;
    }

    internal static bool TryGetLevelNumber(string sceneName, out int number)
    {
        number = -1;
        // NumberStyles.None rejects signs, spaces and separators. Example: "Level_12" yields 12,
        // while "Level_-1" and "Level_ 3" fail.
        return sceneName != null
            && sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(
                sceneName.Substring("Level_".Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out number)
            && number >= 0;
    }

    /// <summary>
    /// As an iterator, nothing here runs until the first MoveNext, so an invalid name throws then
    /// rather than at the call. A scene that is already loadable ends the coroutine without
    /// starting a bundle load.
    /// </summary>
    internal static IEnumerator Prepare(string sceneName, ISavedMapLoader loader)
    {
        if (!TryGetLevelNumber(sceneName, out var mappedNumber))
        {
            throw new InvalidOperationException("A valid saved map is required before loading.");
        }

        if (loader.CanLoad(sceneName))
        {
            yield break;
        }

        if (!loader.BeginBundleLoad(mappedNumber))
        {
            throw new FileNotFoundException($"Saved map '{sceneName}' has no installed resource bundle.");
        }

        // The deadline allows 120 seconds of Realtime while the loader reports it is loading.
        var deadline = loader.Realtime + BundleTimeoutSeconds;
        while (loader.IsLoading)
        {
            if (loader.Realtime >= deadline)
            {
                throw new TimeoutException($"Timed out loading the resource bundle for '{sceneName}'.");
            }

            yield return null;
        }

        // CanLoad is checked again after the bundle finishes, because a completed load does not
        // guarantee the scene became available.
        if (!loader.CanLoad(sceneName))
        {
            throw new FileNotFoundException($"Saved map '{sceneName}' is unavailable after loading its resource bundle. No other map was selected.");
        }
    }

    internal static void ValidateBiome(SaveMetadata metadata, string actualBiome)
    {
        var expected = metadata.currentBiomeName;
        // Without a stored biome name, Volcano is inferred for segments 3 and 4 when biomeId has
        // four characters and the fourth is 'V' in any case.
        if (string.IsNullOrWhiteSpace(expected)
            && (metadata.currentSegment == 3 || metadata.currentSegment == 4)
            && metadata.biomeId is { Length: 4 } && char.ToUpperInvariant(metadata.biomeId[3]) == 'V')
        {
            expected = "Volcano";
        }

        // When no expected biome can be found, no check is made. Otherwise the comparison ignores
        // case, and a null actualBiome counts as a mismatch.
        if (!string.IsNullOrWhiteSpace(expected)
            && !expected.Equals(actualBiome, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Saved biome '{expected}' differs from loaded biome '{actualBiome}'. The map may have changed in this game version; player and world restoration stopped.");
        }
    }
}
