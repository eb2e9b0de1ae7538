/*
 * The freeze mine's blue explosion and its sound, the blue flash and the blue
 * light, each against the landmine's or the option turned off.
 */
using System.IO;
using System.Linq;
using FMODUnity;
using UnityEngine;
using Xunit;

public class PresentationTests : GameTest
{
    /// <summary>
    /// Every call plants a new freeze mine for the local player, so each explosion has a fresh one.
    /// </summary>
    private static PhysicalItem PlantFreezeMine()
    {
        Host.Hold(Host.Local, Host.FreezeMine);
        return Host.Plant(Host.Local);
    }

    private static void Explode(PhysicalItem item) => item.gameObject.GetComponent<Landmine>().ServerExplode();

    [Fact]
    public void Explosion_IsTintedUntilItGoesBackToItsPool_WithTheIceBurstWhenAsked()
    {
        // The pooled explosion is searched with inactive children included, since it is idle until
        // played.
        var sparks = Host.Explosion.GetComponentsInChildren<ParticleSystem>(true)[0];
        var light = sparks.gameObject.GetComponent<Light>();
        var renderer = sparks.gameObject.GetComponent<ParticleSystemRenderer>();
        // The material is kept to check that the original instance, not a copy, comes back.
        var material = renderer.sharedMaterial;
        Explode(PlantFreezeMine());
        Assert.True(Host.Explosion.IsPlaying);
        Assert.True(IsBlue(sparks.main.startColor.colorMin) && IsBlue(light.color));
        Assert.True(IsBlue(renderer.sharedMaterial.GetColor("_Color")));
        Assert.True(IsBlue(sparks.colorOverLifetime.color.gradient.colorKeys[0].color));
        // ExtraIceBurst is off by default, so only the explosion plays.
        Assert.False(Host.IceBurst.IsPlaying);

        // Going back to the pool undoes the tint: the orange colors return and the renderer has
        // its original material again.
        Host.Explosion.ReturnToPool();
        Assert.Equal(new Color(1f, 0.5f, 0f), sparks.main.startColor.colorMin);
        Assert.Equal(new Color(1f, 0.6f, 0.2f), light.color);
        Assert.Same(material, renderer.sharedMaterial);

        Host.SetConfig("ExtraIceBurst", "true");
        try
        {
            Explode(PlantFreezeMine());
            // With ExtraIceBurst on, the freeze mine's explosion also plays the ice burst.
            Assert.True(Host.IceBurst.IsPlaying);
        }
        finally
        {
            Host.SetConfig("ExtraIceBurst", "false");
        }
    }

    [Fact]
    public void Sound_IsTheItemsOwnFileElseTheFreezeBombOrTheLandmineEvent()
    {
        // The three explosions, in order: the default (freeze bomb sound), the setting off (the
        // landmine event), then a sound file present with the setting still off.
        Explode(PlantFreezeMine());
        Host.SetConfig("FreezeBombSound", "false");
        Explode(PlantFreezeMine());
        // A one-byte file is enough for its path to be what is played.
        File.WriteAllBytes(AssetPath(".wav"), new byte[] { 0 });
        try
        {
            Explode(PlantFreezeMine());
        }
        finally
        {
            File.Delete(AssetPath(".wav"));
            Host.SetConfig("FreezeBombSound", "true");
        }
        var sounds = GameManager.AudioSettings;
        // The constructor clears Played before each test, so exactly these three sounds are
        // recorded, in order.
        Assert.Equal(new[] { sounds.FreezeBombExplosionEvent.Path, sounds.LandmineExplosionEvent.Path, AssetPath(".wav") }, RuntimeManager.Played.Select(s => s.What));
    }

    [Fact]
    public void Flash_OfAFreezeMineIsTintedUntilItEnds_OtherFlashesKeepTheirColors()
    {
        var pass = Host.Flash.passSettings;
        // The flash's LUT and color are captured before the explosion to check they are restored.
        var (lut, colorA) = (pass.lut, pass.colorA);
        Explode(PlantFreezeMine());
        // The freeze mine's flash swaps in a new LUT texture rather than editing the shared one.
        Assert.NotSame(lut, pass.lut);
        Assert.True(IsBlue(pass.colorA) && IsBlue(pass.lut.GetPixels()[3]));

        // Turning the impact frame off ends the flash, which puts back the original LUT object and
        // color.
        CameraModuleController.ImpactFrameController.SetImpactFrameEnabled(false);
        Assert.Same(lut, pass.lut);
        Assert.Equal(colorA, pass.colorA);

        // A flash not caused by a freeze mine, here a red team's, keeps the original color.
        CameraModuleController.PlayImpactFrame(Vector3.zero, Team.Red);
        Assert.Equal(colorA, pass.colorA);

        Host.SetConfig("BlueFlash", "false");
        try
        {
            Explode(PlantFreezeMine());
            Assert.Equal(colorA, pass.colorA);
        }
        finally
        {
            Host.SetConfig("BlueFlash", "true");
        }
    }

    [Fact]
    public void Light_OfAPlantedFreezeMineIsRecolored_ALandminesIsKept()
    {
        // This is the planted landmine's light color, both before and after recoloring is turned
        // off.
        var orange = new Color(1f, 0.3f, 0.05f);
        var freezeMine = PlantFreezeMine().GetComponentsInChildren<MineVfx>(true)[0];
        Assert.True(IsBlue(freezeMine.litColor) && IsBlue(freezeMine.meshRenderer.material.GetColor("_BaseColor")));
        // The emission color follows the recolored light, so the glow and the light match.
        Assert.Equal(freezeMine.litColor, freezeMine.meshRenderer.material.GetColor("_EmissionColor"));

        Host.Hold(Host.Remote, ItemType.Landmine);
        var landmine = Host.Plant(Host.Remote).GetComponentsInChildren<MineVfx>(true)[0];
        Assert.Equal(orange, landmine.litColor);
        Assert.Equal(orange, landmine.meshRenderer.material.GetColor("_EmissionColor"));

        Host.SetConfig("BlueLight", "false");
        try
        {
            // With BlueLight off, a newly planted freeze mine keeps the landmine's orange.
            Assert.Equal(orange, PlantFreezeMine().GetComponentsInChildren<MineVfx>(true)[0].litColor);
        }
        finally
        {
            Host.SetConfig("BlueLight", "true");
        }
    }
}
