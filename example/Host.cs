/*
 * The host's part: plays the game and BepInEx for the plug-in. Start builds what the mod reads of
 * the game (a local and a remote player, each with a held landmine that has a renderer, the
 * landmine's item data with a small icon, the pooled landmine explosion, the ice burst and the
 * impact frame), then loads the plug-in's DLL as BepInEx does. The other members are the game's
 * flow, one step at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Game.Rendering.ImpactFrame;
using UnityEngine;
using UnityEngine.Rendering;

public static class Host
{
    public static readonly ItemType FreezeMine = (ItemType)7701;
    public static PlayerInfo Local, Remote;
    public static PoolableParticleSystem Explosion, IceBurst;
    public static ImpactFrameFeature Flash;
    private static List<BaseUnityPlugin> plugins;

    public static string ConfigFile => plugins[0].Config.ConfigFilePath;

    public static void Start()
    {
        var lit = new Shader("Lit", ("_BaseColor", ShaderPropertyType.Color), ("_BaseMap", ShaderPropertyType.Texture),
            ("_Metallic", ShaderPropertyType.Float), ("_Smoothness", ShaderPropertyType.Float), ("_CullMode", ShaderPropertyType.Float));
        GameManager.Items[ItemType.Landmine] = new ItemData
        {
            // An orange 8x8 icon, clear in its bottom row.
            Icon = Sprite.Create(Texture(8, 8, i => new Color(0.9f, 0.4f + i % 8 * 0.05f, 0.1f, i < 8 ? 0f : 1f)), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f),
            Equipment = EquipmentType.PortableLandmine,
            DefaultUses = 1,
            SpawnChances = new[] { 0f, 20f, 10f, 0f, 0f, 0f },
            PickupAssetId = 1195855361,
        };
        Local = Player("Local player", Vector3.zero, lit);
        Remote = Player("Remote player", new Vector3(2f, 0f, 0f), lit);
        GameManager.LocalPlayerInfo = Local;
        GameManager.RemotePlayers.Add(Remote);
        GameManager.CheatsEnabled = true;

        Explosion = LandmineExplosion();
        IceBurst = new GameObject("Ice burst").AddComponent<PoolableParticleSystem>();
        VfxPersistentData.Pool[VfxType.LandmineExplosion] = Explosion;
        VfxPersistentData.Pool[VfxType.IceBurst] = IceBurst;

        Flash = new ImpactFrameFeature { name = "Impact Frame" };
        Flash.passSettings.lut = Texture(4, 1, i => new Color(i / 3f, i / 6f, 0f));
        Flash.passSettings.lut.name = "Impact LUT";
        Flash.passSettings.colorA = new Color(1f, 0.55f, 0.1f);
        Flash.passSettings.colorB = new Color(0.25f, 0.05f, 0f);
        CameraModuleController.ImpactFrameController = new GameObject("Main Camera").AddComponent<ImpactFrameController>();
        CameraModuleController.ImpactFrameController.impactFrame = Flash;

        plugins = Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "MyMod.dll"));
    }

    private static Texture2D Texture(int width, int height, Func<int, Color> pixel)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.SetPixels(Enumerable.Range(0, width * height).Select(pixel).ToArray());
        texture.Apply();
        return texture;
    }

    private static PlayerInfo Player(string name, Vector3 position, Shader lit)
    {
        var player = new GameObject(name).AddComponent<PlayerInfo>();
        player.transform.position = position;
        player.gameObject.AddComponent<Hittable>();
        player.Inventory = player.gameObject.AddComponent<PlayerInventory>();
        player.Inventory.PlayerInfo = player;
        player.Inventory.AddItem(ItemType.Landmine, 1);
        // The landmine held in hand: a disc 0.3 across and 0.08 high.
        var held = new GameObject("Portable landmine");
        held.transform.SetParent(player.transform, false);
        held.AddComponent<Equipment>().Type = EquipmentType.PortableLandmine;
        var body = new GameObject("Landmine body");
        body.transform.SetParent(held.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0.08f, 0.25f)) };
        var material = new Material(lit) { name = "Landmine" };
        material.SetColor("_BaseColor", new Color(0.5f, 0.45f, 0.4f));
        // Back faces culled.
        material.SetFloat("_CullMode", 2f);
        body.AddComponent<MeshRenderer>().sharedMaterial = material;
        return player;
    }

    // The landmine's pooled explosion: sparks with an orange start color that fades over their
    // lifetime, a renderer with a material and a trail material, and an orange light.
    private static PoolableParticleSystem LandmineExplosion()
    {
        var effect = new GameObject("Landmine explosion");
        effect.AddComponent<TeamColorVfxHandler>();
        var sparks = new GameObject("Sparks");
        sparks.transform.SetParent(effect.transform, false);
        var particles = sparks.AddComponent<ParticleSystem>();
        particles.main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.5f, 0f), new Color(1f, 0.8f, 0.3f));
        particles.colorOverLifetime.enabled = true;
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.6f, 0.1f), 0f), new GradientColorKey(new Color(0.3f, 0.3f, 0.3f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        particles.colorOverLifetime.color = new ParticleSystem.MinMaxGradient(fade);
        var shader = new Shader("Particles Unlit", ("_Color", ShaderPropertyType.Color), ("_EmissionColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        var renderer = sparks.AddComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = new Material(shader) { name = "Fire" };
        renderer.sharedMaterial.SetColor("_Color", new Color(1f, 0.45f, 0.05f));
        renderer.trailMaterial = new Material(shader) { name = "Smoke trail" };
        renderer.trailMaterial.SetColor("_Color", new Color(0.9f, 0.4f, 0.1f));
        sparks.AddComponent<Light>().color = new Color(1f, 0.6f, 0.2f);
        return effect.AddComponent<PoolableParticleSystem>();
    }

    // One frame of the game: the plug-ins' Update, with these keys down.
    public static void Frame(params KeyCode[] keys)
    {
        Input.keysDown.UnionWith(keys);
        foreach (var plugin in plugins)
            plugin.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
        Input.keysDown.Clear();
    }

    // Puts the item in the player's hand (handing it over if the inventory has none), and the hand
    // shows the item's equipment; ItemType.None empties the hand.
    public static void Hold(PlayerInfo player, ItemType item)
    {
        var inventory = player.Inventory;
        if (item != ItemType.None && !inventory.Items.Exists(i => i.item == item))
            inventory.AddItem(item, 1);
        inventory.EquippedIndex = inventory.Items.FindIndex(i => i.item == item);
        player.RightHandEquipmentSwitcher.CurrentEquipment = GameManager.Items.TryGetValue(item, out var data)
            ? player.GetComponentsInChildren<Equipment>(true).First(e => e.Type == data.Equipment)
            : null;
    }

    // Runs the player's plant (or toss) routine to its end; the item that the host spawned, if any.
    public static PhysicalItem Plant(PlayerInfo player, bool toss = false)
    {
        var count = CourseManager.SpawnedItems.Count;
        var routine = toss ? player.Inventory.TossLandmineRoutine() : player.Inventory.PlantLandmineRoutine();
        while (routine.MoveNext())
        {
        }
        return CourseManager.SpawnedItems.Count > count ? CourseManager.SpawnedItems[^1] : null;
    }

    // Edits a value in the plug-in's config file and presses F9, as a player would.
    public static void SetConfig(string key, string value)
    {
        File.WriteAllLines(ConfigFile, File.ReadAllLines(ConfigFile).Select(line => line.StartsWith(key + " =") ? $"{key} = {value}" : line));
        Frame(KeyCode.F9);
    }
}
