/*
 * Recolors a pooled particle effect toward a target color and restores it when the effect goes
 * back to its pool. TintUntilReturned walks every child ParticleSystem and Light. For each value
 * it changes, it first records a closure that restores it, then writes the shifted color through
 * Shift, ShiftGradient or ShiftColor. Renderer materials are swapped for cached tinted copies from
 * TintedMaterial. A ReturnedToPool handler runs the closures, unsubscribes itself and removes the
 * effect from undoByEffect. The caches and the undo map are static and shared by every effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MyMod
{
    // --- Landmine explosion colors --------------------------------------------------------------
    // The landmine explosion effect, tinted toward the freeze mine's color while it plays and
    // put back when it returns to its pool.
    internal static class VfxTint
    {
        // The undo of each effect that is still tinted, so a second tint of the same effect
        // first puts its colors back.
        private static readonly Dictionary<PoolableParticleSystem, Action> undoByEffect = new Dictionary<PoolableParticleSystem, Action>();

        // Tinted materials are made once per (original, target color) pair.
        private static readonly Dictionary<(Material, Color), Material> tintedMaterials = new Dictionary<(Material, Color), Material>();
        /// <summary>
        /// Only these names are changed. Any other color property of a material keeps its value,
        /// and a name the shader lacks is skipped through HasProperty.
        /// </summary>
        private static readonly string[] colorProperties = new string[] { "_Color", "_TintColor", "_BaseColor", "_MainColor", "_EmissionColor" };

        /// <summary>
        /// Lets only the first tinted effect list its parts in the log.
        /// </summary>
        private static bool loggedOnce;

        // Re-hues a color onto the target's hue, halfway to its saturation, keeping the
        // brightness and alpha; near-grey colors are only tinted halfway to the target.
        internal static Color ShiftColor(Color c, Color target)
        {
            Color.RGBToHSV(c, out _, out float saturation, out float value);
            Color.RGBToHSV(target, out float targetHue, out float targetSaturation, out _);
            Color shifted;
            // Take target (0.4, 0.8, 1), saturation 0.6. A white spark with saturation 0 becomes
            // (0.7, 0.9, 1). Orange (1, 0.5, 0), with saturation 1 and value 1, takes the target
            // hue at saturation 0.8 and value 1.
            if (saturation < 0.15f)
            {
                // A neutral spark stays a spark, just most of the way over to the target color.
                shifted = c * Color.Lerp(Color.white, target, 0.5f);
            }
            else
            {
                // The in-between saturation keeps the original material's own look a little.
                shifted = Color.HSVToRGB(targetHue, Mathf.Lerp(saturation, targetSaturation, 0.5f), value);
            }
            // The multiply branch also blends the target's alpha in, so the source alpha is put
            // back here and fades keep their transparency.
            shifted.a = c.a;
            return shifted;
        }

        // A tinted copy of a material, made once per (original, target color) pair and cached;
        // the original is left untouched for other effects.
        private static Material TintedMaterial(Material original, Color target)
        {
            // A null slot stays null, so the sharedMaterials array keeps its length and order.
            if (original == null)
            {
                return original;
            }
            // The cached != null check uses Unity's destroyed-object check, so a destroyed copy is
            // rebuilt instead of reused. The target color is part of the key and compared exactly,
            // so any other target makes new copies.
            if (tintedMaterials.TryGetValue((original, target), out Material cached) && cached != null)
            {
                return cached;
            }
            // new Material(original) copies the shader and property values, so the color edits
            // below touch only the copy.
            Material tinted = new Material(original);
            tinted.name = original.name + " (freeze tint)";
            foreach (string p in colorProperties)
            {
                if (tinted.HasProperty(p))
                {
                    tinted.SetColor(p, ShiftColor(tinted.GetColor(p), target));
                }
            }
            tintedMaterials[(original, target)] = tinted;
            return tinted;
        }

        // The effect's own saved colors go back on teardown.
        internal static void TintUntilReturned(PoolableParticleSystem effect, Color target)
        {
            // An effect tinted again before it returned to its pool gets its colors back
            // first, so the new undo saves the real originals.
            if (undoByEffect.TryGetValue(effect, out Action previous))
            {
                // The stored undo is the earlier ReturnCallback. Running it restores the colors
                // and also unsubscribes it from ReturnedToPool.
                previous();
                undoByEffect.Remove(effect);
            }
            // The closures are replayed in the order the changes were made.
            var undo = new List<Action>();
            var logged = new List<string>();
            // Passing true includes inactive children, so parts that are disabled now are still
            // tinted and later restored.
            foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                // ps.main is a struct handle that writes through to the particle system. That is
                // why each undo closure fetches the module again into m before assigning.
                var main = ps.main;
                var originalStart = main.startColor;
                undo.Add(() => { var m = ps.main; m.startColor = originalStart; });
                main.startColor = Shift(originalStart, target);

                // And every other place the effect's own color can come in over the start
                // color - the fade-out or a speed tint restore the orange right after.
                var overLifetime = ps.colorOverLifetime;
                // A disabled module is neither changed nor given an undo entry.
                if (overLifetime.enabled)
                {
                    var original = overLifetime.color;
                    undo.Add(() => { var m = ps.colorOverLifetime; m.color = original; });
                    overLifetime.color = Shift(original, target);
                }

                var speed = ps.colorBySpeed;
                if (speed.enabled)
                {
                    var original = speed.color;
                    undo.Add(() => { var m = ps.colorBySpeed; m.color = original; });
                    speed.color = Shift(original, target);
                }

                var trails = ps.trails;
                if (trails.enabled)
                {
                    var original = trails.colorOverLifetime;
                    undo.Add(() => { var m = ps.trails; m.colorOverLifetime = original; });
                    trails.colorOverLifetime = Shift(original, target);
                }

                if (ps.TryGetComponent(out ParticleSystemRenderer renderer))
                {
                    var originals = renderer.sharedMaterials;
                    var originalTrail = renderer.trailMaterial;
                    undo.Add(() =>
                    {
                        // The emitter may be pooled/destroyed elsewhere already.
                        if (renderer != null)
                        {
                            renderer.sharedMaterials = originals;
                            renderer.trailMaterial = originalTrail;
                        }
                    });
                    // Only this renderer's slots get the tinted copies. The shared original
                    // materials stay as they were for every other renderer using them.
                    renderer.sharedMaterials = originals.Select(m => TintedMaterial(m, target)).ToArray();

                    // The trail material is tinted too.
                    if (originalTrail != null)
                    {
                        renderer.trailMaterial = TintedMaterial(originalTrail, target);
                    }

                    if (!loggedOnce)
                    {
                        // Entries are collected only until loggedOnce is set below, so only the
                        // first tinted effect is described.
                        logged.Add($"{ps.name} (start color {originalStart.mode}, over lifetime {(overLifetime.enabled ? "on" : "off")}, shader {(originals.Length > 0 && originals[0] != null ? originals[0].shader.name : "none")})");
                    }
                }
            }
            foreach (Light light in effect.GetComponentsInChildren<Light>(true))
            {
                var original = light.color;
                undo.Add(() => { if (light != null) light.color = original; });
                // A light has a single color, so it goes through ShiftColor directly.
                light.color = ShiftColor(original, target);
            }
            if (!loggedOnce)
            {
                loggedOnce = true;
                Plugin.Log.LogInfo("Freeze Mine: tinted the landmine explosion. Its parts: " + string.Join("; ", logged));
            }

            // Undone when the effect returns to its pool, so the base game's colors come back
            // for later uses.
            void ReturnCallback()
            {
                // The handler unsubscribes itself first, so it runs once per tint even if the pool
                // raises the event again.
                effect.ReturnedToPool -= ReturnCallback;
                foreach (Action u in undo)
                {
                    // Each undo runs on its own, so one failure doesn't stop the rest from
                    // restoring.
                    try { u(); }
                    catch (Exception) { /* the objects may be gone already */ }
                }
                undoByEffect.Remove(effect);
            }
            effect.ReturnedToPool += ReturnCallback;
            // The stored delegate equals the subscribed one. A later tint can therefore call it to
            // restore the colors and unsubscribe it in one step.
            undoByEffect[effect] = ReturnCallback;
        }

        // Each gradient mode is re-hued in its own form: a multi-key gradient keeps its own
        // balance of light and dark shades, and the mode stays as it was.
        private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient g, Color target)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(ShiftColor(g.color, target));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(ShiftColor(g.colorMin, target), ShiftColor(g.colorMax, target));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(ShiftGradient(g.gradient, target));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(ShiftGradient(g.gradientMin, target), ShiftGradient(g.gradientMax, target));
                case ParticleSystemGradientMode.RandomColor:
                    // A random color picked from a gradient: the gradient is re-hued and the
                    // mode kept.
                    var randomBetween = new ParticleSystem.MinMaxGradient(ShiftGradient(g.gradient, target));
                    // The gradient constructor sets its own mode, so RandomColor is set back here
                    // to keep the random picking.
                    randomBetween.mode = g.mode;
                    return randomBetween;
                // Any other gradient mode is returned unchanged.
                default:
                    return g;
            }
        }

        // A copy of a gradient with its colors re-hued (alphas kept as they are).
        private static Gradient ShiftGradient(Gradient original, Color target)
        {
            if (original == null)
            {
                return original;
            }
            // The blend mode is copied, so the shifted gradient changes between its keys the same
            // way the original does.
            Gradient shifted = new Gradient { mode = original.mode };
            // Key times are kept, so only the colors move. The original alpha keys are reused as
            // they are.
            shifted.SetKeys(original.colorKeys.Select(k => new GradientColorKey(ShiftColor(k.color, target), k.time)).ToArray(), original.alphaKeys);
            return shifted;
        }
    }
}
