/*
 * Registers custom items with the game and gives them out. Register loads the item's model and
 * copies the base item's game data under the custom id, with the item's own icon, uses, spawn
 * chances and pickup asset id. GiveToLocalPlayer is what the give commands run.
 */
namespace MyMod;

internal static class CustomItemRegistration
{
    internal static void Register(CustomItem item)
    {
        item.Model = CustomItemModel.Load(item);
        // Without the base item's data, Data stays null and spawns stay base items.
        if (!GameManager.Items.TryGetValue(item.BaseItem, out var baseData))
        {
            Plugin.Log.LogWarning($"{item}: the game has no {item.BaseItem} data, so the item isn't registered.");
            return;
        }
        item.BaseIcon = baseData.Icon;
        item.Data = baseData with
        {
            Icon = CustomItemVisuals.MakeIcon(item),
            DefaultUses = item.DefaultUses,
            SpawnChances = item.StartingChances,
            PickupAssetId = item.PickupAssetId,
        };
        GameManager.Items[item.Id] = item.Data;
        Plugin.Log.LogInfo($"{item}: registered as item {(int)item.Id}, based on the {item.BaseItem}, pickup asset {item.PickupAssetId}.");
    }

    internal static void GiveToLocalPlayer(CustomItem item)
    {
        var player = GameManager.LocalPlayerInfo;
        if (!GameManager.CheatsEnabled || player == null)
        {
            Plugin.Log.LogWarning($"{item}: not given; that needs cheats on and a local player.");
            return;
        }
        player.Inventory.AddItem(item.Id, item.DefaultUses);
        Plugin.Log.LogInfo($"{item}: gave one to {player.name} with {item.DefaultUses} use(s).");
    }
}
