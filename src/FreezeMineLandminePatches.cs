/*
 * Adds freeze mine behaviour on top of the vanilla Landmine through four Harmony patches. A prefix
 * and finalizer on ServerExplode set a static flag for the length of that call. The HitWithItem
 * prefix reads the flag and turns landmine hits into ice trap hits, so only hits dealt inside
 * ServerExplode are changed. The OnExploded prefix replaces the local explosion presentation. A
 * CanUseEquippedItem postfix blocks use in the air. Only the hit rewrite depends on shared state;
 * the other patches check the mine or the inventory directly.
 */
using HarmonyLib;
using UnityEngine;

namespace MyMod
{
    // The blast itself is the vanilla Landmine one. This flag only switches what a hit DOES
    // while a freeze mine is exploding: a landmine hit becomes an ice trap hit, which
    // Hittable turns into a freeze.
    [HarmonyPatch(typeof(Landmine), "ServerExplode")]
    internal static class FreezeMineExplodingPatch
    {
        /// <summary>
        /// Static, so it is read by every Hittable hit that happens while a ServerExplode call is
        /// running. Once that call ends it holds the saved earlier value again.
        /// </summary>
        internal static bool IsExploding;

        // Prefix + Finalizer: the previous value comes back even when ServerExplode throws,
        // so the flag can't leak onto whatever explodes next.
        private static void Prefix(Landmine __instance, out bool __state)
        {
            // The earlier value is saved rather than cleared, so if one ServerExplode runs inside
            // another, the outer call gets its own flag back.
            __state = IsExploding;
            IsExploding = FreezeMine.IsFreezeMine(__instance);
        }

        private static void Finalizer(bool __state)
        {
            IsExploding = __state;
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithItem")]
    internal static class FreezeMineHitsFreezePatch
    {
        private static void Prefix(Hittable __instance, ref ItemType itemType)
        {
            // While a freeze mine explodes, its landmine hits land as ice trap hits instead.
            if (FreezeMineExplodingPatch.IsExploding && itemType == ItemType.Landmine)
            {
                itemType = ItemType.IceTrap;
                Plugin.Log.LogInfo("Freeze Mine: freezing " + __instance.name + ".");
            }
        }
    }

    // A freeze mine's explosion is played here instead of the vanilla one: the landmine
    // explosion effect tinted blue, an optional extra ice burst, a blue screen flash, the
    // landmine's screen shake and the freeze mine's own sound. On any failure the vanilla
    // explosion plays.
    [HarmonyPatch(typeof(Landmine), "OnExploded")]
    internal static class FreezeMineExplosionEffectPatch
    {
        private static bool Prefix(Landmine __instance)
        {
            if (!FreezeMine.IsFreezeMine(__instance))
            {
                // Returning true lets the vanilla OnExploded run for every ordinary landmine.
                return true;
            }

            try
            {
                Vector3 position = __instance.transform.position;
                Team team = __instance.owningTeam;

                // When the pool gives no effect, the flash, shake and sound below still play
                // without a visible blast.
                if (VfxPersistentData.TryGetPooledVfx(VfxType.LandmineExplosion, out var effect))
                {
                    if (effect.TryGetComponent(out TeamColorVfxHandler teamColor))
                    {
                        teamColor.SetTeam(team);
                    }
                    // The tint is applied before Play, so particles emitted on the restart already
                    // use the shifted colors.
                    VfxTint.TintUntilReturned(effect, FreezeMine.GetExplosionColor());
                    effect.transform.SetPositionAndRotation(position, Quaternion.identity);
                    effect.Play(restart: true);
                }

                if (FreezeMine.ExtraIceBurst.Value)
                {
                    VfxManager.PlayPooledVfxLocalOnly(VfxType.IceBurst, position, Quaternion.identity, default, 0u, false, 0f, null);
                }

                // The flash uses the same range and distance inputs as the landmine's, so it shows
                // exactly when a landmine's flash would.
                if (GameplayCameraManager.ShouldPlayImpactFrameForExplosion(position, GameManager.ItemSettings.LandmineExplosionRange, GameManager.CameraGameplaySettings.LandmineImpactFrameDistanceSquared))
                {
                    FreezeMineFlash.Play(position, team);
                }

                CameraModuleController.Shake(GameManager.CameraGameplaySettings.LandmineExplosionScreenshakeSettings, position, 1f, 1f);

                // The freeze mine's own use sound when it plays; otherwise the freeze bomb
                // explosion or the landmine explosion, as the 'Freeze bomb sound' option says.
                if (!FreezeMine.Item.UseSound.TryPlay(position, 1f))
                {
                    FMODUnity.RuntimeManager.PlayOneShot(FreezeMine.FreezeBombSound.Value ? GameManager.AudioSettings.FreezeBombExplosionEvent : GameManager.AudioSettings.LandmineExplosionEvent, position);
                }
                // Returning false skips the vanilla OnExploded, so its orange effect and sound
                // don't play as well.
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Freeze Mine: couldn't play the blue explosion (" + e.Message + "); playing the normal one.");
                // Pieces already started before the exception stay, and the vanilla explosion then
                // plays as well.
                return true;
            }
        }
    }

    // An airborne player can't use a held freeze mine unless aiming it.
    [HarmonyPatch(typeof(PlayerInventory), "CanUseEquippedItem")]
    internal static class FreezeMineNoAirPlantPatch
    {
        private static void Postfix(PlayerInventory __instance, ref bool __result)
        {
            // This only turns a true result into false. An aiming player may still use the mine in
            // the air, and grounded players are never affected.
            if (__result && !__instance.IsAimingItem && !__instance.PlayerInfo.Movement.IsGrounded && FreezeMine.IsHolding(__instance))
            {
                __result = false;
            }
        }
    }
}
