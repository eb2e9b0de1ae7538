/*
 * Turns a host-side landmine spawn into a freeze mine spawn when its use id asks for the freeze
 * mine, then arms the spawned object for its spawner. The prefix changes the item type by ref
 * before ServerSpawnItem runs. The postfix then gets that changed type, so it acts on the spawns
 * the prefix converted.
 */
using HarmonyLib;
using UnityEngine;

namespace MyMod
{
    // A landmine spawn whose use id names the freeze mine is swapped into a freeze mine (only
    // where the freeze mine's data exists), and the spawned mine is then initialized for its
    // spawner like a landmine.
    [HarmonyPatch(typeof(CourseManager), "ServerSpawnItem", new System.Type[] { typeof(ItemType), typeof(int), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(Vector3), typeof(PlayerInventory), typeof(ItemUseId), typeof(bool) })]
    internal static class SpawnFreezeMinePatch
    {
        private static void Prefix(ref ItemType item, ref ItemUseId itemUseId)
        {
            // The Data check keeps the spawn a plain landmine when no freeze mine data is loaded.
            if (item == ItemType.Landmine && itemUseId.itemType == FreezeMine.Item.Id && FreezeMine.Item.Data != null)
            {
                item = FreezeMine.Item.Id;
                Plugin.Log.LogInfo("Freeze Mine: host is spawning a freeze mine.");
            }
        }

        private static void Postfix(ItemType item, PlayerInventory spawner, ItemUseId itemUseId, PhysicalItem __result)
        {
            // A failed spawn, any other item, or a spawn with no spawner leaves the vanilla result
            // as it is.
            if (__result == null || item != FreezeMine.Item.Id || spawner == null)
            {
                return;
            }

            // A spawned object without a Landmine component is returned uninitialized.
            if (__result.TryGetComponent<Landmine>(out var mine))
            {
                mine.ServerInitialize(LandmineArmType.TwistAmount, spawner, itemUseId);
            }
        }
    }
}
