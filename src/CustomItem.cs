/*
 * A custom item: what it is (its id, the item it is based on, the equipment that shows it in hand,
 * where its files are) and its own config entries. Its game data, base icon and model are filled
 * in when it is registered. UseSound plays the item's own sound file through FMOD, if it has one.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace MyMod;

internal sealed class CustomItem
{
    internal ItemType Id;
    internal string DisplayName;
    internal ItemType BaseItem;
    internal EquipmentType HeldEquipment;
    // The folder (in the plug-in's folder) and the file name, without extension, of the item's
    // icon, model and sound.
    internal string AssetFolder;
    internal string FileName;
    // The network asset id of the item's pickup.
    internal uint PickupAssetId;
    // Tints the held item and the icon; null keeps the base item's look.
    internal Color? TintColor;
    internal float[] StartingChances;
    internal int DefaultUses;
    internal string UseSoundLabel;

    internal ConfigEntry<string> IconFile;
    internal ConfigEntry<float> ModelScale;
    internal ConfigEntry<string> ModelRotation;
    internal ConfigEntry<string> ModelOffset;
    internal ConfigEntry<bool> TintModel;

    // Filled by CustomItemRegistration. Data stays null while the item isn't registered, and the
    // model's Mesh is null when there is no model file.
    internal Sprite BaseIcon;
    internal ItemData Data;
    internal CustomItemModel Model = new();
    internal readonly CustomItemSound UseSound;

    internal CustomItem()
    {
        UseSound = new CustomItemSound(this);
    }

    internal void Bind(ConfigFile config)
    {
        IconFile = config.Bind(
            DisplayName, "IconFile", $"{AssetFolder}/{FileName}.png",
            "Image (PNG or JPG) shown as the item's icon, relative to the plug-in's folder. If the " +
            $"file is missing, the {BaseItem} icon is used, tinted.");
        ModelScale = config.Bind(
            DisplayName, "ModelScale", 1f,
            $"Size of the custom model ({AssetFolder}/{FileName}.glb in the plug-in's folder). At 1 " +
            $"it is as long as the {BaseItem} it replaces. Press F9 to try a new value.");
        ModelRotation = config.Bind(
            DisplayName, "ModelRotation", "0, 0, 0",
            "Extra turn of the custom model in degrees (x, y, z). Press F9 to try a new value.");
        ModelOffset = config.Bind(
            DisplayName, "ModelOffset", "0, 0, 0",
            "Extra shift of the custom model (x, y, z). Press F9 to try a new value.");
        TintModel = config.Bind(
            DisplayName, "TintModel", false,
            "If true, the custom model is tinted with the item's color. If false, it keeps the " +
            "colors and textures of its file.");
    }

    public override string ToString()
    {
        return DisplayName;
    }
}

/// <summary>
/// The item's own use sound: {AssetFolder}/{FileName} with .wav, .ogg or .mp3 in the plug-in's
/// folder, made once through FMOD's core system and then played where the item is used.
/// </summary>
internal sealed class CustomItemSound
{
    private readonly CustomItem item;
    private string loadedPath;
    private FMOD.Sound sound;

    internal CustomItemSound(CustomItem item)
    {
        this.item = item;
    }

    /// <summary>False when there is no sound file or FMOD refuses it, so a game sound can play instead.</summary>
    internal bool TryPlay(Vector3 position, float volume)
    {
        var path = FindFile();
        if (path == null)
            return false;
        var system = FMODUnity.RuntimeManager.CoreSystem;
        // The sound is made again only when another file is found.
        if (path != loadedPath)
        {
            var result = system.createSound(path, FMOD.MODE._3D, out sound);
            if (result != FMOD.RESULT.OK)
            {
                Plugin.Log.LogWarning($"{item}: couldn't load the {item.UseSoundLabel} sound {path} ({result}).");
                return false;
            }
            loadedPath = path;
            Plugin.Log.LogInfo($"{item}: using the {item.UseSoundLabel} sound {Path.GetFileName(path)}.");
        }
        if (system.playSound(sound, default, false, out var channel) != FMOD.RESULT.OK)
            return false;
        var where = new FMOD.VECTOR { x = position.x, y = position.y, z = position.z };
        var velocity = new FMOD.VECTOR();
        channel.set3DAttributes(ref where, ref velocity);
        channel.setVolume(volume);
        return true;
    }

    private string FindFile()
    {
        foreach (var extension in new[] { ".wav", ".ogg", ".mp3" })
        {
            var path = Path.Combine(CustomItemModel.PluginFolder, item.AssetFolder, item.FileName + extension);
            if (File.Exists(path))
                return path;
        }
        return null;
    }
}
