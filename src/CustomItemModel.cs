/*
 * The custom model of an item: {AssetFolder}/{FileName}.glb in the plug-in's folder, read with
 * SharpGLTF into one Mesh with a sub-mesh, and a ModelPart, per primitive. Also the plug-in's
 * folder, which the item's files are found in, and the reader of the "x, y, z" model settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Gltf = SharpGLTF.Schema2;

namespace MyMod;

internal sealed class CustomItemModel
{
    internal static readonly string PluginFolder = Path.GetDirectoryName(typeof(CustomItemModel).Assembly.Location);

    // Null without a model file, or when it can't be read; the held item is tinted instead.
    internal Mesh Mesh;
    internal readonly List<ModelPart> Parts = new();

    /// <summary>"x, y, z" with a dot as the decimal point, as ExplosionColor is read; zero if it can't be read.</summary>
    internal static Vector3 ParseVector(string text)
    {
        var parts = text.Split(',');
        if (parts.Length >= 3
            && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            && float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            return new Vector3(x, y, z);
        return Vector3.zero;
    }

    internal static CustomItemModel Load(CustomItem item)
    {
        var model = new CustomItemModel();
        var path = Path.Combine(PluginFolder, item.AssetFolder, item.FileName + ".glb");
        if (!File.Exists(path))
            return model;
        try
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int[]>();
            foreach (var primitive in Gltf.ModelRoot.Load(path).LogicalMeshes.SelectMany(m => m.Primitives))
            {
                var start = vertices.Count;
                // Mirroring x turns glTF's right-handed axes into Unity's left-handed ones.
                var positions = primitive.GetVertexAccessor("POSITION").AsVector3Array();
                vertices.AddRange(positions.Select(p => new Vector3(-p.X, p.Y, p.Z)));
                // glTF's texture rows start at the top, Unity's at the bottom.
                var texCoords = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                uv.AddRange(Enumerable.Range(0, positions.Count).Select(i => texCoords == null ? Vector2.zero : new Vector2(texCoords[i].X, 1 - texCoords[i].Y)));
                // The mirror turns faces inside out, so each triangle's winding is reversed.
                triangles.Add(primitive.GetTriangleIndices().SelectMany(t => new[] { start + t.Item1, start + t.Item3, start + t.Item2 }).ToArray());
                model.Parts.Add(ReadPart(primitive.Material));
            }
            var mesh = new Mesh { name = item.FileName, vertices = vertices.ToArray(), uv = uv.ToArray(), subMeshCount = triangles.Count };
            for (var i = 0; i < triangles.Count; i++)
                mesh.SetTriangles(triangles[i], i);
            model.Mesh = mesh;
            Plugin.Log.LogInfo($"{item}: loaded the model {Path.GetFileName(path)} ({model.Parts.Count} part(s), {vertices.Count} vertices).");
            return model;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{item}: couldn't read the model {path} ({e.Message}), using the tint.");
            return new CustomItemModel();
        }
    }

    // The primitive's base color and base color texture, and whether it is double-sided.
    private static ModelPart ReadPart(Gltf.Material material)
    {
        var part = new ModelPart { Color = Color.white, DoubleSided = material?.DoubleSided ?? false };
        if (material?.FindChannel("BaseColor") is { } channel)
        {
            part.Color = new Color(channel.Color.X, channel.Color.Y, channel.Color.Z, channel.Color.W);
            var image = channel.Texture?.PrimaryImage?.Content;
            if (image is { IsEmpty: false } content)
            {
                part.Texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A texture that isn't a PNG or JPG leaves the part untextured.
                if (!part.Texture.LoadImage(content.Content.ToArray()))
                    part.Texture = null;
            }
        }
        return part;
    }
}

/// <summary>One primitive of a custom model, drawn with a material of its own.</summary>
internal sealed class ModelPart
{
    // Null for an untextured part.
    internal Texture2D Texture;
    internal Color Color;
    internal bool DoubleSided;
}
