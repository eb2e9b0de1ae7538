/*
 * Gives held custom items their own look and builds their inventory icons. Each frame, Tick works
 * out which equipment objects players hold as a custom item and undoes looks that no longer match.
 * It then applies new looks, either a fitted custom model shown over hidden original renderers or
 * tinted copies of the renderers' materials. `looks` records every change so that UndoLook can
 * revert it exactly. Tinted and model materials are cached by their source material and reused
 * across equipment. MakeIcon prefers an image file and falls back to a tinted copy of the vanilla
 * icon, and ResetAll reverts every look and destroys the cached model materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MyMod;

internal static class CustomItemVisuals
{
    /// <summary>
    /// Equipment that currently shows a look, mapped to the record of what was changed, so the
    /// change can be reverted later.
    /// </summary>
    private static readonly Dictionary<Equipment, ItemLook> looks = new();
    /// <summary>
    /// One tinted copy per source material and color, shared by every renderer using that source,
    /// so re-applying a look creates no new materials.
    /// </summary>
    private static readonly Dictionary<(Material source, Color color), Material> tintMaterials = new();
    /// <summary>
    /// Per-part materials of an item's custom model, keyed by the item and by the material whose
    /// shader and properties they copy.
    /// </summary>
    private static readonly Dictionary<(CustomItem item, Material source), Material[]> modelMaterials = new();
    /// <summary>
    /// Rebuilt on every Tick: which equipment must show which item's look this frame.
    /// </summary>
    private static readonly Dictionary<Equipment, CustomItem> shouldHaveLook = new();
    /// <summary>
    /// Scratch list, so that `looks` is changed only after it has been iterated; removing entries
    /// inside the foreach would break the enumerator.
    /// </summary>
    private static readonly List<Equipment> toRestore = new();

    /// <summary>
    /// The item's inventory icon: the custom icon image if given, else the vanilla icon tinted.
    /// </summary>
    internal static Sprite MakeIcon(CustomItem item)
    {
        // LoadCustomIcon sizes the image against the vanilla icon, so it is tried only when a base
        // icon exists.
        var custom = item.BaseIcon != null ? LoadCustomIcon(item, item.BaseIcon) : null;
        if (custom != null)
            return custom;

        // Without a tint color the vanilla sprite is returned as is, and a null BaseIcon gives
        // null.
        return item.BaseIcon != null && item.TintColor is { } color
            ? MakeTintedIcon(item, item.BaseIcon, color)
            : item.BaseIcon;
    }

    private static Sprite MakeTintedIcon(CustomItem item, Sprite original, Color color)
    {
        // ReadPixels reads from whatever render texture is active, so the caller's active texture
        // is saved here and put back in finally.
        var previousTexture = RenderTexture.active;
        RenderTexture source = null;
        try
        {
            var texture = original.texture;
            var rect = original.textureRect;

            // Sprite textures are often not readable, so their pixels are blitted onto a
            // temporary render texture and read from there.
            source = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(texture, source);
            RenderTexture.active = source;

            // Only the sprite's own rectangle is read, so a sprite packed into an atlas yields
            // just its region.
            var icon = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            icon.ReadPixels(rect, 0, 0);

            // Tint by brightness instead of multiplying (black would stay black), keeping each
            // pixel's alpha.
            var pixels = icon.GetPixels();
            for (var i = 0; i < pixels.Length; i++)
            {
                var pixel = pixels[i];
                var brightness = pixel.r * 0.299f + pixel.g * 0.587f + pixel.b * 0.114f;
                // Example with color (0.45, 0.8, 1): a white pixel (brightness 1) gets factor 1.35
                // and becomes (0.61, 1.08, 1.35), while a black pixel gets 0.25 and becomes a dim
                // (0.11, 0.2, 0.25). The lerp then keeps 15% of the original color.
                var tinted = color * (0.25f + brightness * 1.10f);
                tinted = Color.Lerp(pixel, tinted, 0.85f);
                tinted.a = pixel.a;
                pixels[i] = tinted;
            }

            icon.SetPixels(pixels);
            // Apply uploads the changed pixels, without which the sprite would show the texture's
            // previous contents.
            icon.Apply();
            icon.name = item.DisplayName + " Icon";

            // Sprite.Create takes the pivot as a 0–1 fraction, so the pixel pivot is divided by
            // the rect size; a (32, 32) pivot in a 64×64 rect becomes (0.5, 0.5).
            var pivot = new Vector2(original.pivot.x / original.rect.width, original.pivot.y / original.rect.height);
            var sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), pivot, original.pixelsPerUnit);
            sprite.name = item.DisplayName + " Icon";
            return sprite;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{item}: couldn't make the tinted icon, using the {item.BaseItem} icon instead. ({e.Message})");
            return original;
        }
        finally
        {
            // Runs on success and on failure alike, so the temporary texture is always released
            // and the active target restored.
            RenderTexture.active = previousTexture;
            if (source != null)
                RenderTexture.ReleaseTemporary(source);
        }
    }

    /// <summary>
    /// Loads the custom icon image, sized like the vanilla one, or returns null to use the tinted
    /// vanilla icon.
    /// </summary>
    private static Sprite LoadCustomIcon(CustomItem item, Sprite baseIcon)
    {
        var path = Path.Combine(CustomItemModel.PluginFolder, item.IconFile.Value);
        // An empty IconFile or a missing file returns null without any warning, which selects the
        // tinted icon.
        if (item.IconFile.Value.Length == 0 || !File.Exists(path))
            return null;
        try
        {
            // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
            // decoded image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(texture);
                Plugin.Log.LogWarning($"{item}: the icon {path} isn't a PNG or JPG, using the {item.BaseItem} icon.");
                return null;
            }
            texture.name = item.DisplayName + " Custom Icon";
            texture.wrapMode = TextureWrapMode.Clamp;

            // Same world size as the vanilla icon (pixels per unit scale with the image).
            var pixelsPerUnit = baseIcon.pixelsPerUnit * texture.width / Mathf.Max(1f, baseIcon.rect.width);
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), pixelsPerUnit);
            sprite.name = item.DisplayName + " Custom Icon";
            Plugin.Log.LogInfo($"{item}: using custom icon {Path.GetFileName(path)} ({texture.width}x{texture.height}).");
            return sprite;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{item}: couldn't load the icon {path} ({e.Message}), using the {item.BaseItem} icon.");
            return null;
        }
    }

    /// <summary>
    /// Re-applies the held custom items' looks each frame; looks on equipment that no player
    /// holds as that item anymore are undone.
    /// </summary>
    internal static void Tick()
    {
        // Rebuilt from nothing on each call, so equipment that is put away or switched drops out
        // of the map on the next frame.
        shouldHaveLook.Clear();
        CheckPlayer(GameManager.LocalPlayerInfo);
        var remote = GameManager.RemotePlayers;
        if (remote != null)
            foreach (var player in remote)
                CheckPlayer(player);

        // Undo the looks that no player is supposed to have anymore.
        toRestore.Clear();
        // A look is undone when its equipment is no longer needed or is now held as a different
        // custom item. In the second case, Restore removes the entry and the loop below applies
        // the new item's look fresh.
        foreach (var look in looks)
            if (!shouldHaveLook.TryGetValue(look.Key, out var item) || item != look.Value.Item)
                toRestore.Add(look.Key);
        foreach (var equipment in toRestore)
            Restore(equipment);

        // Apply the new looks.
        foreach (var entry in shouldHaveLook)
        {
            var equipment = entry.Key;
            // Existing looks are left in place, so materials and models aren't rebuilt every
            // frame.
            if (!looks.TryGetValue(equipment, out var look))
            {
                look = ApplyLook(equipment, entry.Value);
                looks[equipment] = look;
            }
            // The model is only visible while the equipment's own (hidden) renderer is enabled.
            if (look.ModelRenderer != null && look.Hidden.Count > 0)
                look.ModelRenderer.enabled = look.Hidden[0] != null && look.Hidden[0].enabled;
        }
    }

    internal static void ResetAll()
    {
        // Keys are copied first because Restore removes entries from `looks`.
        foreach (var equipment in new List<Equipment>(looks.Keys))
            Restore(equipment);
        // Only the model material cache is destroyed and cleared; the tinted materials stay
        // cached.
        foreach (var materials in modelMaterials.Values)
            foreach (var material in materials)
                UnityEngine.Object.Destroy(material);
        modelMaterials.Clear();
    }

    private static void CheckPlayer(PlayerInfo player)
    {
        if (player == null || player.Inventory == null)
            return;
        if (!CustomItems.TryGetHeld(player.Inventory, out var item))
            return;

        // Both hands are checked, and CheckHand gives the look only to equipment of the item's
        // HeldEquipment type, so unrelated equipment in the other hand is left alone.
        CheckHand(player.LeftHandEquipmentSwitcher, item);
        CheckHand(player.RightHandEquipmentSwitcher, item);
    }

    private static void CheckHand(EquipmentSwitcher hand, CustomItem item)
    {
        var equipment = hand != null ? hand.CurrentEquipment : null;
        if (equipment != null && equipment.Type == item.HeldEquipment)
            shouldHaveLook[equipment] = item;
    }

    internal static List<Renderer> GetMeshRenderers(Component equipment)
    {
        var result = new List<Renderer>();
        // Inactive children are included, and only mesh and skinned-mesh renderers count, so other
        // renderer kinds are never tinted, hidden or measured.
        foreach (var renderer in equipment.GetComponentsInChildren<Renderer>(true))
            if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                result.Add(renderer);
        return result;
    }

    private static ItemLook ApplyLook(Equipment equipment, CustomItem item)
    {
        var look = new ItemLook { Item = item };
        var renderers = GetMeshRenderers(equipment);

        // A custom model (if there is one) replaces the equipment's own meshes. If that fails, the
        // tint below is applied instead — a model must never leave the character invisible.
        var model = item.Model.Mesh;
        // A model needs at least one renderer to measure against and to borrow a material from;
        // otherwise the tint path is used.
        if (model != null && renderers.Count > 0)
        {
            try
            {
                ShowCustomModel(equipment, renderers, item, model, look);
                return look;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{item}: couldn't show the custom model, using the {item.BaseItem} instead. ({e})");
                // Whatever the failed attempt had already created or hidden is reverted, and a
                // fresh record keeps the tint branch from mixing with it.
                UndoLook(look);
                look = new ItemLook { Item = item };
            }
        }

        // With neither a model nor a tint color the look stays empty but is still stored, so Tick
        // doesn't retry it every frame.
        if (item.TintColor is Color color)
            foreach (var renderer in renderers)
            {
                var original = renderer.sharedMaterials;
                var tinted = new Material[original.Length];
                for (var i = 0; i < original.Length; i++)
                    tinted[i] = GetTintMaterial(original[i], color);
                // The original material arrays are kept so that UndoLook can put them back.
                look.Tinted.Add((renderer, original));
                renderer.sharedMaterials = tinted;
            }

        return look;
    }

    /// <summary>
    /// Shows the fitted custom model in place of the equipment's own renderers, which stay hidden
    /// while the look lasts.
    /// </summary>
    private static void ShowCustomModel(Equipment equipment, List<Renderer> originalRenderers, CustomItem item, Mesh model, ItemLook look)
    {
        var (instance, renderer) = CreateFittedModel(equipment.transform, originalRenderers, item, model, "in hand");
        look.Model = instance;
        look.ModelRenderer = renderer;

        // Hide the equipment's own renderers; the model replaces them.
        foreach (var originalRenderer in originalRenderers)
        {
            // forceRenderingOff hides the renderer but leaves its `enabled` flag to the game,
            // which Tick reads to show or hide the model.
            originalRenderer.forceRenderingOff = true;
            look.Hidden.Add(originalRenderer);
        }
    }

    /// <summary>
    /// Spawns the fitted custom model under <paramref name="root"/>: longest and flattest axes onto
    /// the original renderers' own, then the item's scale, rotation (degrees), offset and materials.
    /// </summary>
    internal static (GameObject, MeshRenderer) CreateFittedModel(Transform root, List<Renderer> originalRenderers, CustomItem item, Mesh model, string where)
    {
        // Measured in the root's local space, because the model becomes a child of root and its
        // position, rotation and scale are set in that space.
        var originalBounds = MeasureInLocalSpace(root, originalRenderers);
        var modelBounds = model.bounds;

        // Example: a model of size (0.1, 0.5, 2) gives longest axis z and flat axis y, the longer
        // of the remaining two.
        var (modelLong, modelFlat) = LongestTwoAxes(modelBounds.size);
        var (originalLong, originalFlat) = LongestTwoAxes(originalBounds.size);

        // Turn the model so its longest and flattest axes point where the original's do, then
        // apply the rotation setting (degrees).
        var frame = Quaternion.LookRotation(AxisVector(originalLong), AxisVector(originalFlat))
                    * Quaternion.Inverse(Quaternion.LookRotation(AxisVector(modelLong), AxisVector(modelFlat)))
                    * Quaternion.Euler(CustomItemModel.ParseVector(item.ModelRotation.Value));

        // Size: the turned model's extent along the original's longest axis matches it, times the
        // scale setting.
        var scaled = RotatedSize(frame, modelBounds.size);
        // Example: the original spans 0.3 along its longest axis and the turned model spans 2, so
        // with a scale setting of 1 the result is 0.15. The 1e-4 floor avoids dividing by zero for
        // a flat or empty mesh.
        var scale = originalBounds.size[originalLong] / Mathf.Max(scaled[originalLong], 1e-4f) * item.ModelScale.Value;

        // Placement: bounds centers on top of each other, plus the offset setting.
        var localPosition = originalBounds.center
                            - frame * (modelBounds.center * scale)
                            + CustomItemModel.ParseVector(item.ModelOffset.Value);

        // Model materials are based on the first material of the renderer with the largest
        // world-space bounds. They are made before the model, so if that fails no model is left
        // behind: the caller only records it once it is returned.
        var materials = GetModelMaterials(item, LargestRenderer(originalRenderers).sharedMaterial);
        var instance = new GameObject(item.DisplayName + " Model");
        // Uses the first original renderer's layer, so cameras and culling treat the model like
        // the equipment it replaces.
        instance.layer = originalRenderers[0].gameObject.layer;
        instance.transform.SetParent(root, false);
        instance.transform.localPosition = localPosition;
        instance.transform.localRotation = frame;
        instance.transform.localScale = Vector3.one * scale;
        instance.AddComponent<MeshFilter>().sharedMesh = model;
        var renderer = instance.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;

        Plugin.Log.LogInfo(
            $"{item}: custom model placed {where}. {item.BaseItem} size {originalBounds.size}, " +
            $"model size {modelBounds.size}, scale {scale:0.###}.");
        return (instance, renderer);
    }

    private static void Restore(Equipment equipment)
    {
        if (!looks.TryGetValue(equipment, out var look))
            return;
        UndoLook(look);
        looks.Remove(equipment);
    }

    /// <summary>
    /// Puts the original materials back, shows the hidden renderers again and destroys the model.
    /// Safe on a destroyed instance.
    /// </summary>
    private static void UndoLook(ItemLook look)
    {
        // Renderers can be destroyed while a look lasts; Unity's null comparison skips them.
        foreach (var (renderer, materials) in look.Tinted)
            if (renderer != null)
                renderer.sharedMaterials = materials;
        foreach (var renderer in look.Hidden)
            if (renderer != null)
                renderer.forceRenderingOff = false;
        if (look.Model != null)
            UnityEngine.Object.Destroy(look.Model);
    }

    /// <summary>Local-space bounds of the renderers together (they aren't all children of the same transform).</summary>
    private static Bounds MeasureInLocalSpace(Transform root, List<Renderer> renderers)
    {
        // If no renderer has a mesh, the result stays an empty box at the origin.
        var initialized = false;
        var result = new Bounds();
        foreach (var renderer in renderers)
        {
            Bounds local;
            if (renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
                local = filter.sharedMesh.bounds;
            else if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                local = skinned.sharedMesh.bounds;
            else
                continue;

            var min = local.min;
            var max = local.max;
            // The three low bits of i select min or max per axis, giving all eight corners; i = 5
            // (binary 101) gives (max.x, min.y, max.z).
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
                // Each corner goes from mesh space through the renderer's own transform into root
                // space, so the renderers' differing positions, rotations and scales are all
                // counted.
                var point = root.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                if (!initialized)
                {
                    result = new Bounds(point, Vector3.zero);
                    initialized = true;
                }
                else
                    result.Encapsulate(point);
            }
        }
        return result;
    }

    private static Renderer LargestRenderer(List<Renderer> renderers)
    {
        var best = renderers[0];
        // Starting below zero makes sure some renderer is chosen even if every volume is zero; on
        // equal volumes the earlier renderer wins.
        var bestVolume = -1f;
        foreach (var renderer in renderers)
        {
            var size = renderer.bounds.size;
            var volume = size.x * size.y * size.z;
            if (volume > bestVolume)
            {
                bestVolume = volume;
                best = renderer;
            }
        }
        return best;
    }

    /// <summary>The longest axis and the longer of the other two: (longest, flat axis).</summary>
    private static (int longest, int flat) LongestTwoAxes(Vector3 size)
    {
        // Ties favor x, then y. Example: size (1, 3, 2) gives longest y (1), then compares z (2)
        // against x (1), so the flat axis is z.
        var longest = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        var second = (longest + 1) % 3;
        var third = (longest + 2) % 3;
        var flat = size[second] >= size[third] ? second : third;
        return (longest, flat);
    }

    private static Vector3 AxisVector(int axis)
    {
        // 0 is x, 1 is y, and any other value is z.
        return axis == 1 ? Vector3.up : axis == 0 ? Vector3.right : Vector3.forward;
    }

    /// <summary>How big (per axis) a box of <paramref name="size"/> looks under <paramref name="rotation"/>.</summary>
    private static Vector3 RotatedSize(Quaternion rotation, Vector3 size)
    {
        // Each edge of the box is rotated separately, and summing the absolute components per axis
        // gives the axis-aligned size of the rotated box. A 90° turn about y makes (2, 1, 0.5)
        // into (0.5, 1, 2).
        var ax = rotation * new Vector3(size.x, 0, 0);
        var ay = rotation * new Vector3(0, size.y, 0);
        var az = rotation * new Vector3(0, 0, size.z);
        return new Vector3(
            Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
            Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
            Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
    }

    /// <summary>A copy of the material with the original's color replaced by the item's (shared, cached).</summary>
    internal static Material GetTintMaterial(Material original, Color color)
    {
        // Empty material slots stay empty, so the tinted array lines up with the original one.
        if (original == null)
            return original;
        var key = (original, color);
        // The color is part of the key, so two items with different tints never share a copy.
        if (tintMaterials.TryGetValue(key, out var tinted))
            return tinted;

        tinted = new Material(original);
        tinted.name = original.name + " (Tinted)";
        TintMaterial(tinted, original, color);

        tintMaterials[key] = tinted;
        return tinted;
    }

    /// <summary>
    /// The custom model's materials: the original's shader with the file's own texture and color.
    /// TintModel off skips the tint (model stays as authored). Cached per item + original material.
    /// </summary>
    private static Material[] GetModelMaterials(CustomItem item, Material originalMaterial)
    {
        if (modelMaterials.TryGetValue((item, originalMaterial), out var materials))
            return materials;

        var parts = item.Model.Parts;
        var array = new Material[parts.Count];
        var textureSlots = new List<string>();
        // One material per model part, in the order of the parts.
        for (var i = 0; i < parts.Count; i++)
            array[i] = MakeModelMaterial(item, originalMaterial, parts[i], i, textureSlots);

        // Logged once per cached set, to help when textures or colors don't show.
        {
            var shader = originalMaterial.shader;
            var properties = new List<string>();
            for (var i = 0; i < shader.GetPropertyCount(); i++)
                properties.Add($"{shader.GetPropertyName(i)} ({shader.GetPropertyType(i)})");
            Plugin.Log.LogInfo(
                $"{item}: made {array.Length} model material(s) from '{originalMaterial.name}' " +
                $"(shader '{shader.name}'), " +
                $"tint {(item.TintModel.Value && item.TintColor.HasValue ? "on" : "off")}. " +
                $"Texture slots: {(textureSlots.Count > 0 ? string.Join(", ", textureSlots) : "none found")}. " +
                $"Shader properties: {string.Join(", ", properties)}");
        }

        modelMaterials[(item, originalMaterial)] = array;
        return array;
    }

    /// <summary>
    /// One material per model part: the original's shader, the part's texture, and — when
    /// TintModel is on and TintColor set — the tint. Otherwise the part's own file colors.
    /// </summary>
    private static Material MakeModelMaterial(CustomItem item, Material originalMaterial, ModelPart part, int index, List<string> textureSlots)
    {
        // The copy keeps the original's shader and every property, so only the overrides below
        // differ from it.
        var material = new Material(originalMaterial);
        material.name = $"{item.DisplayName} Model {index}";

        // Every common texture slot, so whatever the shader samples gets the custom texture.
        var texture = part.Texture ? part.Texture : Texture2D.whiteTexture;
        foreach (var slot in new[] { "_BaseMap", "_MainTex", "_BaseColorMap", "_AlbedoMap", "_Albedo" })
            if (material.HasProperty(slot))
            {
                material.SetTexture(slot, texture);
                // Tiling and offset are reset, so the original material's texture layout doesn't
                // carry over to the model's UVs.
                material.SetTextureScale(slot, Vector2.one);
                material.SetTextureOffset(slot, Vector2.zero);
                // The slots are recorded only for the first part, since every part copies the same
                // material and has the same slots.
                if (index == 0)
                    textureSlots.Add(slot);
            }

        if (item.TintModel.Value && item.TintColor is Color color)
            TintMaterial(material, originalMaterial, color);
        else
        {
            // No tint: the part's own file color, onto every color slot (texture * color).
            foreach (var slot in new[] { "_BaseColor", "_Color", "_MainColor", "_Albedo" })
                if (material.HasProperty(slot))
                    material.SetColor(slot, part.Color);
            // Extra tint slots are set to white so they don't multiply over the file's own colors.
            foreach (var slot in new[] { "_Tint", "_TintColor" })
                if (material.HasProperty(slot))
                    material.SetColor(slot, Color.white);
        }

        // Double-sided parts are drawn without backface culling.
        if (part.DoubleSided && material.HasProperty("_CullMode"))
            material.SetFloat("_CullMode", 0f);

        return material;
    }

    /// <summary>
    /// Sets the tint on every known color property the shader has, plus some metallic shine. If
    /// none of the color properties exist, the shader's properties are logged once.
    /// </summary>
    private static void TintMaterial(Material material, Material original, Color color)
    {
        var tinted = false;
        // Every matching slot is set, not just the first, because a shader may mix several of
        // them.
        foreach (var slot in new[] { "_BaseColor", "_Color", "_MainColor", "_Tint", "_TintColor", "_Albedo" })
            if (material.HasProperty(slot))
            {
                material.SetColor(slot, color);
                tinted = true;
            }

        if (material.HasProperty("_Metallic"))
            material.SetFloat("_Metallic", 0.8f);
        if (material.HasProperty("_Smoothness"))
            material.SetFloat("_Smoothness", 0.7f);

        // Only when no color slot exists are the shader's properties logged, to show which names
        // it uses instead.
        if (!tinted)
            LogShaderInfoOnce(original);
    }

    /// <summary>
    /// One flag for the whole run, so at most one shader is ever listed however many materials lack
    /// a color slot.
    /// </summary>
    private static bool loggedShaderInfo;

    /// <summary>One-time list of the original material's shader properties, for debugging new shaders.</summary>
    private static void LogShaderInfoOnce(Material original)
    {
        if (loggedShaderInfo)
            return;
        loggedShaderInfo = true;

        var shader = original.shader;
        var properties = new List<string>();
        for (var i = 0; i < shader.GetPropertyCount(); i++)
            properties.Add($"{shader.GetPropertyName(i)} ({shader.GetPropertyType(i)})");
        Plugin.Log.LogWarning(
            $"Shader '{shader.name}' on material '{original.name}' has no known color property, " +
            $"so the tint may not show. Properties: {string.Join(", ", properties)}");
    }

    /// <summary>
    /// What one equipment's look changed. Tick compares Item against the item now held, and
    /// UndoLook reverts the tinted material arrays, the hidden renderers and the spawned model.
    /// </summary>
    private sealed class ItemLook
    {
        public CustomItem Item;
        public GameObject Model;
        public MeshRenderer ModelRenderer;
        public readonly List<(Renderer renderer, Material[] materials)> Tinted = new();
        public readonly List<Renderer> Hidden = new();
    }
}
