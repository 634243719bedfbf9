/*
 * Turns the Enforcer riot shotgun state into a tighter Breacher variant. OnEnter overwrites the
 * inherited tuning fields and loads effect prefabs. It reads the body's spread multiplier, and
 * only then lets base.OnEnter fire. ModifyBullet scales each bullet from those cached multipliers,
 * and FireBullet moves the ray origin to the muzzle. After firing, the shot is registered on the
 * body state together with its duration. Prefabs are found by trying Addressables, then legacy
 * resources, under both a path and its other extension form.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Enforcer;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    public class BreacherShot : FireRiotShotgun
    {
        private float damageMultiplier = 1f;
        /// <summary>
        /// Read from the body state before base.OnEnter fires the bullets, then applied to min and
        /// max spread in ModifyBullet.
        /// </summary>
        private float spreadMultiplier = 1f;
        private static GameObject scaledTracerPrefab;
        public override void OnEnter()
        {
            // Tune vanilla Enforcer shotgun into Breacher values
            this.baseDuration = 0.4f;
            this.muzzleName = "MuzzleGun";
            // Every field set here must be assigned before base.OnEnter, which reads them when it
            // fires. For example, 6 pellets at 0.7 coefficient deal 4.2× damage if all of them
            // land.
            this.bulletCount = 6;
            this.damageCoefficient = 0.7f;
            this.minSpread = 1f;
            this.maxSpread = 3f;
            this.maxDistance = 50f;
            this.procCoefficient = 0.7f;
            this.fireSoundString = "Play_Char_Enforcer_Primary_Shotgun_Fire";
            // Load prefabs by Addressables path
            this.muzzleFlashPrefab = TryLoad("RoR2/DLC4/Enforcer/EnforcerRiotShotgunMuzzle.prefab");
            this.tracerEffectPrefab = TryLoad("RoR2/DLC4/Enforcer/EnforcerRiotShotgunTracer.prefab");

            if (tracerEffectPrefab)
            {
                // This scales the loaded prefab asset itself, so every later use of this tracer is
                // at half size; the write repeats on each shot.
                tracerEffectPrefab.transform.localScale = Vector3.one*0.5f;
            }
            this.hitEffectPrefab = TryLoad("RoR2/DLC4/Enforcer/EnforcerRiotShotgunHit.prefab");
            // Without an EnforcerBodyState, spread stays unscaled and no shot is registered.
            var bodyState = characterBody ? characterBody.GetComponent<EnforcerAlts.Components.EnforcerBodyState>() : null;
            if (bodyState)
            {
                spreadMultiplier = bodyState.BreacherSpreadMultiplier;
            }
            // base handles FireBullets
            base.OnEnter();
            EnforcerAltsPlugin.DebugLog($"BreacherShot fired: bullets={this.bulletCount} coeff={this.damageCoefficient}");

            if (bodyState)
            {
                // Falls back to baseDuration when duration is zero or below after base.OnEnter.
                float effDuration = duration > 0 ? duration : this.baseDuration;
                bodyState.RegisterBreacherShot(effDuration);
                EnforcerAltsPlugin.DebugLog($"Breacher shot: count {bodyState.breacherShotCount}");
                damageMultiplier = 1f;
            }
        }

        /// <summary>
        /// Only the origin moves to the muzzle; the aim direction is kept, so pellets stay parallel
        /// to the camera ray.
        /// </summary>
        public override void FireBullet(Ray aimRay)
        {
            // Start bullets at muzzle to avoid clipping into wall/model
            if (this.muzzleTransform)
            {
                aimRay.origin = this.muzzleTransform.position;
            }

            base.FireBullet(aimRay);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void ModifyBullet(BulletAttack bulletAttack)
        {
            // Base adjustments run first, so the multipliers scale the already-modified damage and
            // spread.
            base.ModifyBullet(bulletAttack);
            // scale damage & spread
            bulletAttack.damage *= damageMultiplier;
            bulletAttack.minSpread *= spreadMultiplier;
            bulletAttack.maxSpread *= spreadMultiplier;

            // Diagnostics
            EnforcerAltsPlugin.DebugLog($"Breacher bullet: count={bulletAttack.bulletCount} damage={bulletAttack.damage} tracer={(bulletAttack.tracerEffectPrefab ? bulletAttack.tracerEffectPrefab.name : "null")}");
        }

        /// <summary>
        /// For each path, tries the path as given, then its other form: "X.prefab" then "X", or "X"
        /// then "X.prefab". Each candidate goes to Addressables first, with exceptions logged and
        /// treated as a miss, then to LegacyResourcesAPI. The first hit is returned; if every
        /// candidate fails, it logs all paths and returns null.
        /// </summary>
        private static GameObject TryLoad(params string[] paths)
        {
            foreach (var path in paths)
            {
                GameObject prefab = null;
                // 7 is the length of ".prefab".
                var candidates = new[] { path, path.EndsWith(".prefab") ? path.Substring(0, path.Length - 7) : path + ".prefab" };
                foreach (var candidate in candidates)
                {
                    try
                    {
                        prefab = Addressables.LoadAssetAsync<GameObject>(candidate).WaitForCompletion();
                    }
                    catch (Exception e)
                    {
                        EnforcerAltsPlugin.DebugLog("Addressables error for " + candidate + ": " + e.Message);
                        prefab = null;
                    }
                    if (!prefab)
                    {
                        prefab = LegacyResourcesAPI.Load<GameObject>(candidate);
                    }
                    if (prefab)
                    {
                        EnforcerAltsPlugin.DebugLog("Loaded prefab: " + candidate);
                        return prefab;
                    }
                }
            }
            EnforcerAltsPlugin.DebugLog("Failed to load prefabs: " + string.Join(", ", paths));
            return null;
        }
    }
}
