/*
 * Defines the freeze mine item and its settings, and makes landmines placed while holding it count
 * as freeze mines. Create builds the CustomItem and binds the config entries, and must run before
 * anything reads Item or those entries. Two Harmony postfixes wrap the plant and toss coroutines
 * of a player holding the item, setting CurrentUser during each step of the routine. The prefix on
 * IncrementAndGetCurrentItemUseId then turns that player's Landmine request into the freeze mine
 * id, which IsFreezeMine checks for on a mine's PhysicalItem. GetExplosionColor and Recolor turn
 * the ExplosionColor setting into colors for landmine effects.
 */
using System;
using System.Collections;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MyMod;

/// <summary>
/// The freeze mine: a landmine variant with its own item id, icon, light-blue look, config
/// section and give command.
/// </summary>
internal static class FreezeMine
{
    internal static CustomItem Item;

    internal static ConfigEntry<string> ExplosionColor;
    internal static ConfigEntry<bool> FreezeBombSound;
    internal static ConfigEntry<bool> ExtraIceBurst;
    internal static ConfigEntry<bool> BlueFlash;
    internal static ConfigEntry<bool> BlueLight;

    internal static CustomItem Create(ConfigFile config)
    {
        Item = new CustomItem
        {
            Id = (ItemType)7701,
            DisplayName = "Freeze Mine",
            BaseItem = ItemType.Landmine,
            HeldEquipment = EquipmentType.PortableLandmine,
            AssetFolder = "FreezeMineModel",
            FileName = "freeze_mine",

            PickupAssetId = 1195855362,

            // Light blue; also tints the item's icon.
            TintColor = new Color(0.45f, 0.8f, 1f, 1f),

            StartingChances = new[] { 0f, 15f, 0f, 0f, 0f, 0f },

            DefaultUses = 1,
            UseSoundLabel = "Explosion",
        };

        Item.Bind(config);
        ExplosionColor = config.Bind(
            Item.DisplayName, "ExplosionColor", "0.35, 0.75, 1",
            "Color of the freeze mine's explosion (red, green, blue, each 0 to 1). The landmine " +
            "explosion's colors are shifted to this color. Press F9 to try a new value.");
        FreezeBombSound = config.Bind(
            Item.DisplayName, "FreezeBombSound", true,
            "Only used when there is no explosion sound file. If true, the freeze mine plays the " +
            "Freeze Bomb's explosion sound. If false, it plays the normal landmine boom.");
        ExtraIceBurst = config.Bind(
            Item.DisplayName, "ExtraIceBurst", false,
            "If true, the Freeze Bomb's own impact effect also plays on top of the blue landmine " +
            "explosion.");
        BlueFlash = config.Bind(
            Item.DisplayName, "BlueFlash", true,
            "If true, the brief full-screen flash of the explosion is tinted with ExplosionColor " +
            "too. If false, it looks like a landmine's flash.");
        BlueLight = config.Bind(
            Item.DisplayName, "BlueLight", true,
            "If true, the blinking light on top of a planted freeze mine is blue (same color as " +
            "ExplosionColor). If false, it is the landmine's usual light.");
        return Item;
    }

    internal static bool IsHolding(PlayerInventory inventory)
    {
        return CustomItems.IsHolding(inventory, Item);
    }

    /// <summary>True if this landmine object is a planted/thrown freeze mine.</summary>
    internal static bool IsFreezeMine(Landmine mine)
    {
        // A mine without a PhysicalItem component never counts as a freeze mine.
        return mine != null && mine.TryGetComponent(out PhysicalItem physicalItem)
            && physicalItem.ItemType == Item.Id;
    }

