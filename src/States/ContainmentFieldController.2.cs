/*
 * Runs a circular field on the server that grows from zero to its full radius, weakens enemies
 * inside it, and gives players inside it, or who left it only recently, a revitalizing buff and
 * heals on their hits. SpawnField snaps the point to the ground and attaches the controller. It
 * gives the field a stripped copy of the area effect as its visual, then weakens enemies already
 * within the full radius. FixedUpdate ages the field, starts an ending phase with a linger
 * countdown once the duration is reached, and destroys it when the countdown runs out. OnDestroy
 * takes the buff only from bodies that no other live field still covers, using a static list
 * shared by all fields.
 */
using EnforcerAlts.Core;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
    public class ContainmentFieldController : MonoBehaviour
    {
        /// <summary>
        /// Every live field, added in Awake and removed in OnDestroy; OnDestroy scans it so a body
        /// still inside another field keeps its revitalizing buff.
        /// </summary>
        public static readonly List<ContainmentFieldController> active = new();

        private static GameObject areaPrefab;

        private readonly Dictionary<CharacterBody, float> repelTimers = new();
        /// <summary>
        /// Per player, the earliest Time.time at which OnDamageDealt may heal that player again; it
        /// is set half a second ahead after each heal, separately for each field.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> playerHealTimers = new();
        /// <summary>
        /// Per player, the Time.time until which a player who stepped out still counts as inside.
        /// It is refreshed every tick while inside, so after leaving, the buff and heals last
        /// FieldLingerDuration seconds more.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> playerLingerUntil = new();
        private readonly List<CharacterBody> weakenedBodies = new();
        /// <summary>
        /// Bodies this field buffed itself; OnDestroy removes the buff only from these.
        /// </summary>
        private readonly HashSet<CharacterBody> revitalizedBodies = new();
        /// <summary>
        /// Snapshot of every CharacterBody in the scene, refreshed at most every half second by
        /// RefreshBodies; entries can be destroyed between refreshes, so readers check for null.
        /// </summary>
        private CharacterBody[] cachedBodies = new CharacterBody[0];

        public GameObject owner;
        public TeamIndex ownerTeam;
        public float radius;
        public float expansionTime;
        public float age;
        public float duration;
        /// <summary>
        /// Set once, when age reaches duration; from then on the field uses its full radius and
        /// counts lingerTimer down to its destruction.
        /// </summary>
        private bool ending;
        private float lingerTimer;
        private float nextBodyRefresh;
        private GameObject visual;
        private GameObject radiusVisual;
        private static GameObject healEffectPrefab;

        /// <summary>
        /// Grows linearly with age, so with radius 10 and expansionTime 2, age 0.5 gives 2.5 and
        /// any age of 2 or more gives 10. The 0.01 floor keeps an expansionTime of zero from
        /// dividing by zero; such a field is full size once age passes 0.01.
        /// </summary>
        public float CurrentRadius => Mathf.Lerp(0, radius, Mathf.Clamp01(age / Mathf.Max(0.01f, expansionTime)));

        /// <summary>
        /// Runs inside AddComponent in SpawnField, before owner, radius and duration are set; each
        /// field hooks its own handler, so a player in two fields is healed by both.
        /// </summary>
        private void Awake()
        {
            active.Add(this);
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
        }

        /// <summary>
        /// If the load returns null, areaPrefab stays null and the next call tries again.
        /// </summary>
        public static void LoadPrefabs()
        {
            if (areaPrefab == null)
            {
                areaPrefab = EnforcerAssets.TryLoad(
                    "RoR2/DLC4/Enforcer/EnforcerCrowdControlBeaconArea.prefab");
            }
        }

        public static ContainmentFieldController SpawnField(Vector3 point, GameObject owner, TeamIndex ownerTeam,
            float radius, float expansionTime, float duration)
        {
            LoadPrefabs();
            // Casts down from 50 units above over 100 units, so ground up to 50 above or below is
            // found; the field sits 0.05 above the hit, and a miss keeps the given point.
            if (UnityEngine.Physics.Raycast(point + Vector3.up * 50, Vector3.down, out var hit, 100,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                point = hit.point + Vector3.up * 0.05f;
            EnforcerAltsPlugin.DebugLog($"Containment field spawned at {point} radius={radius}");
            // AddComponent runs Awake at once, so the field is already in the active list and
            // hooked to damage events when its settings are copied below.
            var controller = new GameObject("ContainmentField") { transform = { position = point } }
                .AddComponent<ContainmentFieldController>();
            controller.owner = owner;
            controller.ownerTeam = ownerTeam;
            controller.radius = radius;
            controller.expansionTime = expansionTime;
            controller.duration = duration;
            if (areaPrefab)
            {
                var vfx = UnityEngine.Object.Instantiate(areaPrefab, point, Quaternion.identity);
                // Scale is relative to a radius of 30: radius 15 halves the effect and 60 doubles
                // it.
                vfx.transform.localScale = Vector3.one * (radius / 30f);
                // Removes every component outside the visual and network whitelist before the
                // effect is spawned, keeping the NetworkIdentity so NetworkServer.Spawn can send
                // it to clients.
                StripNonVisualComponents(vfx);
                if (vfx.GetComponent<NetworkIdentity>())
                    NetworkServer.Spawn(vfx);
                controller.SetVisual(vfx);
            }
            else
                EnforcerAltsPlugin.DebugLog("Containment areaPrefab null");
            // Uses the full radius rather than CurrentRadius, which is zero at age 0, so enemies
            // anywhere in the final area are weakened at once; unlike FixedUpdate, this also
            // weakens flying enemies.
            controller.ApplyInitialWeaken();
            return controller;
        }

        private void OnDestroy()
        {
            active.Remove(this);
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            ExitVisual(visual);
            ExitVisual(radiusVisual);
            // For each body this field buffed, the buff stays if any other live field covers the
            // body, judged by that field's full radius when it is ending and its current radius
            // otherwise.
            if (EnforcerAssets.RevitalizingBuff)
            {
                foreach (var body in revitalizedBodies)
                {
                    if (!body)
                        continue;
                    var coveredByOther = false;
                    foreach (var field in active)
                    {
                        if (field == this || !field)
                            continue;
                        var otherRadius = field.ending ? field.radius : field.CurrentRadius;
                        if (Vector3.Distance(body.corePosition, field.transform.position) <= otherRadius)
                        {
                            coveredByOther = true;
                            break;
                        }
                    }
                    // HasBuff is checked because the buff may already be gone, for example removed
                    // by FixedUpdate after the linger time passed.
                    if (!coveredByOther && body.HasBuff(EnforcerAssets.RevitalizingBuff))
                        body.RemoveBuff(EnforcerAssets.RevitalizingBuff);
                }
            }
            revitalizedBodies.Clear();
        }

        /// <summary>
        /// Prefers the effect's own exit animation and returns without destroying it. Otherwise it
        /// stops looping particles, enables shader alpha animators to fade, and destroys the object
        /// after 1.5 seconds. A null argument does nothing, as after FixedUpdate has cleared the
        /// references.
        /// </summary>
        private static void ExitVisual(GameObject vfx)
        {
            if (!vfx)
                return;
            var state = vfx.GetComponent<TemporaryVisualEffect>();
            if (state)
            {
                state.visualState = TemporaryVisualEffect.VisualState.Exit;
                return;
            }
            foreach (var ps in vfx.GetComponentsInChildren<ParticleSystem>())
            {
                var main = ps.main;
                main.loop = false;
                ps.Stop();
            }
            foreach (var animator in vfx.GetComponentsInChildren<AnimateShaderAlpha>())
                animator.enabled = true;
            UnityEngine.Object.Destroy(vfx, 1.5f);
        }

        /// <summary>
        /// Makes up to 8 passes because a component named in another's RequireComponent is kept
        /// until that other is gone. If the requirer comes later in the array, the required one is
        /// removed only on the next pass. A pass that removes nothing ends the loop.
        /// </summary>
        private static void StripNonVisualComponents(GameObject obj)
        {
            for (var guard = 0; guard < 8; guard++)
            {
                var removedThisPass = false;
                var all = obj.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (var comp in all)
                {
                    if (!comp || comp is TemporaryVisualEffect || comp is VFXAttributes ||
                        comp is AnimateShaderAlpha || comp is ObjectScaleCurve || comp is LightIntensityCurve ||
                        comp is FlickerLight || comp is Billboard || comp is TeamAreaIndicator || comp is NetworkIdentity)
                        continue;
                    if (IsRequiredByOther(comp, all))
                        continue;
                    // Destroyed at once, so a stripped requirer no longer holds back what it required.
                    UnityEngine.Object.DestroyImmediate(comp);
                    removedThisPass = true;
                }
                if (!removedThisPass)
                    break;
            }
        }

        /// <summary>
        /// Looks through every other component's RequireComponent attributes, inherited ones
        /// included, for an exact type match in any of their three slots; a base type named in the
        /// attribute does not match a derived target.
        /// </summary>
        private static bool IsRequiredByOther(MonoBehaviour target, MonoBehaviour[] all)
        {
            var targetType = target.GetType();
            foreach (var other in all)
            {
                if (!other || other == target)
                    continue;
                foreach (var attr in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (attr is RequireComponent req &&
                        (req.m_Type0 == targetType || req.m_Type1 == targetType || req.m_Type2 == targetType))
                        return true;
                }
            }
            return false;
        }

        public void SetVisual(GameObject vfx)
        {
            visual = vfx;
        }

        /// <summary>
        /// An optional BuffWard gets this field's radius, expires after the field's duration and
        /// has its buffDef cleared. An optional TemporaryVisualEffect follows this field's
        /// transform and starts its enter animation.
        /// </summary>
        public void SetRadiusVisual(GameObject vfx)
        {
            radiusVisual = vfx;
            var buffWard = vfx ? vfx.GetComponent<BuffWard>() : null;
            if (buffWard)
            {
                buffWard.Networkradius = radius;
                buffWard.expires = true;
                buffWard.expireDuration = duration;
                buffWard.buffDef = null;
            }
            var tev = vfx ? vfx.GetComponent<TemporaryVisualEffect>() : null;
            if (tev)
            {
                tev.parentTransform = transform;
                tev.radius = radius;
                tev.visualState = TemporaryVisualEffect.VisualState.Enter;
            }
        }

        public void ApplyInitialWeaken()
        {
            RefreshBodies();
            foreach (var body in cachedBodies)
            {
                if (!IsEnemy(body))
                    continue;
                // Compares squared distances, so a body exactly on the edge counts as inside.
                if ((transform.position - body.corePosition).sqrMagnitude > radius * radius)
                    continue;
                ApplyWeaken(body);
            }
        }

        private void FixedUpdate()
        {
            // The field's logic runs only where NetworkServer is active.
            if (!NetworkServer.active)
                return;
            age += Time.fixedDeltaTime;
            // With duration 10 and FieldLingerDuration 2, the visuals start exiting at age 10 and
            // the object is destroyed about 2 seconds later; a linger of zero or less destroys it
            // on that same tick.
            if (age >= duration && !ending)
            {
                ending = true;
                lingerTimer = Config.FieldLingerDuration.Value;
                ExitVisual(visual);
                ExitVisual(radiusVisual);
                visual = null;
                radiusVisual = null;
            }
            if (ending)
            {
                lingerTimer -= Time.fixedDeltaTime;
                if (lingerTimer <= 0)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            RefreshBodies();
            // During the ending phase, bodies are still checked against the full radius, so the
            // field keeps acting at full size while it lingers.
            var effectiveRadius = ending ? radius : CurrentRadius;
            foreach (var body in cachedBodies)
            {
                if (!body || !body.healthComponent)
                    continue;
                var inside = Vector3.Distance(body.corePosition, transform.position) <= effectiveRadius;
                // Players only ever take this branch, so they are never weakened, whatever their
                // team.
                if (body.isPlayerControlled)
                {
                    if (EnforcerAssets.RevitalizingBuff)
                    {
                        var hasBuff = body.HasBuff(EnforcerAssets.RevitalizingBuff);
                        if (inside)
                        {
                            playerLingerUntil[body] = Time.time + Config.FieldLingerDuration.Value;
                            if (!hasBuff)
                            {
                                body.AddBuff(EnforcerAssets.RevitalizingBuff);
                                revitalizedBodies.Add(body);
                            }
                        }
                        // Only a field that covered the body takes its buff away, so a field the
                        // player never entered leaves the buff of another one alone.
                        else if (hasBuff && playerLingerUntil.TryGetValue(body, out var until))
                        {
                            // A player who steps out keeps the buff until the stored time passes;
                            // stepping back in refreshes it.
                            var stillLingering = Time.time < until;
                            if (!stillLingering)
                            {
                                body.RemoveBuff(EnforcerAssets.RevitalizingBuff);
                                revitalizedBodies.Remove(body);
                                playerLingerUntil.Remove(body);
                            }
                        }
                    }
                    continue;
                }
                // Flying enemies are skipped here, and an enemy that is already Weak is not
                // refreshed, so the buff is applied again only after it runs out while the enemy
                // is inside.
                if (!IsEnemy(body) || body.isFlying)
                    continue;
                if (inside && !body.HasBuff(RoR2Content.Buffs.Weak))
                    ApplyWeaken(body);
            }
        }

        private bool IsEnemy(CharacterBody body)
        {
            // Bodies without a health or team component, or that are dead, are not enemies;
            // neither are the owner's team and Neutral.
            if (!body || !body.healthComponent || !body.teamComponent || !body.healthComponent.alive)
                return false;
            var team = body.teamComponent.teamIndex;
            return team != ownerTeam && team != TeamIndex.Neutral;
        }

        private bool CanRepel(CharacterBody body)
        {
            if (!repelTimers.TryGetValue(body, out var until))
                return true;
            if (Time.time < until)
                return false;
            repelTimers.Remove(body);
            return true;
        }

        private void ApplyWeaken(CharacterBody body)
        {
            // The Weak buff lasts the longer of the two configured durations, so with a weaken
            // duration of 3 and a linger of 5 it lasts 5 seconds; the last argument caps it at 1
            // stack.
            var buff = RoR2Content.Buffs.Weak;
            if (!buff || !body)
                return;
            body.AddTimedBuff(buff, Mathf.Max(Config.FieldWeakenDuration.Value, Config.FieldLingerDuration.Value), 1);
            if (!weakenedBodies.Contains(body))
                weakenedBodies.Add(body);
        }

        /// <summary>
        /// Heals a player attacker for 2% of max health when the attacker is inside this field or
        /// within their linger window, at most once every half second per field. With 500 max
        /// health, each qualifying hit heals 10, whatever damage was dealt.
        /// </summary>
        private void OnDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.attackerBody ||
                !report.attackerBody.isPlayerControlled)
                return;
            var inside = Vector3.Distance(report.attackerBody.corePosition, transform.position) <=
                (ending ? radius : CurrentRadius);
            var lingering = playerLingerUntil.TryGetValue(report.attackerBody, out var until) &&
                            Time.time < until;
            if (!inside && !lingering)
                return;
            if (playerHealTimers.TryGetValue(report.attackerBody, out var nextAllowed) && Time.time < nextAllowed)
                return;
            if (report.attackerBody.healthComponent)
            {
                report.attackerBody.healthComponent.Heal(report.attackerBody.maxHealth * 0.02f, default, true);
                playerHealTimers[report.attackerBody] = Time.time + 0.5f;
                if (healEffectPrefab == null)
                    healEffectPrefab = EnforcerAssets.TryLoad("RoR2/Base/Medkit/MedkitHealEffect.prefab");
                if (healEffectPrefab)
                {
                    var data = new EffectData { origin = report.attackerBody.corePosition };
                    data.SetNetworkedObjectReference(report.attackerBody.gameObject);
                    // Passing true sends the effect to clients, attached to the healed body's
                    // object.
                    EffectManager.SpawnEffect(healEffectPrefab, data, true);
                }
            }
        }

        /// <summary>
        /// Limits the scene-wide FindObjectsOfType search to once every half second. A body that
        /// spawns in between is picked up after up to that delay, while positions are still read
        /// fresh every tick.
        /// </summary>
        private void RefreshBodies()
        {
            if (Time.time < nextBodyRefresh)
                return;
            nextBodyRefresh = Time.time + 0.5f;
            cachedBodies = FindObjectsOfType<CharacterBody>();
        }
    }
}
