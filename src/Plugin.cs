/*
 * The plug-in class that BepInEx starts. Awake binds the config, creates the freeze mine, registers
 * it with the game and applies every Harmony patch of this assembly. Update keeps the held looks
 * current each frame, and F9 re-reads the config file and resets the looks so that an edited
 * value takes effect at once.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MyMod;

[BepInPlugin(Guid, "Freeze Mine", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    private const string Guid = "mymod.freezemine";

    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        var item = FreezeMine.Create(Config);
        CustomItems.Add(item);
        CustomItemRegistration.Register(item);
        new Harmony(Guid).PatchAll();
        Log.LogInfo($"{item}: loaded, settings in {Config.ConfigFilePath}");
    }

    private void Update()
    {
        CustomItemVisuals.Tick();
        if (Input.GetKeyDown(KeyCode.F9))
        {
            Config.Reload();
            CustomItemVisuals.ResetAll();
            Log.LogInfo("Reloaded the settings.");
        }
    }
}
