/*
 * The example: the host loads the plug-in and plays a short round of the game with it, printing
 * what the mod did. Edit the config file that it names, or put a FreezeMineModel/ folder (a
 * freeze_mine.png, .glb or .wav) into the plug-in's folder, and run it again to see the change.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using FMODUnity;
using UnityEngine;

// Start must run first: ConfigFile and Frame read the plug-in list it fills, and it puts the
// landmine's ItemData into GameManager.Items before the plug-in is loaded, since registering the
// freeze mine copies that data.
Host.Start();
Console.WriteLine($"Plug-in folder: {AppContext.BaseDirectory}");
Console.WriteLine($"Config file: {Host.ConfigFile}");
var data = GameManager.Items[Host.FreezeMine];
// [^1] is the last pixel, the top right one, because Unity's pixel rows run from the bottom. For
// the landmine it is (0.9, 0.75, 0.1, 1): i = 63 gives a green of 0.4 + 7 * 0.05.
Console.WriteLine($"Item 7701: {data.DefaultUses} use(s), spawn chances [{string.Join(", ", data.SpawnChances)}], pickup asset {data.PickupAssetId}, " +
    $"icon {data.Icon.texture.width}x{data.Icon.texture.height}, top pixel {data.Icon.texture.GetPixels()[^1]} " +
    $"(the landmine's: {GameManager.Items[ItemType.Landmine].Icon.texture.GetPixels()[^1]})");

Console.WriteLine("\n> giveFreezeMine");
// Giving needs cheats on and a local player, and Host.Start set both; without them the mod only
// logs a warning.
GameConsole.Run("giveFreezeMine");
Console.WriteLine($"Local inventory: {string.Join(", ", Host.Local.Inventory.Items)}");

Console.WriteLine("\n-- The local player holds the freeze mine");
Host.Hold(Host.Local, Host.FreezeMine);
// Frame runs the plug-in's Update, whose CustomItemVisuals.Tick brings the held looks up to date,
// so PrintHeld comes after it.
Host.Frame();
PrintHeld();
Console.WriteLine("-- and puts it away");
// For ItemType.None nothing is added, FindIndex gives -1 as the equipped index, and the hand's
// equipment becomes null unless GameManager.Items has a None entry.
Host.Hold(Host.Local, ItemType.None);
Host.Frame();
PrintHeld();

Console.WriteLine("\n-- The local player plants the freeze mine beside the remote player, and it explodes");
Host.Hold(Host.Local, Host.FreezeMine);
// Plant gives the newest entry of CourseManager.SpawnedItems only when the routine added one; the
// remote player stands 2 units away on x.
Explode(Host.Plant(Host.Local));

Console.WriteLine("\n-- The remote player, holding a landmine, plants it, and it explodes");
Host.Hold(Host.Remote, ItemType.Landmine);
Explode(Host.Plant(Host.Remote));

Console.WriteLine("\n-- The local player tosses the freeze mine");
var tossed = Host.Plant(Host.Local, toss: true);
Console.WriteLine($"Spawned item {(int)tossed.ItemType}");

Console.WriteLine("\n-- The local player jumps with the freeze mine in hand");
Host.Local.Movement.IsGrounded = false;
Console.WriteLine($"Can use it: {Host.Local.Inventory.CanUseEquippedItem()}");
Host.Local.Inventory.IsAimingItem = true;
Console.WriteLine($"Can use it while aiming: {Host.Local.Inventory.CanUseEquippedItem()}");
// Grounded is set back so that the plants after this start from a player on the ground.
Host.Local.Movement.IsGrounded = true;

Console.WriteLine("\n-- In the config file ModelScale is doubled and ExplosionColor set to \"1, 0, 0\", then F9");
var saved = File.ReadAllLines(Host.ConfigFile);
// The value is read with the invariant culture, as the config file writes it, so with the default
// 1 the line becomes "ModelScale = 2".
var scale = float.Parse(saved.First(l => l.StartsWith("ModelScale =")).Split('=')[1], CultureInfo.InvariantCulture);
Host.SetConfig("ModelScale", (scale * 2).ToString(CultureInfo.InvariantCulture));
Host.SetConfig("ExplosionColor", "1, 0, 0");
// One more frame is needed because in Update, Tick runs before the F9 check, so looks reset by F9
// are only rebuilt on the next frame.
Host.Frame();
PrintHeld();
Explode(Host.Plant(Host.Local));
// The file is put back as it was.
File.WriteAllLines(Host.ConfigFile, saved);
// Without this F9 the plug-in would keep the doubled scale and the red in memory, because its
// entries change only when the file is reloaded.
Host.Frame(KeyCode.F9);

// The held landmine's renderers: hidden or not, where, and their materials.
static void PrintHeld()
{
    // Passing true also lists renderers under inactive objects.
    foreach (var renderer in Host.Local.GetComponentsInChildren<MeshRenderer>(true))
        Console.WriteLine($"  {renderer.name}{(renderer.forceRenderingOff ? " (hidden)" : "")}: size {renderer.bounds.size}, materials " +
            string.Join(", ", renderer.sharedMaterials.Select(m => $"'{m.name}' {m.GetColor("_BaseColor")}")));
}

// Shows the planted mine, explodes it, shows what it did, then lets the effect and the flash end.
static void Explode(PhysicalItem item)
{
    var mine = item.gameObject.GetComponent<Landmine>();
    var light = item.GetComponentsInChildren<MineVfx>(true)[0];
    Console.WriteLine($"Spawned item {(int)item.ItemType}, initialized for {mine.owner?.name ?? "nobody"}; its light {light.litColor}, " +
        $"material {light.meshRenderer.material.GetColor("_BaseColor")}");
    // Emptied so that only the sounds of this explosion are listed.
    RuntimeManager.Played.Clear();
    mine.ServerExplode();
    foreach (var player in new[] { Host.Local, Host.Remote })
        Console.WriteLine($"{player.name} was hit by: {player.gameObject.GetComponent<Hittable>().LastHitItem}");
    Console.WriteLine($"Sound: {string.Join(", ", RuntimeManager.Played.Select(s => s.What))}; ice burst: {Host.IceBurst.IsPlaying}");
    PrintEffect();
    // The same pooled explosion and flash settings are reused by the next Explode, so the second
    // PrintEffect shows whether they went back to the colors Host.Start gave them.
    Host.Explosion.ReturnToPool();
    Host.IceBurst.ReturnToPool();
    CameraModuleController.ImpactFrameController.SetImpactFrameEnabled(false);
    Console.WriteLine("After the effect went back to its pool and the flash ended:");
    PrintEffect();
}

static void PrintEffect()
{
    var sparks = Host.Explosion.GetComponentsInChildren<ParticleSystem>(true)[0];
    var renderer = sparks.gameObject.GetComponent<ParticleSystemRenderer>();
    var pass = Host.Flash.passSettings;
    Console.WriteLine($"  explosion start colors {sparks.main.startColor.colorMin} to {sparks.main.startColor.colorMax}, material {renderer.sharedMaterial.GetColor("_Color")}, " +
        $"light {sparks.gameObject.GetComponent<Light>().color}");
    Console.WriteLine($"  flash colors {pass.colorA} and {pass.colorB}, LUT '{pass.lut.name}'");
}
