// Stand-in for the game's entity states (EntityStates, RoR2.EntityStateMachine,
// RoR2.EntityStateCatalog) and the vanilla Enforcer states the plug-in extends or hooks. Plain
// versions: each does what its name and the plug-in's callers need, nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>
    /// The game's InterruptPriority also has Vehicle and Death above Frozen; this stub stops at
    /// Frozen.
    /// </summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen }

    public struct SerializableEntityStateType
    {
        public Type stateType { get; }
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterBody characterBody => Get<CharacterBody>();
        public CharacterMotor characterMotor => Get<CharacterMotor>();
        public InputBankTest inputBank => Get<InputBankTest>();
        public SkillLocator skillLocator => Get<SkillLocator>();
        public TeamComponent teamComponent => Get<TeamComponent>();
        public ModelLocator modelLocator => Get<ModelLocator>();
        /// <summary>
        /// Always true in this stub, so every authority-only branch runs; in the game it is true
        /// only where the body has effective network authority.
        /// </summary>
        public bool isAuthority => true;
        private T Get<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public Animator GetModelAnimator() { Transform m = GetModelTransform(); return m ? m.GetComponent<Animator>() : null; }
        public Transform FindModelChild(string childName)
        {
            Transform m = GetModelTransform();
            ChildLocator locator = m ? m.GetComponent<ChildLocator>() : null;
            return locator ? locator.FindChild(childName) : null;
        }

        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f) =>
            PlayAnimation(layerName, Animator.StringToHash(animationStateName), Animator.StringToHash(playbackRateParam), duration);
        public void PlayAnimation(string layerName, int animationStateHash, int playbackRateParamHash, float duration)
        {
            Animator animator = GetModelAnimator();
            if (!animator) return;
            int layer = animator.GetLayerIndex(layerName);
            // The rate is 1 / duration whatever the clip's length; the game plays the state first
            // and sets clip length / duration, so here a clip fits the duration only when it is
            // one second long.
            if (playbackRateParamHash != 0) animator.SetFloat(playbackRateParamHash, duration > 0f ? 1f / duration : 1f);
            animator.Play(animationStateHash, layer, 0f);
        }
    }

    public class BaseState : EntityState
    {
        public float damageStat, attackSpeedStat = 1f, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                damageStat = characterBody.damage;
                attackSpeedStat = characterBody.attackSpeed;
                critStat = characterBody.crit;
                moveSpeedStat = characterBody.moveSpeed;
            }
        }

        public bool RollCrit() => characterBody && characterBody.RollCrit();

        public void StartAimMode(float duration = 2f) => StartAimMode(GetAimRay(), duration);
        /// <summary>
        /// The ray is ignored and only the aim timer is set; the game also turns the body's
        /// CharacterDirection toward the aim direction.
        /// </summary>
        public void StartAimMode(Ray aimRay, float duration = 2f)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class BaseCharacterMain : BaseState { }

    /// <summary>The body's main state: walks where the input says and performs the pressed skills.</summary>
    public class GenericCharacterMain : BaseCharacterMain
    {
        /// <summary>
        /// Only movement and skill activation happen here; the game's main state also handles
        /// jumping, sprinting and aim direction.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor && inputBank) characterMotor.moveDirection = inputBank.moveVector;
            if (isAuthority) Util.HandlePerformSkills(skillLocator, inputBank);
        }
    }

    public class Idle : EntityState { }

    /// <summary>A stunned body does nothing until the stun ends.</summary>
    public class StunState : BaseState
    {
        public float stunDuration = 1f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    /// <summary>Ripcord's taunt: it lasts tauntDuration seconds.</summary>
    public class TauntState : BaseSkillState
    {
        public float tauntDuration = 4f;
        public override void OnEnter() => On.EntityStates.TauntState.RunOnEnter(this, s => s.OnEnterOriginal());
        private void OnEnterOriginal() => base.OnEnter();
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= tauntDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}

namespace EntityStates.Engi
{
    /// <summary>Only imported by the plug-in.</summary>
    public class EngiNamespaceMarker { }
}

namespace EntityStates.Enforcer
{
    /// <summary>The game's riot shotgun: one volley of bullets built from its fields.</summary>
    public class FireRiotShotgun : BaseSkillState
    {
        public float baseDuration = 0.5f, bulletRadius, damageCoefficient = 0.6f, minSpread, maxSpread = 2f,
            maxDistance = 60f, procCoefficient = 1f, force = 100f;
        public int bulletCount = 6;
        public bool useSmartCollision;
        public string muzzleName = "MuzzleGun", fireSoundString;
        public GameObject muzzleFlashPrefab, tracerEffectPrefab, hitEffectPrefab;
        protected float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            FindModelChild(muzzleName);
            Util.PlaySound(fireSoundString, gameObject);
            StartAimMode(2f);
            if (isAuthority) FireBullet(GetAimRay());
        }

        public virtual void FireBullet(Ray aimRay)
        {
            var bullet = new BulletAttack
            {
                owner = gameObject, weapon = gameObject, origin = aimRay.origin, aimVector = aimRay.direction,
                damage = damageStat * damageCoefficient, bulletCount = (uint)Mathf.Max(0, bulletCount), radius = bulletRadius,
                minSpread = minSpread, maxSpread = maxSpread, maxDistance = maxDistance, procCoefficient = procCoefficient,
                force = force, isCrit = RollCrit(), smartCollision = useSmartCollision, muzzleName = muzzleName,
                tracerEffectPrefab = tracerEffectPrefab, hitEffectPrefab = hitEffectPrefab,
                stopperMask = LayerIndex.CommonMasks.bullet, falloffModel = BulletAttack.FalloffModel.DefaultBullet,
            };
            bullet.damageType.damageSource = DamageSource.Primary;
            ModifyBullet(bullet);
            bullet.Fire();
        }

        public virtual void ModifyBullet(BulletAttack bulletAttack) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>Defensive Stance: the "ProtectAndServe" transformation and the shield last while it runs; a second press ends it.</summary>
    public class ProtectAndServeActivate : GenericCharacterMain
    {
        private SkillTransformationController transformation;

        public override void OnEnter() => On.EntityStates.Enforcer.ProtectAndServeActivate.RunOnEnter(this, s => s.OnEnterOriginal());
        public override void OnExit() => On.EntityStates.Enforcer.ProtectAndServeActivate.RunOnExit(this, s => s.OnExitOriginal());

        private void OnEnterOriginal()
        {
            base.OnEnter();
            if (SkillTransformationController.TryFindByCustomName(gameObject, "ProtectAndServe", out transformation))
                transformation.Apply();
            EnforcerSurvivorController shield = gameObject.GetComponent<EnforcerSurvivorController>();
            if (shield) shield.isShielding = true;
        }

        private void OnExitOriginal()
        {
            if (transformation) transformation.Remove();
            EnforcerSurvivorController shield = gameObject.GetComponent<EnforcerSurvivorController>();
            if (shield) shield.isShielding = false;
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (inputBank && inputBank.skill2.justPressed) outer.SetNextState(new ProtectAndServeDeactivate());
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public class ProtectAndServeDeactivate : GenericCharacterMain
    {
        public static float baseDuration = 0.2f;
        public override void OnEnter() => On.EntityStates.Enforcer.ProtectAndServeDeactivate.RunOnEnter(this, s => s.OnEnterOriginal());
        private void OnEnterOriginal() => base.OnEnter();
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= baseDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>The game's tear gas grenade; the plug-in sets how much armor its berserk buff takes.</summary>
    public class FireTearGasGrenade : BaseSkillState
    {
        public static float berserkBuffArmorReduction = 20f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.3f) outer.SetNextStateToMain();
        }
    }

    /// <summary>The game's leap: launches the motor, flies under gravity and lands into SetNextState.</summary>
    public class CrowdControlLeap : BaseSkillState
    {
        public static float heightOverride = -1f;
        public float minimumDuration, airControl, aimVelocity, upwardVelocity, forwardVelocity, minimumY,
            inheritedVelocityFraction, minYVelocityForAnim, maxYVelocityForAnim;
        public string leapSoundString, soundLoopStartEvent, soundLoopStopEvent, landingSound;
        public bool detonateOnWallImpact;

        public virtual float GetUpwardVelocityVector() => upwardVelocity;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound(leapSoundString, gameObject);
            if (!characterMotor) return;
            Vector3 aim = GetAimRay().direction;
            aim.y = Mathf.Max(aim.y, minimumY);
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            flat = flat.sqrMagnitude < 0.001f ? transform.forward : flat.normalized;
            characterMotor.velocity = aim.normalized * aimVelocity * moveSpeedStat + Vector3.up * GetUpwardVelocityVector() + flat * forwardVelocity;
            characterMotor.Unground();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor && inputBank) characterMotor.moveDirection = inputBank.moveVector * airControl;
            if (isAuthority && fixedAge >= minimumDuration && characterMotor && characterMotor.isGrounded)
            {
                Util.PlaySound(landingSound, gameObject);
                SetNextState();
            }
        }

        public virtual void SetNextState() => outer.SetNextState(new CrowdControlSlamGround());

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>The game's landing of the leap; the plug-in reads its statics.</summary>
    public class CrowdControlSlamGround : BaseCharacterMain
    {
        public static string enterSoundString = "Play_Char_Enforcer_SpecialA_Rally_Slam";
        public static GameObject blastEffectPrefab;
        public static float blastRadius = 6f;
        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound(enterSoundString, gameObject);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.5f) outer.SetNextStateToMain();
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType, mainStateType;
        /// <summary>
        /// Null until Start or the first queued state is applied; the game instead starts every
        /// machine in an Uninitialized state.
        /// </summary>
        public EntityStates.EntityState state { get; private set; }
        private EntityStates.EntityState nextState;

        private void Start()
        {
            if (state == null && nextState == null && initialStateType.stateType != null)
                SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType));
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        private void OnDestroy()
        {
            EntityStates.EntityState last = state;
            state = null;
            last?.OnExit();
        }

        public void SetNextState(EntityStates.EntityState newState)
        {
            newState.outer = this;
            nextState = newState;
        }

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType));

        public bool CanInterruptState(EntityStates.InterruptPriority priority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public bool SetInterruptState(EntityStates.EntityState newState, EntityStates.InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }

        public void SetState(EntityStates.EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            EntityStates.EntityState old = state;
            state = newState;
            old?.OnExit();
            if (state == newState) newState.OnEnter();
        }

        public static EntityStateMachine FindByCustomName(GameObject obj, string name) =>
            obj ? obj.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name) : null;
    }

    public static class EntityStateCatalog
    {
        private static readonly Dictionary<Type, Dictionary<string, object>> configurations = new Dictionary<Type, Dictionary<string, object>>();
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        /// <summary>The game's state configuration: field values given to every new state of that type.</summary>
        public static void SetConfiguration(Type stateType, Dictionary<string, object> values) { configurations[stateType] = values; }
        public static void Register(IEnumerable<Type> types) => registered.UnionWith(types);
        public static IEnumerable<Type> allStateTypes => registered;

        public static EntityStates.EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || !typeof(EntityStates.EntityState).IsAssignableFrom(stateType)) return null;
            var state = (EntityStates.EntityState)Activator.CreateInstance(stateType);
            InitializeStateFields(state);
            return state;
        }

        public static void InitializeStateFields(EntityStates.EntityState state)
        {
            if (state == null || !configurations.TryGetValue(state.GetType(), out var values)) return;
            foreach (var pair in values)
            {
                FieldInfo field = state.GetType().GetField(pair.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                field?.SetValue(state, pair.Value);
            }
        }
    }
}
