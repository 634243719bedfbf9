/*
 * Reconfigures the inherited riot shotgun into a six-pellet spread and adds a Breacher Shot loop.
 * On entry the state consumes a stored Breacher Shot from EnforcerBodyState, and ModifyBullet then
 * multiplies pellet count and damage for that volley. Each pellet that damages a living non-ally
 * is counted. CheckBreacherShot runs right after base.OnEnter, so it sees only the hits counted
 * during that call, and it grants a new Breacher Shot when every pellet landed. TryLoad resolves
 * the effect prefabs through Addressables first and legacy resources second.
 */
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using EntityStates;
using EntityStates.Enforcer;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System;

namespace EnforcerAlts.States
{
    public class BreacherShot : FireRiotShotgun
    {
        private int pelletHits;
        private bool breacherShot;

        public override void OnEnter()
        {
            // These fields are set before base.OnEnter so the inherited state reads them when it
            // fires.
            baseDuration = 0.4f;
            muzzleName = "MuzzleGun";
            bulletCount = 6;
            bulletRadius = 1.38f;
            useSmartCollision = true;
            damageCoefficient = 0.6f;
            minSpread = 0f;
            maxSpread = 1f;
            maxDistance = 50f;
            procCoefficient = 0.7f;
            fireSoundString = "Play_Char_Enforcer_Primary_Shotgun_Fire";
            muzzleFlashPrefab = TryLoad(
                "RoR2/DLC4/Enforcer/EnforcerRiotShotgunMuzzle.prefab");
            tracerEffectPrefab = TryLoad(
                "RoR2/DLC4/Enforcer/EnforcerRiotShotgunTracer.prefab");
            // The Riot Shotgun tracer is dramatic in first person; half scale
            // keeps the hit scan readable without obscuring the viewmodel.
            if (tracerEffectPrefab)
                tracerEffectPrefab.transform.localScale = Vector3.one * 0.5f;
            hitEffectPrefab = EnforcerAssets.ShotgunHitEffectPrefab;
            pelletHits = 0;

            var state = characterBody
                ? characterBody.GetComponent<EnforcerBodyState>()
                : null;
            // Consumed before base.OnEnter so that ModifyBullet sees the flag while the volley is
            // built.
            breacherShot = state && state.ConsumeBreacherShot();
            base.OnEnter();
            CheckBreacherShot(state);
            GenericSkill primary = characterBody && characterBody.skillLocator
                ? characterBody.skillLocator.primary
                : null;
            EnforcerAltsPlugin.DebugLog(
                $"BreacherShot fired: pellets={CurrentPelletCount()} " +
                $"breacherShot={breacherShot} stock={(primary ? primary.stock : -1)}/" +
                $"{(primary ? primary.maxStock : -1)}");
        }

        public override void ModifyBullet(BulletAttack bulletAttack)
        {
            base.ModifyBullet(bulletAttack);
            // Center the pellet spread range around zero.
            float center = (bulletAttack.minSpread + bulletAttack.maxSpread) * 0.5f;
            bulletAttack.minSpread -= center;
            bulletAttack.maxSpread -= center;
            bulletAttack.spreadPitchScale = 1f;
            bulletAttack.spreadYawScale = 1f;
            if (breacherShot)
            {
                // Example: 6 pellets × 1.5 rounds to 9. The count never drops below 1.
                bulletAttack.bulletCount = (uint)Mathf.Max(1,
                    Mathf.RoundToInt(bulletAttack.bulletCount *
                                     Config.BreacherPelletMultiplier.Value));
                bulletAttack.damage *= Config.BreacherDamageMultiplier.Value;
            }
            // The earlier callback is chained, so its changes still apply before this pellet is
            // counted.
            var originalDamageCallback = bulletAttack.modifyOutgoingDamageCallback;
            bulletAttack.modifyOutgoingDamageCallback =
                (BulletAttack attack, ref BulletAttack.BulletHit hit, DamageInfo damageInfo) =>
                {
                    if (originalDamageCallback != null)
                        originalDamageCallback(attack, ref hit, damageInfo);
                    TrackPellet(hit);
                };
        }

