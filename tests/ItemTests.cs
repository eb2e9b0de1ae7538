/*
 * The plug-in's load, the give command, the icon, and F9.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using MyMod;
using UnityEngine;
using Xunit;

public class ItemTests : GameTest
{
    [Fact]
    public void Load_WritesTheSettingsRegistersTheItemAndPatchesTheGame()
    {
        // The base class deletes this file before the host starts, so it holds the defaults the
        // plug-in writes on load.
        var config = File.ReadAllText(Host.ConfigFile);
        Assert.Contains("[Freeze Mine]", config);
        // The leading newline makes each key match only at the start of a line, not inside another
        // key or a value.
        foreach (var key in new[] { "ExplosionColor", "FreezeBombSound", "ExtraIceBurst", "BlueFlash", "BlueLight", "IconFile", "ModelScale", "ModelRotation", "ModelOffset", "TintModel" })
            Assert.Contains($"\n{key} = ", config);
        var data = GameManager.Items[Host.FreezeMine];
        // The freeze mine is registered on the portable landmine equipment with one use per
        // pickup.
        Assert.Equal((EquipmentType.PortableLandmine, 1, 1195855362u), (data.Equipment, data.DefaultUses, data.PickupAssetId));
        // Only the second of the six spawn chances is nonzero.
        Assert.Equal(new[] { 0f, 15f, 0f, 0f, 0f, 0f }, data.SpawnChances);
        // This counts every method Harmony has patched in the run; adding or removing a patch
        // means changing 12.
        Assert.Equal(12, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void F9_ReadsTheEditedColorAndAnUnreadableOneGivesTheDefault()
    {
        try
        {
            Host.SetConfig("ExplosionColor", "1, 0, 0");
            // GetExplosionColor reads the edited setting at once, as F9 does in the game.
            Assert.Equal(new Color(1f, 0f, 0f), FreezeMine.GetExplosionColor());
            Host.SetConfig("ExplosionColor", "blue");
            // "blue" can't be parsed as three numbers, so the default color comes back.
            Assert.Equal(new Color(0.35f, 0.75f, 1f), FreezeMine.GetExplosionColor());
        }
        finally
        {
            // The default is restored in finally so later explosion tests see it.
            Host.SetConfig("ExplosionColor", "0.35, 0.75, 1");
        }
    }

    [Fact]
    public void GiveFreezeMine_IsRefusedWithCheatsOffAndGivesOneWithCheatsOn()
    {
        var items = Host.Local.Inventory.Items;
        var count = items.Count;
        GameManager.CheatsEnabled = false;
        var log = Logged(() => GameConsole.Run("giveFreezeMine"));
        // Cheats are turned back on before the asserts, so a failing assert can't leave them off
        // for later tests.
        GameManager.CheatsEnabled = true;
        Assert.Contains("[Warning", log);
        Assert.Equal(count, items.Count);

        GameConsole.Run("giveFreezeMine");
        // The given item is added at the end of the list with one use.
        Assert.Equal((Host.FreezeMine, 1), items[^1]);
    }

    [Fact]
    public void Icon_IsTheLandmineIconTintedOrTheIconFile()
    {
        var item = FreezeMine.Item;
        var vanilla = item.BaseIcon.texture.GetPixels();
        var tinted = item.Data.Icon.texture.GetPixels();
        // The last pixel tells the two icons apart: it isn't blue in the landmine's icon but is in
        // the tinted one.
        Assert.False(IsBlue(vanilla[^1]));
        Assert.True(IsBlue(tinted[^1]));
        // Equal alpha in every pixel means the tint keeps the icon's shape.
        Assert.Equal(vanilla.Select(p => p.a), tinted.Select(p => p.a));

        var path = AssetPath(".png");
        try
        {
            // A 2x2 PNG: red and green on top, blue and white below.
            File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAEklEQVR4nGP4z8DwHwyBNBgAAEnICff5q7YNAAAAAElFTkSuQmCC"));
            // MakeIcon uses freeze_mine.png from the model folder when it can be read.
            var custom = CustomItemVisuals.MakeIcon(item);
            // Two pixels across at 25 pixels per unit make 0.08 units, the width of the landmine's
            // 8 pixels at 100.
            Assert.Equal((2, 2), (custom.texture.width, custom.texture.height));
            // Unity's GetPixels starts at the bottom row, so index 2 is the top-left pixel, the
            // red one.
            Assert.Equal(new Color(1f, 0f, 0f), custom.texture.GetPixels()[2]);
            // Sized like the landmine's 8x8 icon at 100 pixels per unit.
            Assert.Equal(25f, custom.pixelsPerUnit);

            File.WriteAllText(path, "not an image");
            Sprite fallback = null;
            Assert.Contains("isn't a PNG or JPG", Logged(() => fallback = CustomItemVisuals.MakeIcon(item)));
            // An unreadable file gives the same tinted landmine icon as having no file.
            Assert.Equal(tinted, fallback.texture.GetPixels());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
