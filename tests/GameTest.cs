/*
 * The base of every test: the host loads the plug-in once for the whole run, from the default
 * settings, as in the game; each test starts with empty hands, the effects back in their pool,
 * the flash off and no sounds recorded. The tests run one at a time, since the game is shared.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using FMODUnity;
using MyMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest
{
    private static readonly bool started = Start();

    private static bool Start()
    {
        var config = Path.Combine(Paths.ConfigPath, "mymod.freezemine.cfg");
        if (File.Exists(config))
            File.Delete(config);
        Host.Start();
        return true;
    }

    protected GameTest()
    {
        _ = started;
        foreach (var player in new[] { Host.Local, Host.Remote })
        {
            Host.Hold(player, ItemType.None);
            player.Movement.IsGrounded = true;
            player.Inventory.IsAimingItem = false;
        }
        Host.Frame();
        Host.Explosion.ReturnToPool();
        Host.IceBurst.ReturnToPool();
        CameraModuleController.ImpactFrameController.SetImpactFrameEnabled(false);
        RuntimeManager.Played.Clear();
    }

    protected static readonly Color TintColor = new(0.45f, 0.8f, 1f);

    protected static bool IsBlue(Color color) => color.b > color.r;

    // A file of the freeze mine's in FreezeMineModel/ beside the plug-in.
    protected static string AssetPath(string extension)
    {
        Directory.CreateDirectory(Path.Combine(CustomItemModel.PluginFolder, "FreezeMineModel"));
        return Path.Combine(CustomItemModel.PluginFolder, "FreezeMineModel", "freeze_mine" + extension);
    }

    protected static MeshRenderer LandmineRenderer(PlayerInfo player) =>
        player.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Landmine body");

    // What the plug-in logged while the action ran.
    protected static string Logged(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }
}
