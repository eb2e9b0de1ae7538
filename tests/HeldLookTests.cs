/*
 * The held freeze mine's light-blue tint, and the custom model in its place.
 */
using System.IO;
using System.Linq;
using MyMod;
using SharpGLTF.Memory;
using UnityEngine;
using Xunit;
using Gltf = SharpGLTF.Schema2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

public class HeldLookTests : GameTest
{
    [Fact]
    public void Tint_ShowsWhileHeldAndTheOriginalComesBackOnSwitching()
    {
        var renderer = LandmineRenderer(Host.Remote);
        var original = renderer.sharedMaterial;
        Host.Hold(Host.Remote, Host.FreezeMine);
        Host.Frame();
        Assert.Equal(TintColor, renderer.sharedMaterial.GetColor("_BaseColor"));
        Assert.Equal(new Color(0.5f, 0.45f, 0.4f), original.GetColor("_BaseColor"));

        Host.Hold(Host.Remote, ItemType.Landmine);
        Host.Frame();
        Assert.Same(original, renderer.sharedMaterial);
    }

    [Fact]
    public void Model_StandsInForTheLandmineFittedToItsLongestSideAndScaled()
    {
        WriteModel(AssetPath(".glb"));
        try
        {
            FreezeMine.Item.Model = CustomItemModel.Load(FreezeMine.Item);
            // Mirrored into Unity's left-handed axes, each triangle turned to keep its face.
            Assert.Equal(-2f, FreezeMine.Item.Model.Mesh.vertices[1].x);
            // The second primitive's vertices follow the first's three, as 3 to 5; the file's
            // order 3, 4, 5 comes out as 3, 5, 4.
            Assert.Equal(new[] { 3, 5, 4 }, FreezeMine.Item.Model.Mesh.GetTriangles(1));
            // ModelScale is read when the held item is drawn, so it is set before Hold and Frame.
            Host.SetConfig("ModelScale", "2");
            Host.Hold(Host.Local, Host.FreezeMine);
            Host.Frame();
            var model = Host.Local.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Freeze Mine Model");
            // The landmine body stays in place but isn't rendered while the model is shown.
            Assert.True(LandmineRenderer(Host.Local).forceRenderingOff);
            // The model's longest side (2 along x) lies along the landmine's (0.3 along x), twice.
            Assert.Equal(0.6f, model.bounds.size.x, 4);
            // Materials follow the primitives' order: the blue double-sided one first, then the
            // white one.
            Assert.Equal(new[] { new Color(0f, 0f, 1f), Color.white }, model.sharedMaterials.Select(m => m.GetColor("_BaseColor")));
            // These are Unity's cull mode values: 0 is no culling for the double-sided material, 2
            // is back-face culling for the one-sided one.
            Assert.Equal(new[] { 0f, 2f }, model.sharedMaterials.Select(m => m.GetFloat("_CullMode")));
        }
        finally
        {
            File.Delete(AssetPath(".glb"));
            // An empty CustomItemModel means no model, so later tests see the tinted landmine
            // again.
            FreezeMine.Item.Model = new CustomItemModel();
            Host.SetConfig("ModelScale", "1");
        }
    }

    [Fact]
    public void UnreadableModel_IsLoggedAndTheTintIsUsed()
    {
        // Any bytes that aren't glTF binary will do; Load is expected to log and return, not
        // throw.
        File.WriteAllText(AssetPath(".glb"), "not a model");
        try
        {
            Assert.Contains("couldn't read the model", Logged(() => FreezeMine.Item.Model = CustomItemModel.Load(FreezeMine.Item)));
            Host.Hold(Host.Local, Host.FreezeMine);
            Host.Frame();
            // The failed load leaves no model, so the held landmine is tinted as usual.
            Assert.Equal(TintColor, LandmineRenderer(Host.Local).sharedMaterial.GetColor("_BaseColor"));
        }
        finally
        {
            File.Delete(AssetPath(".glb"));
            FreezeMine.Item.Model = new CustomItemModel();
        }
    }

    // Two primitives, each a triangle across a box: a blue double-sided one 2 x 0.5 x 1, and a
    // white one-sided one of 0.5.
    private static void WriteModel(string path)
    {
        var root = Gltf.ModelRoot.CreateModel();
        var mesh = root.CreateMesh("freeze mine");
        foreach (var (size, color, doubleSided) in new[] { (new Vector3(2f, 0.5f, 1f), new Vector4(0f, 0f, 1f, 1f), true), (new Vector3(0.5f), Vector4.One, false) })
        {
            // 36 bytes hold three VEC3 float positions: 3 vertices × 3 floats × 4 bytes.
            var positions = new MemoryAccessor(new byte[36], new MemoryAccessInfo("POSITION", 0, 3, 0, Gltf.DimensionType.VEC3));
            var corners = positions.AsVector3Array();
            (corners[0], corners[1], corners[2]) = (Vector3.Zero, size, new Vector3(size.X, 0f, 0f));
            var accessor = root.CreateAccessor();
            accessor.SetVertexData(positions);
            var primitive = mesh.CreatePrimitive();
            primitive.SetVertexAccessor("POSITION", accessor);
            primitive.Material = root.CreateMaterial();
            primitive.Material.InitializePBRMetallicRoughness();
            // DoubleSided is what becomes cull mode 0 once the model is loaded.
            primitive.Material.DoubleSided = doubleSided;
            var baseColor = primitive.Material.FindChannel("BaseColor").Value;
            baseColor.Color = color;
        }
        // The path lies in FreezeMineModel/ beside the plug-in, where CustomItemModel.Load looks
        // for freeze_mine.glb.
        root.SaveGLB(path);
    }
}