        private void TrackPellet(BulletAttack.BulletHit hit)
        {
            HealthComponent health = hit.hitHurtBox
                ? hit.hitHurtBox.healthComponent
                : null;
            // Falls back to the entity object when the hurt box gives no health component.
            if (!health && hit.entityObject)
                health = hit.entityObject.GetComponent<HealthComponent>();
            if (!health || !health.alive || !health.body)
                return;
            // Hits on the shooter's own team are ignored.
            if (health.body.teamComponent &&
                health.body.teamComponent.teamIndex == teamComponent.teamIndex)
                return;
            // The count is per pellet, so several pellets on one target each add to it.
            pelletHits++;
            EnforcerAltsPlugin.DebugLog(
                $"Pellet hit {pelletHits}/{CurrentPelletCount()} on " +
                $"{health.name}");
        }

        /// <summary>
        /// Mirrors the rounding in ModifyBullet, so the requirement equals the pellets actually
        /// fired; for example 6 × 1.5 gives 9.
        /// </summary>
        private int CurrentPelletCount()
        {
            int count = bulletCount;
            if (breacherShot)
                count = Mathf.RoundToInt(count * Config.BreacherPelletMultiplier.Value);
            return Mathf.Max(1, count);
        }

        private void CheckBreacherShot(EnforcerBodyState state)
        {
            if (!state) return;
            int requiredHits = CurrentPelletCount();
            EnforcerAltsPlugin.DebugLog(
                $"Breacher Shot check: {pelletHits}/{requiredHits} pellets");
            // A single miss leaves the stored state without a new Breacher Shot.
            if (pelletHits < requiredHits)
                return;
            state.GrantBreacherShot();
            Util.PlaySound("Play_Char_Enforcer_Reload_Pump", gameObject);
            EnforcerAltsPlugin.DebugLog(
                $"Breacher Shot ready: {pelletHits}/{requiredHits} pellets " +
                $"hit enemies");
        }

        public override void FireBullet(Ray aimRay)
        {
            // The raycast only feeds the debug log; base.FireBullet gets the aim ray unchanged.
            Vector3 finalAimPoint = aimRay.GetPoint(1000f);
            string targetName = "none";
            if (Util.CharacterRaycast(
                    gameObject,
                    aimRay,
                    out RaycastHit hit,
                    1000f,
                    LayerIndex.CommonMasks.bullet,
                    QueryTriggerInteraction.Ignore))
            {
                finalAimPoint = hit.point;
                targetName = hit.collider ? hit.collider.name : "none";
            }
            EnforcerAltsPlugin.DebugLog(
                $"Shotgun aim: target={targetName} distance={Vector3.Distance(aimRay.origin, finalAimPoint):0.00}m " +
                $"origin={aimRay.origin:0.00} direction={aimRay.direction:0.00}");
            base.FireBullet(aimRay);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        /// <summary>
        /// Each path is tried with and without the ".prefab" suffix. An Addressables exception is
        /// logged and falls through to LegacyResourcesAPI. The first prefab found is returned, and
        /// null is returned when none loads.
        /// </summary>
        private static GameObject TryLoad(params string[] paths)
        {
            foreach (string path in paths)
            {
                GameObject asset = null;
                string[] keys = path.EndsWith(".prefab")
                    ? new[] { path, path.Substring(0, path.Length - ".prefab".Length) }
                    : new[] { path, path + ".prefab" };
                foreach (string key in keys)
                {
                    try
                    {
                        asset = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
                    }
                    catch (Exception ex)
                    {
                        EnforcerAltsPlugin.DebugLog($"Addressables error for {key}: {ex.Message}");
                        asset = null;
                    }
                    if (!asset)
                        asset = LegacyResourcesAPI.Load<GameObject>(key);
                    if (asset)
                    {
                        EnforcerAltsPlugin.DebugLog("Loaded prefab: " + key);
                        return asset;
                    }
                }
            }
            EnforcerAltsPlugin.DebugLog("Failed to load prefabs: " + string.Join(", ", paths));
            return null;
        }
    }
}
