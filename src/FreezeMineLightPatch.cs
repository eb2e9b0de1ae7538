/*
 * Recolors a freeze mine's own light toward the explosion color after MineVfx.SetTeam and
 * MineVfx.Arm. Both postfixes call Apply. Apply finds the Landmine above the vfx and returns for
 * ordinary mines or when the option is off. Otherwise it recolors the lit and unlit colors with
 * FreezeMine.Recolor and walks every color property of the renderer's material, then calls
 * UpdateEmissionColor. Each failure is logged, never thrown.
 */
using HarmonyLib;
using UnityEngine;

namespace MyMod
{
    // --- Mine light --------------------------------------------------------------------------
    // A freeze mine's own light: after SetTeam and Arm, its MineVfx lit/unlit colors and its
    // material's colors are recolored toward the freeze mine's color.
    [HarmonyPatch(typeof(MineVfx))]
    internal static class FreezeMineLightPatch
    {
        /// <summary>
        /// Lets only the first recolored mine log its shader's color properties.
        /// </summary>
        private static bool loggedOnce;

        [HarmonyPostfix]
        [HarmonyPatch("SetTeam")]
        private static void SetTeamPostfix(MineVfx __instance)
        {
            Apply(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("Arm")]
        private static void ArmPostfix(MineVfx __instance)
        {
            Apply(__instance);
        }

        private static void Apply(MineVfx vfx)
        {
            try
            {
                if (!FreezeMine.BlueLight.Value)
                {
                    return;
                }
                // GetComponentInParent checks the vfx's own object before its parents.
                Landmine mine = vfx.GetComponentInParent<Landmine>();
                if (mine == null || !FreezeMine.IsFreezeMine(mine))
                {
                    return;
                }
                Color target = FreezeMine.GetExplosionColor();
                vfx.litColor = FreezeMine.Recolor(vfx.litColor, target, requireSaturation: true);
                vfx.unlitColor = FreezeMine.Recolor(vfx.unlitColor, target, requireSaturation: true);
                // Renderer.material gives this renderer its own material instance, so other mines
                // sharing the material keep their colors.
                Material material = vfx.meshRenderer.material;
                System.Collections.Generic.List<string> touched = new System.Collections.Generic.List<string>();
                Shader shader = material.shader;
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        continue;
                    }
                    string name = shader.GetPropertyName(i);
                    Color original = material.GetColor(name);
                    touched.Add($"{name}={original}");
                    // _EmissiveColor is listed in the log but never written here.
                    if (name == "_EmissiveColor")
                    {
                        continue;
                    }
                    // These names always go through Recolor with requireSaturation true, whatever
                    // their saturation.
                    if (name == "_Color" || name == "_BaseColor" || name == "_Tint" || name == "_Fresnel_Color")
                    {
                        material.SetColor(name, FreezeMine.Recolor(original, target, requireSaturation: true));
                    }
                    else
                    {
                        // Other saturated colors are recolored too; near-grey ones stay as
                        // they are.
                        Color.RGBToHSV(original, out _, out float s, out _);
                        // Example: (0.8, 0.7, 0.6) has saturation 0.25, so it keeps its color,
                        // while pure orange (1, 0.5, 0) at saturation 1 is recolored.
                        if (s > 0.3f)
                        {
                            material.SetColor(name, FreezeMine.Recolor(original, target, requireSaturation: false));
                        }
                    }
                }
                vfx.UpdateEmissionColor();
                if (!loggedOnce)
                {
                    loggedOnce = true;
                    Plugin.Log.LogInfo($"Freeze Mine: made the mine's light blue. Shader {shader.name}, color properties: {string.Join(", ", touched)}; unlit {vfx.unlitColor}, lit {vfx.litColor}.");
                }
            }
            catch (System.Exception e)
            {
                // Colors already changed before the failure stay changed.
                Plugin.Log.LogWarning("Freeze Mine: couldn't recolor the mine's light: " + e.Message);
            }
        }
    }
}
