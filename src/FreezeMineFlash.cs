/*
 * Makes the impact-frame screen flash of a freeze mine blue and undoes it afterwards. Play sets
 * Pending around the game's PlayImpactFrame call. When that call reaches
 * ImpactFrameController.SetTeam, the prefix restores any earlier tint and the postfix calls Tint.
 * Tint saves each ImpactFrameFeature's LUT and two colors into saved, then writes blue versions.
 * Restore puts the saved values back and empties the list; it runs on the next SetTeam and when
 * the impact frame is turned off. The tint only happens if SetTeam is reached inside
 * PlayImpactFrame itself, because Pending is cleared as soon as that call returns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Game.Rendering.ImpactFrame;

namespace MyMod
{
    // --- Blue screen flash ---------------------------------------------------------------------
    // The screen flash of a landmine explosion is the game's impact frame. While a freeze
    // mine's flash plays (Pending), the postfix on ImpactFrameController.SetTeam tints every
    // impact frame feature's LUT and colors toward the freeze mine's color; they are put back
    // on the next SetTeam and when the impact frame turns off.
    internal static class FreezeMineFlash
    {
        /// <summary>
        /// True only while the PlayImpactFrame call inside Play is running.
        /// </summary>
        internal static bool Pending;
        private static bool loggedSettings;
        /// <summary>
        /// Holds the pre-tint values of every feature changed by the current tint. Restore empties
        /// it.
        /// </summary>
        private static readonly List<(ImpactFrameFeature Feature, Texture2D Lut, Color ColorA, Color ColorB)> saved = new List<(ImpactFrameFeature, Texture2D, Color, Color)>();

        // A blue copy per (LUT, target color) pair.
        private static readonly Dictionary<(Texture2D, Color), Texture2D> blueLuts = new Dictionary<(Texture2D, Color), Texture2D>();

        // Only the flash of a freeze mine's explosion: the other frames (a spike activation,
        // a plain hit flash) keep their own colors.
        internal static void Play(Vector3 position, Team team)
        {
            // With the option off, the flash plays in the game's own colors and Pending stays
            // false.
            if (!FreezeMine.BlueFlash.Value)
            {
                CameraModuleController.PlayImpactFrame(position, team);
                return;
            }
            Pending = true;
            try
            {
                CameraModuleController.PlayImpactFrame(position, team);
            }
            finally
            {
                // The finally clears the flag even if PlayImpactFrame throws, so later flashes
                // aren't tinted.
                Pending = false;
            }
        }
        
        internal static void Tint(ImpactFrameController controller)
        {
            try
            {
                // Restoring first means the values saved below are the untinted originals, not an
                // earlier tint's blue ones.
                Restore();
                Color target = FreezeMine.GetExplosionColor();
                List<ImpactFrameFeature> features = new List<ImpactFrameFeature>();
                if (controller.impactFrame != null)
                {
                    features.Add(controller.impactFrame);
                }

                // All other loaded copies too, after the controller's own.
                foreach (ImpactFrameFeature f in Resources.FindObjectsOfTypeAll<ImpactFrameFeature>())
                {
                    if (f != null && !features.Contains(f))
                    {
                        features.Add(f);
                    }
                }

                foreach (ImpactFrameFeature feature in features)
                {
                    ImpactFrameFeature.PassSettings pass = feature.passSettings;
                    if (!loggedSettings)
                    {
                        Plugin.Log.LogInfo($"Freeze Mine: screen flash settings of '{feature.name}' (copy {features.IndexOf(feature) + 1} of {features.Count}): " +
                            $"useLut {pass.useLut}, lut '{(pass.lut != null ? pass.lut.name : "none")}', blend {pass.blend}, invert {pass.invert}, " +
                            $"steps {pass.steps}, colorA {pass.colorA}, colorB {pass.colorB}.");
                    }
                    // Saving before changing means a throw part-way still leaves every changed
                    // feature in saved for Restore.
                    saved.Add((feature, pass.lut, pass.colorA, pass.colorB));
                    if (pass.lut != null)
                    {
                        pass.lut = GetBlueLut(pass.lut, target);
                    }
                    pass.colorA = Blue(pass.colorA, target);
                    pass.colorB = Blue(pass.colorB, target);
                }

                // Set after the loop, so every copy is logged on the first tint and none after
                // that.
                loggedSettings = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Freeze Mine: couldn't make the screen flash blue (" + e.Message + ").");
            }
        }

        // Puts every saved feature's LUT and colors back.
        internal static void Restore()
        {
            foreach ((ImpactFrameFeature feature, Texture2D lut, Color colorA, Color colorB) in saved)
            {
                // Unity's null check skips a feature destroyed since it was tinted.
                if (feature == null)
                {
                    continue;
                }
                feature.passSettings.lut = lut;
                feature.passSettings.colorA = colorA;
                feature.passSettings.colorB = colorB;
            }
            saved.Clear();
        }

        // A blue copy of the flash's LUT, made once per (LUT, target color) pair.
        private static Texture2D GetBlueLut(Texture2D source, Color target)
        {
            // A cached copy that has been destroyed fails the != null check and is rebuilt.
            if (blueLuts.TryGetValue((source, target), out Texture2D cached) && cached != null)
            {
                return cached;
            }

            // The active render texture is put back in the finally, so rendering that relies on it
            // is unaffected.
            RenderTexture oldActive = RenderTexture.active;
            RenderTexture tempTexture = null;
            try
            {
                // GPU textures can't be pixel-read directly: blit onto a temporary first,
                // in the color space of the source's sRGB flag.
                tempTexture = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, source.isDataSRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
                Graphics.Blit(source, tempTexture);
                RenderTexture.active = tempTexture;

                
                // The last argument marks the copy linear exactly when the source isn't sRGB, so
                // the pixels read match the blit's color space; no mipmaps are made.
                Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, !source.isDataSRGB);
                copy.name = source.name + " (freeze mine blue)";
                copy.filterMode = source.filterMode;
                copy.wrapMode = source.wrapMode;
                // ReadPixels reads from RenderTexture.active, which is why the temporary texture
                // was made active first.
                copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                Color[] pixels = copy.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = Blue(pixels[i], target);
                }
                copy.SetPixels(pixels);
                // Apply uploads the edited pixels; before that the GPU still holds the pixels as
                // read.
                copy.Apply();
                blueLuts[(source, target)] = copy;
                Plugin.Log.LogInfo($"Freeze Mine: made a blue copy of the screen flash colors '{source.name}' ({source.width}x{source.height}).");
                return copy;                
            }
            finally
            {
                RenderTexture.active = oldActive;
                if (tempTexture != null)
                {
                    // The temporary texture goes back to its pool even when reading fails. The
                    // exception then reaches Tint's catch.
                    RenderTexture.ReleaseTemporary(tempTexture);
                }
            }
        }

        // A color re-hued onto the target by its luminance.
        private static Color Blue(Color c, Color target)
        {
            // Luminance, not just c.b, scaled onto the target's brightest channel; the floor
            // keeps a black target from dividing by zero.
            float lum = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
            float tmax = Mathf.Max(target.r, Mathf.Max(target.g, target.b), 0.01f);
            // For c = (1, 0.5, 0), lum = 0.5925. With target (0.4, 0.8, 1), tmax = 1, which gives
            // (0.237, 0.474, 0.5925) with the alpha kept.
            return new Color(lum * target.r / tmax, lum * target.g / tmax, lum * target.b / tmax, c.a);
        }
    }

    // Tints the flash right after the controller sets its team, while a freeze mine's flash
    // is pending.
    [HarmonyPatch(typeof(ImpactFrameController), "SetTeam")]
    internal static class FreezeMineFlashTeamPatch
    {
        // Restore() first, on every call, so a finished freeze flash never stays tinted.
        private static void Prefix()
        {
            FreezeMineFlash.Restore();
        }

        private static void Postfix(ImpactFrameController __instance)
        {
            // Pending is false for every flash not started through Play, so those flashes are only
            // restored, never tinted.
            if (FreezeMineFlash.Pending)
            {
                FreezeMineFlash.Tint(__instance);
            }
        }
    }

    // The colors go back when the impact frame turns off.
    [HarmonyPatch(typeof(ImpactFrameController), "SetImpactFrameEnabled")]
    internal static class FreezeMineFlashEndPatch
    {
        private static void Postfix(bool impactFrameEnabled)
        {
            // Only turning the impact frame off restores the colors. Turning it on leaves whatever
            // SetTeam set.
            if (!impactFrameEnabled)
            {
                FreezeMineFlash.Restore();
            }
        }
    }
}
