// Stand-in for the game's attacks and their data (RoR2.DamageInfo, DamageReport, BulletAttack,
// BlastAttack, GlobalEventManager, LayerIndex, Util): bullets and blasts find hurtboxes with the
// stand-in physics and deal damage through HealthComponent.TakeDamage.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint { Generic = 0 }
    public enum DamageTypeExtended : uint { Generic = 0 }
    public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Special = 8 }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type; damageTypeExtended = extended; damageSource = source;
        }
        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
    }

    public struct ProcChainMask
    {
        /// <summary>R2API's modded proc bits.</summary>
        internal ulong moddedMask;
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
    }

    public class DotController { public enum DotIndex { None = -1 } }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public GameObject attacker;
        public TeamIndex attackerTeamIndex = TeamIndex.None, victimTeamIndex = TeamIndex.None;
        public float damageDealt, combinedHealthBeforeDamage;
        public DotController.DotIndex dotType = DotController.DotIndex.None;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo.attacker;
            victimBody = victim ? victim.body : null;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            if (victimBody && victimBody.teamComponent) victimTeamIndex = victimBody.teamComponent.teamIndex;
            if (attackerBody && attackerBody.teamComponent) attackerTeamIndex = attackerBody.teamComponent.teamIndex;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;
        private void Awake() { instance = this; }
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        /// <summary>On-hit item effects: the stand-in has no items that proc.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        /// <summary>
        /// Also empty here, so a hit on any object triggers nothing, whereas the game runs its item
        /// effects that fire on every hit from this method.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 12 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex triggerZone = new LayerIndex { intVal = 19 };
        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }
    }

    public static class Util
    {
        /// <summary>No sound in the stand-in.</summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;

        /// <summary>A raycast that passes through the colliders of the given body.</summary>
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction q)
        {
            foreach (RaycastHit h in Physics.RaycastAll(ray, maxDistance, layerMask, q))
            {
                HurtBox hb = h.collider.GetComponentInParent<HurtBox>();
                if (bodyObject && (h.collider.transform.root == bodyObject.transform.root || hb && hb.healthComponent && hb.healthComponent.gameObject == bodyObject)) continue;
                hitInfo = h;
                return true;
            }
            hitInfo = default;
            return false;
        }

        /// <summary>Performs each skill whose key is down (or just pressed, for mustKeyPress).</summary>
        public static void HandlePerformSkills(SkillLocator skillLocator, InputBankTest inputBank)
        {
            if (!skillLocator || !inputBank) return;
            Perform(skillLocator.primary, inputBank.skill1);
            Perform(skillLocator.secondary, inputBank.skill2);
            Perform(skillLocator.utility, inputBank.skill3);
            Perform(skillLocator.special, inputBank.skill4);
        }

        private static void Perform(GenericSkill slot, InputButtonState button)
        {
            if (!slot || !slot.skillDef || !button.down) return;
            if (slot.skillDef.mustKeyPress && !button.justPressed) return;
            slot.ExecuteIfReady();
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public struct BulletHit
        {
            public Vector3 direction, point, surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public GameObject owner, weapon, hitEffectPrefab, tracerEffectPrefab;
        public Vector3 origin, aimVector;
        public float damage, radius, minSpread, maxSpread, maxDistance = 200f, procCoefficient = 1f, force,
            spreadPitchScale = 1f, spreadYawScale = 1f;
        public uint bulletCount = 1;
        public bool isCrit, smartCollision;
        public string muzzleName;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public LayerMask hitMask = LayerIndex.entityPrecise.mask;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public ProcChainMask procChainMask;
        public HitCallback hitCallback = defaultHitCallback;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        public static readonly HitCallback defaultHitCallback = DefaultHit;

        /// <summary>
        /// Each bullet leaves in its own direction (minSpread to maxSpread degrees off the aim). The
        /// world stops it; before that it hits the live hurtboxes (not the owner's) within radius of
        /// its path, nearest first, until one in the stopper mask.
        /// </summary>
        public void Fire()
        {
            Vector3 up = Mathf.Abs(aimVector.normalized.y) > 0.99f ? Vector3.forward : Vector3.up;
            for (uint i = 0; i < bulletCount; i++)
            {
                float angle = UnityEngine.Random.Range(minSpread, maxSpread);
                float around = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                Quaternion look = Quaternion.LookRotation(aimVector, up);
                Vector3 off = new Vector3(Mathf.Cos(around) * spreadYawScale, Mathf.Sin(around) * spreadPitchScale, 0f);
                Vector3 dir = aimVector.normalized;
                if (angle != 0f && off.sqrMagnitude > 0f)
                    dir = Quaternion.AngleAxis(angle, look * Vector3.Cross(Vector3.forward, off.normalized)) * dir;
                FireSingle(dir);
            }
        }

        /// <summary>
        /// Unlike the game's BulletAttack, which casts a ray or sphere along the path and hits the
        /// colliders it touches, this stub scans every collider in the scene and tests only its
        /// bounds centre and x extent against the path, so hits follow bounding boxes rather than
        /// collider shapes; smartCollision, muzzleName and tracerEffectPrefab are ignored, so no
        /// tracer is ever spawned.
        /// </summary>
        private void FireSingle(Vector3 dir)
        {
            var ray = new Ray(origin, dir);
            float reach = maxDistance;
            if (Physics.Raycast(ray, out RaycastHit wall, maxDistance, stopperMask, QueryTriggerInteraction.Ignore)) reach = wall.distance;

            var hits = new List<BulletHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                HurtBox hb = c.GetComponent<HurtBox>();
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive || ((1 << c.gameObject.layer) & hitMask) == 0) continue;
                if (owner && hb.healthComponent.gameObject == owner) continue;
                Vector3 center = c.bounds.center;
                float along = Vector3.Dot(center - origin, dir);
                if (along < 0f || along > reach) continue;
                Vector3 nearest = origin + dir * along;
                if ((nearest - center).magnitude > radius + c.bounds.extents.x) continue;
                hits.Add(new BulletHit
                {
                    direction = dir, point = nearest, surfaceNormal = -dir, distance = along, collider = c,
                    hitHurtBox = hb, entityObject = hb.healthComponent.gameObject,
                });
            }
            // Hurtboxes in the stopper mask stop the bullet; others are pierced, nearest first.
            foreach (BulletHit found in hits.OrderBy(h => h.distance))
            {
                BulletHit hit = found;
                hitCallback?.Invoke(this, ref hit);
                if (((1 << hit.collider.gameObject.layer) & stopperMask) != 0) return;
            }
            if (reach < maxDistance)
            {
                var hit = new BulletHit { direction = dir, point = wall.point, surfaceNormal = wall.normal, distance = reach, collider = wall.collider, entityObject = wall.collider.gameObject };
                hitCallback?.Invoke(this, ref hit);
            }
        }

        private static bool DefaultHit(BulletAttack attack, ref BulletHit hit)
        {
            if (attack.hitEffectPrefab)
                EffectManager.SimpleImpactEffect(attack.hitEffectPrefab, hit.point, hit.surfaceNormal, true);
            HealthComponent health = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (!health) return false;
            float falloff = attack.falloffModel == FalloffModel.None ? 1f
                : Mathf.Lerp(1f, attack.falloffModel == FalloffModel.Buckshot ? 0.25f : 0.5f, (hit.distance - 25f) / 35f);
            var info = new DamageInfo
            {
                attacker = attack.owner, inflictor = attack.weapon, position = hit.point, damage = attack.damage * falloff,
                crit = attack.isCrit, force = hit.direction * attack.force * falloff, procCoefficient = attack.procCoefficient,
                procChainMask = attack.procChainMask, damageType = attack.damageType,
            };
            attack.modifyOutgoingDamageCallback?.Invoke(attack, ref hit, info);
            health.TakeDamage(info);
            if (GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            }
            return true;
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public DamageTypeCombo damageType;
        public ProcChainMask procChainMask;

        public struct Result { public int hitCount; }

        /// <summary>Every live body in the radius once, never the attacker's team nor (NeverHitSelf) the attacker.</summary>
        public Result Fire()
        {
            var seen = new HashSet<HealthComponent>();
            foreach (Collider c in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hb = c.GetComponent<HurtBox>();
                HealthComponent hc = hb ? hb.healthComponent : null;
                if (!hc || !hc.alive || !seen.Add(hc)) continue;
                if (attacker && hc.gameObject == attacker && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                TeamComponent team = hc.GetComponent<TeamComponent>();
                if (team && team.teamIndex == teamIndex && !(attacker && hc.gameObject == attacker && attackerFiltering == AttackerFiltering.AlwaysHitSelf)) continue;
                float distance = Vector3.Distance(c.ClosestPoint(position), position);
                float scale = falloffModel == FalloffModel.None ? 1f
                    : falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius)
                    : 1f - (distance > radius * 0.5f ? 0.75f : 0f);
                Vector3 push = (c.bounds.center - position).normalized * baseForce + bonusForce;
                hc.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, position = c.bounds.center, damage = baseDamage * scale, crit = crit,
                    force = push * scale, procCoefficient = procCoefficient, procChainMask = procChainMask, damageType = damageType,
                });
            }
            return new Result { hitCount = seen.Count };
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public GameObject networkedObject;
        public void SetNetworkedObjectReference(GameObject obj) { networkedObject = obj; }
    }

    public class EffectComponent : MonoBehaviour
    {
        public string soundName;
        public EffectData effectData;
    }

    public class VFXAttributes : MonoBehaviour { public bool DoNotPool, DoNotCullPool; }

    /// <summary>The effect pool's helper; the plug-in strips it from its non-pooled copies.</summary>
    public class EffectManagerHelper : MonoBehaviour { }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        private float age;
        private void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }

    public static class EffectManager
    {
        /// <summary>Spawns a copy of the effect prefab at the data's origin, rotation and scale.</summary>
        public static GameObject SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return null;
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            effect.transform.localScale = Vector3.one * effectData.scale;
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData;
            return effect;
        }

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal) }, transmit);
    }

    public interface INetworkedBodyAttachmentListener
    {
        void OnAttachedBodyDiscovered(NetworkedBodyAttachment networkedBodyAttachment, CharacterBody attachedBody);
    }

    public class NetworkedBodyAttachment : MonoBehaviour
    {
        public bool shouldParentToAttachedBody = true, resetRotationWhenAttached;
        public GameObject attachedBodyObject { get; private set; }
        public CharacterBody attachedBody { get; private set; }

        /// <summary>Keeps the attachment on the body and tells its listeners.</summary>
        public void AttachToGameObjectAndSpawn(GameObject newAttachedBodyObject)
        {
            attachedBodyObject = newAttachedBodyObject;
            attachedBody = newAttachedBodyObject ? newAttachedBodyObject.GetComponent<CharacterBody>() : null;
            if (shouldParentToAttachedBody && newAttachedBodyObject)
            {
                transform.SetParent(newAttachedBodyObject.transform, false);
                transform.localPosition = Vector3.zero;
                if (resetRotationWhenAttached) transform.localRotation = Quaternion.identity;
            }
            foreach (INetworkedBodyAttachmentListener listener in GetComponents<INetworkedBodyAttachmentListener>())
                listener.OnAttachedBodyDiscovered(this, attachedBody);
        }
    }

    public class TeamFilter : MonoBehaviour { public TeamIndex teamIndex; }

    public class BuffWard : MonoBehaviour
    {
        public float radius, expireDuration;
        public bool expires;
        public BuffDef buffDef;
        public float Networkradius { get => radius; set => radius = value; }
    }

    public class TemporaryVisualEffect : MonoBehaviour
    {
        public enum VisualState { Enter, Exit }
        public Transform parentTransform;
        public float radius = 1f;
        public VisualState visualState;
        private void Update()
        {
            if (visualState == VisualState.Exit || !parentTransform) Destroy(gameObject);
            else transform.position = parentTransform.position;
        }
    }

    public class AnimateShaderAlpha : MonoBehaviour { }
    public class ObjectScaleCurve : MonoBehaviour { }
    public class LightIntensityCurve : MonoBehaviour { }
    public class FlickerLight : MonoBehaviour { }
    public class Billboard : MonoBehaviour { }
    public class TeamAreaIndicator : MonoBehaviour { }

    public class RotateObject : MonoBehaviour
    {
        public Vector3 rotationSpeed;
        private void Update() { transform.localRotation = transform.localRotation * Quaternion.Euler(rotationSpeed * Time.deltaTime); }
    }
}