    // The configured explosion color, light blue if the setting can't be read.
    internal static Color GetExplosionColor()
    {
        // Example: "0.2, 0.5, 1, 0.8" gives (0.2, 0.5, 1), since extra parts are ignored. The
        // invariant culture makes a dot the decimal point whatever the system locale is. Fewer
        // than three parts, or any part that doesn't parse, gives the default.
        var parts = ExplosionColor.Value.Split(',');
        if (parts.Length >= 3
            && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var red)
            && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var green)
            && float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var blue))
            return new Color(red, green, blue);
        return new Color(0.35f, 0.75f, 1f);
    }

    /// <summary>
    /// Shift a vanilla effect color to a new hue: the color's brightness and alpha are kept, the
    /// target's hue and saturation (or full saturation) are taken over.
    /// </summary>
    internal static Color Recolor(Color c, Color target, bool requireSaturation = false)
    {
        // Example with the default target (0.35, 0.75, 1), which has hue about 0.56 and saturation
        // 0.65: orange (1, 0.5, 0), with value 1, becomes (0.35, 0.75, 1). A darker (0.5, 0.25,
        // 0), with value 0.5, becomes (0.175, 0.375, 0.5).
        Color.RGBToHSV(c, out _, out _, out var value);
        Color.RGBToHSV(target, out var hue, out var saturation, out _);
        // The last argument enables HDR, so a value above 1 from a bright effect color is kept
        // rather than clamped.
        var recolored = Color.HSVToRGB(hue, requireSaturation ? 1f : saturation, value, true);
        recolored.a = c.a;
        return recolored;
    }

    [CCommand("giveFreezeMine", "Give yourself a Freeze Mine (needs cheats enabled)", false, false)]
    private static void GiveFreezeMineCommand()
    {
        CustomItemRegistration.GiveToLocalPlayer(Item);
    }
}

/// <summary>
/// Tags landmines planted or tossed by a player holding the freeze mine: while their routine
/// runs, the landmine's item-use id is requested for the freeze mine instead (see
/// <see cref="TagFreezeMinePatch"/>).
/// </summary>
[HarmonyPatch(typeof(PlayerInventory))]
internal static class FreezeMineUsePatch
{
    // Set while the plant/toss routine of a player holding the freeze mine runs, read by
    // TagFreezeMinePatch.
    internal static PlayerInventory CurrentUser;

    [HarmonyPostfix]
    [HarmonyPatch("PlantLandmineRoutine")]
    private static void PlantPostfix(PlayerInventory __instance, ref IEnumerator __result)
    {
        Wrap(__instance, ref __result);
    }

    [HarmonyPostfix]
    [HarmonyPatch("TossLandmineRoutine")]
    private static void TossPostfix(PlayerInventory __instance, ref IEnumerator __result)
    {
        Wrap(__instance, ref __result);
    }

    private static void Wrap(PlayerInventory inventory, ref IEnumerator routine)
    {
        // Routines of players not holding the freeze mine run unchanged.
        if (FreezeMine.IsHolding(inventory))
            routine = RunAsFreezeMine(inventory, routine);
    }

    // Sets CurrentUser around every step of the original routine and restores it afterwards, so
    // code running between the steps never sees a stale user.
    private static IEnumerator RunAsFreezeMine(PlayerInventory inventory, IEnumerator original)
    {
        while (true)
        {
            bool more;
            // The previous value is restored rather than cleared, so an outer wrapped routine
            // keeps its user if one of its steps drives another wrapped routine.
            var previous = CurrentUser;
            CurrentUser = inventory;
            try
            {
                more = original.MoveNext();
            }
            finally
            {
                CurrentUser = previous;
            }
            if (!more)
                yield break;
            // Current is passed through unchanged, so waits and nested routines yielded by the
            // original behave as before.
            yield return original.Current;
        }
    }
}

[HarmonyPatch(typeof(PlayerInventory), "IncrementAndGetCurrentItemUseId")]
internal static class TagFreezeMinePatch
{
    private static void Prefix(PlayerInventory __instance, ref ItemType itemType)
    {
        // Only a Landmine request from the inventory whose step is running is changed; other item
        // types and other players keep their normal ids.
        if (FreezeMineUsePatch.CurrentUser != null
            && __instance == FreezeMineUsePatch.CurrentUser
            && itemType == ItemType.Landmine)
        {
            itemType = FreezeMine.Item.Id;
            Plugin.Log.LogInfo("Freeze Mine: placed (tagged as a freeze mine).");
        }
    }
}
