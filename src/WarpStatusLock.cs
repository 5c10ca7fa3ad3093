using System;
using System.Reflection;
using HarmonyLib;

namespace PEAKSaveManager;

// The game's warp locks the character's statuses while it runs; a warp stopped early must release that lock.
internal sealed class WarpStatusLock
{
    private readonly FieldInfo lockField;

    internal WarpStatusLock(Type characterType)
    {
        lockField = AccessTools.Field(characterType, "statusLockedByWarp");
    }

    internal bool IsSupported => lockField != null && lockField.FieldType == typeof(bool);

    internal void Release(Character character) => lockField.SetValue(character, false);
}
