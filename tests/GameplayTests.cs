/*
 * Planting and tossing the freeze mine, its freeze, and no use in the air.
 */
using MyMod;
using Xunit;

public class GameplayTests : GameTest
{
    [Fact]
    public void PlantedOrTossedWhileHeld_TheHostSpawnsAFreezeMineForItsSpawner()
    {
        // The local player holds the freeze mine and the remote player a landmine, so the last
        // plant below shows that one player's freeze mine doesn't change what another player
        // spawns.
        Host.Hold(Host.Local, Host.FreezeMine);
        Host.Hold(Host.Remote, ItemType.Landmine);
        // Both ways of placing are checked: first planted (toss false), then tossed (toss true).
        foreach (var toss in new[] { false, true })
        {
            var planted = Host.Plant(Host.Local, toss);
            Assert.Equal(Host.FreezeMine, planted.ItemType);
            // The spawned mine's owner is the planting player's inventory, so the freeze mine is
            // credited to whoever spawned it.
            Assert.Same(Host.Local.Inventory, planted.gameObject.GetComponent<Landmine>().owner);
        }
        Assert.Equal(ItemType.Landmine, Host.Plant(Host.Remote).ItemType);

        // Without the freeze mine's game data the spawn stays a landmine.
        var data = FreezeMine.Item.Data;
        // The item data is shared by the whole run, so it is put back in finally; otherwise every
        // later test would plant landmines.
        FreezeMine.Item.Data = null;
        try
        {
            Assert.Equal(ItemType.Landmine, Host.Plant(Host.Local).ItemType);
        }
        finally
        {
            FreezeMine.Item.Data = data;
        }
    }

    [Fact]
    public void Explosion_OfAFreezeMineHitsAsAnIceTrapAndOfALandmineAsALandmine()
    {
        var remote = Host.Remote.gameObject.GetComponent<Hittable>();
        Host.Hold(Host.Local, Host.FreezeMine);
        // The remote player's Hittable records the item type of the last hit, which is how the
        // test sees an IceTrap hit.
        Host.Plant(Host.Local).gameObject.GetComponent<Landmine>().ServerExplode();
        Assert.Equal(ItemType.IceTrap, remote.LastHitItem);

        Host.Hold(Host.Local, ItemType.Landmine);
        Host.Plant(Host.Local).gameObject.GetComponent<Landmine>().ServerExplode();
        Assert.Equal(ItemType.Landmine, remote.LastHitItem);
    }

    [Fact]
    public void Airborne_AFreezeMineIsUsableOnlyWhileAiming()
    {
        var inventory = Host.Local.Inventory;
        // The base constructor sets every player grounded again before each test, so this change
        // doesn't carry over.
        Host.Local.Movement.IsGrounded = false;
        Host.Hold(Host.Local, ItemType.Landmine);
        Assert.True(inventory.CanUseEquippedItem());
        Host.Hold(Host.Local, Host.FreezeMine);
        Assert.False(inventory.CanUseEquippedItem());
        inventory.IsAimingItem = true;
        Assert.True(inventory.CanUseEquippedItem());
    }
}
