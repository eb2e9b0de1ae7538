/*
 * Stand-in for the game that the mod patches, which can't be had here: its classes in the global
 * namespace and in Game.Rendering.ImpactFrame. Each method that a patch hooks does the vanilla
 * step that the patches rely on, and no more; the host builds the players, the game data, the
 * pooled effects and the impact frame. Harmony binds patch arguments by parameter name, so the
 * hooked methods keep the names that the patches use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FMODUnity;
using Game.Rendering.ImpactFrame;
using UnityEngine;

/// <summary>
/// Carries a held landmine from use to explosion, with the game data and camera, effect and console
/// pieces that path touches. PlayerInventory's plant or toss routine waits one frame, takes a fresh
/// item-use id and calls CourseManager.ServerSpawnItem. That method builds a GameObject with a
/// PhysicalItem, a Landmine and a child light with MineVfx and its own material. It initializes a
/// landmine that has a spawner, which lights the mine, and records every spawn in SpawnedItems; an
/// item with no entry in GameManager.Items spawns nothing. ServerExplode hits each live Hittable
/// within LandmineExplosionRange, then OnExploded plays the pooled explosion effect if that one is
/// idle, and the explosion event through RuntimeManager. GameConsole runs a [CCommand] method found
/// by name through reflection.
/// </summary>
public enum ItemType { None, Landmine, IceTrap }
public enum EquipmentType { None, PortableLandmine }
public enum Team { None, Blue, Red }
public enum LandmineArmType { TwistAmount }
public enum VfxType { LandmineExplosion, IceBurst }

// The game's data of one item, kept under its id in GameManager.Items.
public record ItemData
{
    public Sprite Icon;
    public EquipmentType Equipment;
    public int DefaultUses;
    public float[] SpawnChances;
    public uint PickupAssetId;
}

public static class GameManager
{
    public static PlayerInfo LocalPlayerInfo;
    public static List<PlayerInfo> RemotePlayers = new();
    public static bool CheatsEnabled;
    public static readonly Dictionary<ItemType, ItemData> Items = new();
    public static ItemSettings ItemSettings = new();
    public static CameraGameplaySettings CameraGameplaySettings = new();
    public static AudioSettings AudioSettings = new();
}

public class ItemSettings { public float LandmineExplosionRange = 4f; }
public class ScreenshakeSettings { }

public class CameraGameplaySettings
{
    public float LandmineImpactFrameDistanceSquared = 400f;
    public ScreenshakeSettings LandmineExplosionScreenshakeSettings = new();
}

public class AudioSettings
{
    public EventReference FreezeBombExplosionEvent = new("event:/Items/FreezeBombExplosion");
    public EventReference LandmineExplosionEvent = new("event:/Items/LandmineExplosion");
}

public class PlayerInfo : MonoBehaviour
{
    public PlayerInventory Inventory;
    public PlayerMovement Movement = new();
    public EquipmentSwitcher LeftHandEquipmentSwitcher = new();
    public EquipmentSwitcher RightHandEquipmentSwitcher = new();
}

public class PlayerMovement { public bool IsGrounded = true; }
public class EquipmentSwitcher { public Equipment CurrentEquipment; }
public class Equipment : MonoBehaviour { public EquipmentType Type; }

public struct ItemUseId
{
    public ItemType itemType;
    public int index;
}

public class PlayerInventory : MonoBehaviour
{
    public PlayerInfo PlayerInfo;
    public bool IsAimingItem;
    // What the inventory holds (item and uses left), and the slot in hand (-1: none).
    public readonly List<(ItemType item, int uses)> Items = new();
    public int EquippedIndex = -1;
    private int itemUseIndex;

    public ItemType EquippedItem => EquippedIndex >= 0 && EquippedIndex < Items.Count ? Items[EquippedIndex].item : ItemType.None;

    public void AddItem(ItemType item, int uses) => Items.Add((item, uses));

    public bool CanUseEquippedItem() => EquippedItem != ItemType.None;

    public ItemUseId IncrementAndGetCurrentItemUseId(ItemType itemType) => new() { itemType = itemType, index = ++itemUseIndex };

    public IEnumerator PlantLandmineRoutine() => LandmineRoutine(Vector3.zero);

    public IEnumerator TossLandmineRoutine() => LandmineRoutine(Vector3.forward * 5f);

    private IEnumerator LandmineRoutine(Vector3 velocity)
    {
        // The plant or toss animation.
        yield return null;
        var itemUseId = IncrementAndGetCurrentItemUseId(ItemType.Landmine);
        CourseManager.ServerSpawnItem(ItemType.Landmine, 1, transform.position, Quaternion.identity, velocity, Vector3.zero, this, itemUseId, false);
    }
}

public class PhysicalItem : MonoBehaviour { public ItemType ItemType; }

public class Hittable : MonoBehaviour
{
    public ItemType LastHitItem;

    public void HitWithItem(ItemType itemType, Vector3 origin) => LastHitItem = itemType;
}

public class Landmine : MonoBehaviour
{
    public Team owningTeam;
    // Whom the mine was initialized for, and with what (by ServerInitialize).
    public PlayerInventory owner;
    public LandmineArmType armType;
    public ItemUseId itemUseId;

    public void ServerInitialize(LandmineArmType armType, PlayerInventory owner, ItemUseId itemUseId)
    {
        (this.armType, this.owner, this.itemUseId) = (armType, owner, itemUseId);
        var vfx = GetComponentsInChildren<MineVfx>(true)[0];
        vfx.SetTeam(owningTeam);
        vfx.Arm();
    }

    public void ServerExplode()
    {
        foreach (var hittable in Resources.FindObjectsOfTypeAll<Hittable>())
            if ((hittable.transform.position - transform.position).magnitude <= GameManager.ItemSettings.LandmineExplosionRange)
                hittable.HitWithItem(ItemType.Landmine, transform.position);
        OnExploded();
    }

    public void OnExploded()
    {
        VfxManager.PlayPooledVfxLocalOnly(VfxType.LandmineExplosion, transform.position, Quaternion.identity, default, 0u, false, 0f, null);
        RuntimeManager.PlayOneShot(GameManager.AudioSettings.LandmineExplosionEvent, transform.position);
    }
}

// The blinking light on top of a mine.
public class MineVfx : MonoBehaviour
{
    internal static readonly Shader LightShader = new("Mine Light",
        ("_BaseColor", UnityEngine.Rendering.ShaderPropertyType.Color), ("_EmissionColor", UnityEngine.Rendering.ShaderPropertyType.Color),
        ("_EmissiveColor", UnityEngine.Rendering.ShaderPropertyType.Color), ("_Smoothness", UnityEngine.Rendering.ShaderPropertyType.Float));
    public Color litColor = new(1f, 0.3f, 0.05f);
    public Color unlitColor = new(0.3f, 0.08f, 0.02f);
    public MeshRenderer meshRenderer;
    private bool armed;

    public void SetTeam(Team team) => UpdateEmissionColor();

    public void Arm()
    {
        armed = true;
        UpdateEmissionColor();
    }

    public void UpdateEmissionColor() => meshRenderer.material.SetColor("_EmissionColor", armed ? litColor : unlitColor);
}

public static class CourseManager
{
    public static readonly List<PhysicalItem> SpawnedItems = new();

    // Spawns a mine of the item (an item without data spawns nothing); a landmine is initialized
    // for its spawner here, other items by their caller.
    public static PhysicalItem ServerSpawnItem(ItemType item, int count, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity, PlayerInventory spawner, ItemUseId itemUseId, bool fromPickup)
    {
        if (!GameManager.Items.ContainsKey(item))
            return null;
        var spawned = new GameObject(item.ToString());
        spawned.transform.SetPositionAndRotation(position, rotation);
        var physicalItem = spawned.AddComponent<PhysicalItem>();
        physicalItem.ItemType = item;
        var mine = spawned.AddComponent<Landmine>();
        var light = new GameObject("Light");
        light.transform.SetParent(spawned.transform, false);
        var vfx = light.AddComponent<MineVfx>();
        vfx.meshRenderer = light.AddComponent<MeshRenderer>();
        var material = new Material(MineVfx.LightShader) { name = "Mine Light" };
        material.SetColor("_BaseColor", new Color(1f, 0.45f, 0.1f));
        material.SetColor("_EmissiveColor", new Color(1f, 0.45f, 0.1f));
        vfx.meshRenderer.sharedMaterial = material;
        if (item == ItemType.Landmine && spawner != null)
            mine.ServerInitialize(LandmineArmType.TwistAmount, spawner, itemUseId);
        SpawnedItems.Add(physicalItem);
        return physicalItem;
    }
}

public class PoolableParticleSystem : MonoBehaviour
{
    public event Action ReturnedToPool;
    public bool IsPlaying;

    public void Play(bool restart) => IsPlaying = true;

    // The pool takes the effect back once it has played.
    public void ReturnToPool()
    {
        IsPlaying = false;
        ReturnedToPool?.Invoke();
    }
}

public static class VfxPersistentData
{
    // One pooled effect of each type is enough for the host.
    public static readonly Dictionary<VfxType, PoolableParticleSystem> Pool = new();

    public static bool TryGetPooledVfx(VfxType type, out PoolableParticleSystem vfx) => Pool.TryGetValue(type, out vfx) && !vfx.IsPlaying;
}

public static class VfxManager
{
    public static void PlayPooledVfxLocalOnly(VfxType type, Vector3 position, Quaternion rotation, Vector3 scale, uint netId, bool attach, float delay, Transform parent)
    {
        if (VfxPersistentData.TryGetPooledVfx(type, out var vfx))
        {
            vfx.transform.SetPositionAndRotation(position, rotation);
            vfx.Play(restart: true);
        }
    }
}

public class TeamColorVfxHandler : MonoBehaviour
{
    public Team team;

    public void SetTeam(Team team) => this.team = team;
}

public static class GameplayCameraManager
{
    // Only explosions near enough to the local player flash the screen.
    public static bool ShouldPlayImpactFrameForExplosion(Vector3 position, float range, float distanceSquared)
    {
        var player = GameManager.LocalPlayerInfo;
        return player != null && Math.Pow((position - player.transform.position).magnitude, 2) <= distanceSquared;
    }
}

public static class CameraModuleController
{
    public static ImpactFrameController ImpactFrameController;
    public static ScreenshakeSettings LastShake;

    public static void PlayImpactFrame(Vector3 position, Team team)
    {
        ImpactFrameController.SetTeam(team);
        ImpactFrameController.SetImpactFrameEnabled(true);
    }

    public static void Shake(ScreenshakeSettings settings, Vector3 position, float strength, float duration) => LastShake = settings;
}

public class ImpactFrameController : MonoBehaviour
{
    public ImpactFrameFeature impactFrame;
    public Team team;
    public bool impactFrameEnabled;

    public void SetTeam(Team team) => this.team = team;

    public void SetImpactFrameEnabled(bool impactFrameEnabled) => this.impactFrameEnabled = impactFrameEnabled;
}

[AttributeUsage(AttributeTargets.Method)]
public class CCommandAttribute : Attribute
{
    public readonly string name, description;

    public CCommandAttribute(string name, string description, bool hidden, bool serverOnly) => (this.name, this.description) = (name, description);
}

// The game's console: runs the [CCommand] method of that name in the assemblies built on the game.
public static class GameConsole
{
    public static bool Run(string command)
    {
        var method = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(GameConsole).Assembly.GetName().Name))
            .SelectMany(a => a.GetTypes())
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .FirstOrDefault(m => m.GetCustomAttribute<CCommandAttribute>()?.name == command);
        method?.Invoke(null, null);
        return method != null;
    }
}

namespace Game.Rendering.ImpactFrame
{
    // The full-screen flash's render feature.
    public class ImpactFrameFeature : UnityEngine.Object
    {
        public PassSettings passSettings = new();

        public class PassSettings
        {
            public bool useLut = true;
            public Texture2D lut;
            public float blend = 1f;
            public bool invert;
            public int steps = 3;
            public Color colorA, colorB;
        }
    }
}
