/*
 * Turns item-use counts into the optional-int value stored under the ItemUses key, accepting
 * either the newer optional value or a legacy plain int.
 */
using System;
using System.Collections.Generic;

namespace PEAKSaveManager;

internal static class ItemUsesRestoration
{
    internal static OptionableIntItemData Normalize(DataEntryValue value)
    {
        if (value is OptionableIntItemData optionable)
            return optionable;
        if (value is not IntItemData legacy)
            return null;

        return FromLegacy(legacy.Value);
    }

    internal static void ApplyLegacy(
        ItemInstanceData data,
        int? itemUses,
        bool restoredGenericItemUses)
    {
        // Skips when generic item uses were already restored or no count is given.
        if (data == null || restoredGenericItemUses || !itemUses.HasValue)
            return;

        data.data ??= new Dictionary<DataEntryKey, DataEntryValue>();
        data.data[DataEntryKey.ItemUses] = FromLegacy(itemUses.Value);
    }

    private static OptionableIntItemData FromLegacy(int value)
    {
        // A value of 3 gives HasData true and Value 3, while -5 gives HasData false and Value -1.
        return new OptionableIntItemData
        {
            HasData = value >= 0,
            Value = Math.Max(-1, value)
        };
    }
}
