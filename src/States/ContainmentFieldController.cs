/*
 * Runs a timed ground area on the server that weakens non-flying enemies inside it and tracks
 * player-controlled bodies, driving each player's RevitalizingController through enter, linger
 * refresh and exit. SpawnField snaps the point to the ground, creates the controller on a fresh
 * object, attaches a stripped copy of the area prefab as its visual and weakens enemies already
 * within the full radius. Each server FixedUpdate grows the radius, rescans bodies at most every
 * half second and updates membership. Once age reaches duration the visuals fade and the object
 * survives for the linger window before destroying itself. Hits by players who are inside or
 * lingering arrive through the global damage event, refresh linger and spawn throttled heal
 * effects.
 */
using System;
using System.Collections.Generic;
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    // A containment field: an area around a point that persists on its own game object. Enemies inside
    // are Weakened; players inside are tracked and enter/leave the revitalizing state, and their hits
    // inside the field (or while lingering) refresh it. The visual reuses the vanilla beacon area prefab
    // with its gameplay components stripped; this script only owns the gameplay behaviour.
    public class ContainmentFieldController : MonoBehaviour
    {
        // Live fields.
        public static readonly List<ContainmentFieldController> active = new List<ContainmentFieldController>();

        /// <summary>
        /// Shared by all fields and loaded lazily: areaPrefab by LoadPrefabs, healEffectPrefab on
        /// the first qualifying hit in OnDamageDealt.
        /// </summary>
        private static GameObject areaPrefab;
        private static GameObject healEffectPrefab;

        // Heal VFX is spawned at most once per player per this interval, so rapid tick VFX doesn't spam.
        private readonly Dictionary<CharacterBody, float> playerHealVfxUntil = new Dictionary<CharacterBody, float>();
        private readonly List<CharacterBody> weakenedBodies = new List<CharacterBody>();
        /// <summary>
        /// Players that have received EnterField from this field; membership ensures each entry is
        /// matched by exactly one ExitField, either when the player walks out or in OnDestroy.
        /// </summary>
        private readonly HashSet<CharacterBody> playersInside = new HashSet<CharacterBody>();
        /// <summary>
        /// Snapshot of every CharacterBody in the scene, replaced at most every 0.5s by
        /// RefreshBodies, so entries may be destroyed objects and are null-checked before use.
        /// </summary>
        private CharacterBody[] cachedBodies = new CharacterBody[0];

        public GameObject owner;
        public TeamIndex ownerTeam;
        public float radius;
        public float expansionTime;
        public float age;
        public float duration;
        /// <summary>
        /// Set once, when age first reaches duration; from then on the visuals are gone, the radius
        /// is held at full and lingerTimer counts down to destruction.
        /// </summary>
        private bool ending;
        private float lingerTimer;
        /// <summary>
        /// Time.time of the next allowed scene scan; starting at zero makes the first RefreshBodies
        /// call scan immediately.
        /// </summary>
        private float nextBodyRefresh;
        private GameObject visual;
        private GameObject radiusVisual;

        // Radius grows linearly from zero to full over expansionTime.
        public float CurrentRadius => Mathf.Lerp(0f, radius, Mathf.Clamp01(age / Mathf.Max(0.01f, expansionTime)));

        /// <summary>
        /// Runs inside AddComponent, before SpawnField sets radius or team, so the field is listed
        /// and hooked to damage events from creation; OnDestroy undoes both.
        /// </summary>
        private void Awake()
        {
            active.Add(this);
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
        }

        // Loads the containment-field area prefab once.
        public static void LoadPrefabs()
        {
            if (areaPrefab == null)
                areaPrefab = EnforcerAssets.TryLoad("RoR2/DLC4/Enforcer/EnforcerCrowdControlBeaconArea.prefab");
        }

        /// <summary>
        /// Server-side factory used by the slam and the thrown node. It returns the controller even
        /// when the area prefab failed to load, in which case the field works without a visual.
        /// </summary>
        public static ContainmentFieldController SpawnField(
            Vector3 point, GameObject owner, TeamIndex ownerTeam, float radius, float expansionTime, float duration)
        {
            LoadPrefabs();
            // Casts down 100 units from 50 above the point against world geometry only, so the
            // field lands on the floor below or above the requested point; a miss leaves the point
            // unchanged.
            if (Physics.Raycast(point + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 100f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point + Vector3.up * 0.05f;
            }

            EnforcerAltsPlugin.DebugLog($"Containment field spawned at {point} radius={radius}");
            var controller = new GameObject("ContainmentField") { transform = { position = point } }.AddComponent<ContainmentFieldController>();
            controller.owner = owner;
            controller.ownerTeam = ownerTeam;
            controller.radius = radius;
            controller.expansionTime = expansionTime;
            controller.duration = duration;
            if (areaPrefab)
            {
                GameObject fieldVisual = UnityEngine.Object.Instantiate(areaPrefab, point, Quaternion.identity);
                // Scale is radius divided by 30 on every axis, e.g. radius 15 gives 0.5.
                fieldVisual.transform.localScale = Vector3.one * (radius / 30f);
                StripNonVisualComponents(fieldVisual);
                TeamFilter tf = fieldVisual.GetComponent<TeamFilter>();
                if (tf) tf.teamIndex = ownerTeam;
                // Only copies with a NetworkIdentity are spawned to clients; otherwise the visual
                // exists only on this machine.
                if (fieldVisual.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(fieldVisual);
                controller.SetVisual(fieldVisual);
                EnforcerAltsPlugin.DebugLog($"Containment field visual ready: renderers={fieldVisual.GetComponentsInChildren<Renderer>(true).Length} " +
                    $"particles={fieldVisual.GetComponentsInChildren<ParticleSystem>(true).Length} team={ownerTeam}");
            }
            else
            {
                EnforcerAltsPlugin.DebugLog("Containment areaPrefab null");
            }

            // Uses the full radius rather than CurrentRadius and does not skip flying enemies, so
            // everything hostile within the final area is weakened at the moment of spawning.
            controller.ApplyInitialWeaken();
            return controller;
        }

        private void OnDestroy()
        {
            EnforcerAltsPlugin.DebugLog($"Containment field destroyed: age={age:0.00}s duration={duration:0.00}s ending={ending}");
            active.Remove(this);
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            // Has no effect after the ending phase, since FixedUpdate nulls both references once
            // it has faded them out.
            ExitVisual(visual);
            ExitVisual(radiusVisual);

            // Players still inside leave the field, keeping only the linger window.
            foreach (CharacterBody body in playersInside)
            {
                if (!body) continue;
                RevitalizingController rc = body.GetComponent<RevitalizingController>();
                if (rc)
                {
                    // Same refresh a player inside receives each tick, issued before ExitField.
                    rc.RefreshLinger(Config.FieldLingerDuration.Value);
                    rc.ExitField();
                }
            }
            playersInside.Clear();
        }

        /// <summary>
        /// Fades out a visual: a TemporaryVisualEffect is switched to its exit state and left to
        /// handle its own teardown; anything else has its particles stopped without looping, its
        /// alpha animators enabled, and is destroyed after 1.5s.
        /// </summary>
        private static void ExitVisual(GameObject vfx)
        {
            if (!vfx)
            {
                return;
            }

            TemporaryVisualEffect temporaryVisual = vfx.GetComponent<TemporaryVisualEffect>();
            if (temporaryVisual)
            {
                temporaryVisual.visualState = TemporaryVisualEffect.VisualState.Exit;
                return;
            }

            foreach (ParticleSystem particleSystem in vfx.GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.MainModule main = particleSystem.main;
                main.loop = false;
                particleSystem.Stop();
            }
            foreach (AnimateShaderAlpha anim in vfx.GetComponentsInChildren<AnimateShaderAlpha>())
            {
                anim.enabled = true;
            }
            UnityEngine.Object.Destroy(vfx, 1.5f);
        }

        // Remove non-visual MonoBehaviours while keeping the visual ones. Iterative: a component required
        // by another is skipped until its requirer is gone, so repeat until a pass makes no changes.
        public static void StripNonVisualComponents(GameObject obj)
        {
            // Capped at 8 passes, so a requirement chain deeper than that leaves some components
            // in place.
            for (int pass = 0; pass < 8; pass++)
            {
                bool removed = false;
                MonoBehaviour[] components = obj.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (MonoBehaviour c in components)
                {
                    if (!c) continue;
                    // Allow-listed types are never removed, and whatever they require is kept too,
                    // because IsRequiredByOther still sees them.
                    if (c is TemporaryVisualEffect || c is VFXAttributes || c is AnimateShaderAlpha || c is ObjectScaleCurve
                        || c is LightIntensityCurve || c is FlickerLight || c is Billboard || c is TeamAreaIndicator
                        || c is TeamFilter || c is NetworkIdentity) continue;
                    if (IsRequiredByOther(c, components)) continue;
                    // Destroyed at once, so a stripped requirer no longer holds back what it required.
                    UnityEngine.Object.DestroyImmediate(c);
                    removed = true;
                }
                if (!removed) break;
            }
        }

        // True when some other MonoBehaviour on the object declares [RequireComponent] of this one's type.
        private static bool IsRequiredByOther(MonoBehaviour target, MonoBehaviour[] all)
        {
            Type type = target.GetType();
            foreach (MonoBehaviour m in all)
            {
                if (!m || m == target) continue;
                foreach (object attr in m.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    // RequireComponent carries up to three required types; the comparison is
                    // exact, so a requirement on a base type does not hold back a derived
                    // component.
                    if (attr is RequireComponent rc && (rc.m_Type0 == type || rc.m_Type1 == type || rc.m_Type2 == type))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void SetVisual(GameObject vfx) { visual = vfx; }
        // Radius indicator VFX, owned for cleanup -- mirrors SetVisual.
        public void SetRadiusVisual(GameObject vfx)
        {
            radiusVisual = vfx;
            // The ward is given the field's radius and lifetime and no buff, so it serves only as
            // an indicator that expires with the field.
            BuffWard ward = vfx ? vfx.GetComponent<BuffWard>() : null;
            if (ward) { ward.Networkradius = radius; ward.expires = true; ward.expireDuration = duration; ward.buffDef = null; }
            // Parent the indicator to the field and size it to the field radius.
            TemporaryVisualEffect temporaryVisual = vfx ? vfx.GetComponent<TemporaryVisualEffect>() : null;
            // The Enter state starts its fade-in; ExitVisual later flips it to Exit.
            if (temporaryVisual) { temporaryVisual.parentTransform = transform; temporaryVisual.radius = radius; temporaryVisual.visualState = TemporaryVisualEffect.VisualState.Enter; }
        }

        public void ApplyInitialWeaken()
        {
            RefreshBodies();
            foreach (CharacterBody body in cachedBodies)
            {
                if (!IsEnemy(body))
                {
                    continue;
                }

                // Squared distance against radius squared avoids a square root; with radius 10, a
                // body 9 units away (81 ≤ 100) is weakened.
                if ((transform.position - body.corePosition).sqrMagnitude <= radius * radius)
                {
                    ApplyWeaken(body);
                }
            }
        }

        private void FixedUpdate()
        {
            // All gameplay, aging included, runs on the server; on clients age stays at zero.
            if (!NetworkServer.active)
            {
                return;
            }

            age += Time.fixedDeltaTime;
            if (age >= duration && !ending)
            {
                ending = true;
                lingerTimer = Config.FieldLingerDuration.Value;
                ExitVisual(visual);
                ExitVisual(radiusVisual);
                // Nulled so OnDestroy does not fade the same objects a second time.
                visual = null;
                radiusVisual = null;
            }
            if (ending)
            {
                lingerTimer -= Time.fixedDeltaTime;
                if (lingerTimer <= 0f)
                {
                    // Destroying triggers OnDestroy, which releases any players still inside.
                    Destroy(gameObject);
                    return;
                }
            }

            RefreshBodies();
            // While ending, the field keeps its full radius until the linger window runs out.
            float r = ending ? radius : CurrentRadius;
            foreach (CharacterBody body in cachedBodies)
            {
                if (!body || !body.healthComponent)
                {
                    continue;
                }

                bool inside = Vector3.Distance(body.corePosition, transform.position) <= r;
                if (body.isPlayerControlled)
                {
                    if (inside)
                    {
                        // Get is used on entry so a player without the component gains one;
                        // leaving uses GetComponent so nothing is created for someone walking
                        // away.
                        RevitalizingController controller = RevitalizingController.Get(body);
                        if (playersInside.Add(body))
                        {
                            controller.EnterField();
                        }
                        // Refreshed on every tick spent inside, not just on entry.
                        controller.RefreshLinger(Config.FieldLingerDuration.Value);
                    }
                    else if (playersInside.Remove(body))
                    {
                        RevitalizingController controller = body.GetComponent<RevitalizingController>();
                        if (controller)
                        {
                            controller.ExitField();
                        }
                    }
                }
                else if (IsEnemy(body) && !body.isFlying)
                {
                    // The Weak check reapplies the buff only once the previous one has lapsed, so
                    // an enemy standing inside is re-weakened about once per buff duration; flying
                    // enemies are caught only by ApplyInitialWeaken.
                    if (inside && !body.HasBuff(RoR2Content.Buffs.Weak))
                    {
                        ApplyWeaken(body);
                    }
                }
            }
        }

        /// <summary>
        /// Excludes dead bodies, the owner's team and the neutral team; a body lacking health or
        /// team components never counts.
        /// </summary>
        private bool IsEnemy(CharacterBody body)
        {
            return body && body.healthComponent && body.teamComponent && body.healthComponent.alive
                && body.teamComponent.teamIndex != ownerTeam && body.teamComponent.teamIndex != TeamIndex.Neutral;
        }

        private void ApplyWeaken(CharacterBody body)
        {
            BuffDef weak = RoR2Content.Buffs.Weak;
            if (!weak || !body) return;
            // Lasts at least as long as the linger window.
            body.AddTimedBuff(weak, Mathf.Max(Config.FieldWeakenDuration.Value, Config.FieldLingerDuration.Value), 1);
            if (!weakenedBodies.Contains(body))
            {
                weakenedBodies.Add(body);
            }
        }

        /// <summary>
        /// Subscribed globally, so every live field receives every server damage report and tests
        /// the attacker against its own centre; a player inside two fields is refreshed by both.
        /// </summary>
        private void OnDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report is null || !report.attackerBody || !report.attackerBody.isPlayerControlled)
            {
                return;
            }

            bool inside = Vector3.Distance(report.attackerBody.corePosition, transform.position) <= (ending ? radius : CurrentRadius);
            CharacterBody attacker = report.attackerBody;
            RevitalizingController rc = attacker.GetComponent<RevitalizingController>();
            // Lingering players pass even when they are outside this field's radius.
            bool lingering = rc && rc.LingerActive;
            if (!inside && !lingering)
            {
                return;
            }
            if (!rc)
            {
                rc = RevitalizingController.Get(attacker); // create on first in-field hit so the buff applies
            }
            rc.RefreshLinger(Config.FieldLingerDuration.Value);
            rc.NotifyHit();

            // Spawn heal VFX on qualifying hits, throttled to once per 0.5s per player (max 2/sec).
            if (healEffectPrefab == null)
                healEffectPrefab = EnforcerAssets.TryLoad("RoR2/Base/Medkit/MedkitHealEffect.prefab");
            // Throttle example: a hit at Time.time 10 sets the gate to 10.5; a hit at 10.3 spawns
            // nothing, and one at 10.6 spawns and moves the gate to 11.1. The gate advances even
            // if the prefab failed to load.
            bool spawnVfx = !playerHealVfxUntil.TryGetValue(attacker, out float vfxUntil) || Time.time >= vfxUntil;
            if (spawnVfx)
                playerHealVfxUntil[attacker] = Time.time + 0.5f;
            if (spawnVfx && healEffectPrefab)
            {
                EffectData effectData = new EffectData { origin = report.attackerBody.corePosition };
                effectData.SetNetworkedObjectReference(report.attackerBody.gameObject);
                EffectManager.SpawnEffect(healEffectPrefab, effectData, true);
            }
        }

        /// <summary>
        /// Throttles the FindObjectsOfType scene scan to once per 0.5s of Time.time, shared between
        /// FixedUpdate and ApplyInitialWeaken.
        /// </summary>
        private void RefreshBodies()
        {
            if (Time.time < nextBodyRefresh)
            {
                return;
            }

            nextBodyRefresh = Time.time + 0.5f;
            cachedBodies = UnityEngine.Object.FindObjectsOfType<CharacterBody>();
        }
    }
}
