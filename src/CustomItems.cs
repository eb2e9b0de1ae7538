/*
 * The custom items that the plug-in added, and which of them a player holds: an inventory holds a
 * custom item when the item in its hand has that item's id.
 */
using System.Collections.Generic;

namespace MyMod;

internal static class CustomItems
{
    private static readonly List<CustomItem> items = new();

    internal static void Add(CustomItem item)
    {
        items.Add(item);
    }

    internal static bool TryGetHeld(PlayerInventory inventory, out CustomItem item)
    {
        var held = inventory.EquippedItem;
        item = items.Find(i => i.Id == held);
        return item != null;
    }

    internal static bool IsHolding(PlayerInventory inventory, CustomItem item)
    {
        return TryGetHeld(inventory, out var held) && held == item;
    }
}
