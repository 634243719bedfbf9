// Stand-in for the game's characters (RoR2.CharacterBody, HealthComponent, CharacterMotor,
// CharacterMaster, InputBankTest and the components a body carries): stats recalculated from base
// values, buffs and the stat hook; damage through the hook chain with armor, barrier and rejected
// hits; a simple motor that walks, falls and lands on the world.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2.CharacterAI;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Only these four teams exist here; RoR2 also has Lunar and Void teams.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }

    public class HurtBox : MonoBehaviour { public HealthComponent healthComponent; }

    public class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public class ChildLocator : MonoBehaviour
    {
        public string[] names = new string[0];
        public Transform[] transforms = new Transform[0];
        public Transform FindChild(string childName)
        {
            int i = Array.IndexOf(names, childName);
            return i >= 0 && i < transforms.Length ? transforms[i] : null;
        }
    }

    public class ItemDef : ScriptableObject { }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();
        public void GiveItem(ItemDef item, int count = 1) { items[item] = GetItemCountEffective(item) + count; }
        public void RemoveItem(ItemDef item, int count = 1) { items[item] = Mathf.Max(0, GetItemCountEffective(item) - count); }
        public int GetItemCountEffective(ItemDef item) => item && items.TryGetValue(item, out int n) ? n : 0;
    }

    public struct InputButtonState { public bool down, justPressed; }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward, moveVector;
        public InputButtonState skill1, skill2, skill3, skill4;
        /// <summary>
        /// The aim origin is fixed at half a unit above the object here; RoR2 takes it from the
        /// character body's aim origin transform.
        /// </summary>
        public Vector3 aimOrigin => transform.position + Vector3.up * 0.5f;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    /// <summary>Walks toward moveDirection, falls under gravity and stands on the world (layer world).</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection;
        public float mass = 100f, acceleration = 40f, airControl = 0.25f, capsuleHalfHeight = 1f;
        public bool isGrounded { get; private set; } = true;
        private CharacterBody body;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        public void Unground() { isGrounded = false; }

        /// <summary>
        /// alwaysApply and disableAirControlUntilCollision are ignored here, and mass is floored at
        /// 1; RoR2's motor uses disableAirControlUntilCollision to suspend air control until the
        /// body touches something.
        /// </summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            velocity += force / Mathf.Max(1f, mass);
            if (velocity.y > 0f) isGrounded = false;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Vector3 wanted = moveDirection * (body ? body.moveSpeed : 7f);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            float accel = acceleration * (isGrounded ? 1f : airControl);
            Vector3 change = wanted - flat;
            if (change.magnitude > accel * dt) change = change.normalized * accel * dt;
            flat += change;
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (!isGrounded) velocity += Physics.gravity * dt;
            transform.position += velocity * dt;

            if (velocity.y <= 0f && Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit hit,
                    1f + capsuleHalfHeight + 0.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                transform.position = new Vector3(transform.position.x, hit.point.y + capsuleHalfHeight, transform.position.z);
                velocity.y = 0f;
                isGrounded = true;
            }
            else isGrounded = false;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool isPlayer;
        /// <summary>The chosen variant of each skill family, applied when the body spawns.</summary>
        public readonly Dictionary<Skills.SkillFamily, Skills.SkillDef> loadout = new Dictionary<Skills.SkillFamily, Skills.SkillDef>();
        private CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            GameObject instance = Instantiate(bodyPrefab, position, rotation);
            body = instance.GetComponent<CharacterBody>();
            body.master = this;
            body.isPlayerControlled = isPlayer;
            instance.GetComponent<TeamComponent>().teamIndex = teamIndex;
            // The loadout's variant, or the family's default, is assigned once the body knows its master.
            foreach (GenericSkill slot in instance.GetComponents<GenericSkill>())
                if (slot.skillFamily) slot.SetBaseSkill(loadout.TryGetValue(slot.skillFamily, out Skills.SkillDef chosen) ? chosen : slot.skillFamily.defaultSkillDef);
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }

        public void OnBodyStart(CharacterBody body) => On.RoR2.CharacterMaster.RunOnBodyStart(this, body, (s, b) => s.OnBodyStartOriginal(b));
        private void OnBodyStartOriginal(CharacterBody started) { body = started; }

        public void OnBodyDestroyed(CharacterBody body) => On.RoR2.CharacterMaster.RunOnBodyDestroyed(this, body, (s, b) => s.OnBodyDestroyedOriginal(b));
        private void OnBodyDestroyedOriginal(CharacterBody destroyed) { if (body == destroyed) body = null; }
    }

    public class CharacterBody : MonoBehaviour
    {
        public float baseMaxHealth = 100f, baseDamage = 12f, baseArmor, baseMoveSpeed = 7f, baseJumpPower = 15f,
            baseAttackSpeed = 1f, baseCrit;
        public float radius = 1f;
        public bool isFlying, isSprinting, alwaysAim;
        public bool isPlayerControlled;
        public CharacterMaster master;
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float moveSpeed { get; private set; }
        public float jumpPower { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float aimTimer { get; private set; }

        private readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        private readonly List<(BuffDef def, float timer)> timedBuffs = new List<(BuffDef, float)>();
        private bool statsDirty = true;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public Inventory inventory => master ? master.inventory : null;
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position - Vector3.up * (characterMotor ? characterMotor.capsuleHalfHeight : 1f);

        private void Awake() { RecalculateStats(); }

        private void Start()
        {
            if (master) master.OnBodyStart(this);
        }

        private void OnDestroy()
        {
            if (master) master.OnBodyDestroyed(this);
        }

        private void FixedUpdate()
        {
            aimTimer = Mathf.Max(0f, aimTimer - Time.fixedDeltaTime);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (def, timer) = timedBuffs[i];
                timer -= Time.fixedDeltaTime;
                if (timer <= 0f) { timedBuffs.RemoveAt(i); RemoveBuff(def); }
                else timedBuffs[i] = (def, timer);
            }
            if (statsDirty) RecalculateStats();
        }

        public void SetAimTimer(float duration) { aimTimer = Mathf.Max(aimTimer, duration); }

        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        public int GetBuffCount(BuffDef def) => def && buffs.TryGetValue(def, out int n) ? n : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void AddBuff(BuffDef def)
        {
            if (!def) return;
            int n = GetBuffCount(def);
            buffs[def] = def.canStack ? n + 1 : 1;
            statsDirty = true;
        }

        public void RemoveBuff(BuffDef def)
        {
            int n = GetBuffCount(def);
            if (n <= 0) return;
            buffs[def] = n - 1;
            statsDirty = true;
        }

        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            if (!def.canStack && HasBuff(def) && RefreshTimedBuff(def, duration)) return;
            AddBuff(def);
            timedBuffs.Add((def, duration));
        }

        /// <summary>Adds a timed stack; past maxStacks the oldest stack is refreshed instead.</summary>
        public void AddTimedBuff(BuffDef def, float duration, int maxStacks)
        {
            if (!def) return;
            if (GetBuffCount(def) < maxStacks || !def.canStack && !HasBuff(def)) AddTimedBuff(def, duration);
            else RefreshTimedBuff(def, duration);
        }

        /// <summary>Extends the first timed stack of the buff to at least the duration; false when there is none.</summary>
        private bool RefreshTimedBuff(BuffDef def, float duration)
        {
            for (int i = 0; i < timedBuffs.Count; i++)
                if (timedBuffs[i].def == def) { timedBuffs[i] = (def, Mathf.Max(timedBuffs[i].timer, duration)); return true; }
            return false;
        }

        public IEnumerable<(BuffDef def, int count)> ActiveBuffs() => buffs.Where(b => b.Value > 0).Select(b => (b.Key, b.Value));

        /// <summary>
        /// No level, item or sprint terms enter these stats here, and crit is only baseCrit; RoR2
        /// also scales stats by level and items and multiplies moveSpeed while isSprinting.
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.Collect(this);
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth * (1f + args.healthMultAdd);
            damage = baseDamage * (1f + args.damageMultAdd);
            armor = baseArmor + args.armorAdd;
            moveSpeed = baseMoveSpeed * (1f + args.moveSpeedMultAdd);
            jumpPower = baseJumpPower * (1f + args.jumpPowerMultAdd);
            attackSpeed = baseAttackSpeed * (1f + args.attackSpeedMultAdd);
            crit = baseCrit;
            if (HasBuff(DLC4Content.Buffs.TearGasBerserk)) armor -= EntityStates.Enforcer.FireTearGasGrenade.berserkBuffArmorReduction;
            if (HasBuff(RoR2Content.Buffs.Weak)) { armor -= 30f; moveSpeed *= 0.6f; damage *= 0.6f; }
            if (HasBuff(RoR2Content.Buffs.Slow80)) moveSpeed *= 0.2f;
            HealthComponent hc = healthComponent;
            if (hc && oldMax > 0f && maxHealth > oldMax) hc.health += maxHealth - oldMax;
            if (hc) hc.health = Mathf.Min(hc.health, maxHealth);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 1f, barrier;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float combinedHealth => health + barrier;

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.RunTakeDamage(this, damageInfo, (s, d) => s.TakeDamageOriginal(d));

        private void TakeDamageOriginal(DamageInfo damageInfo)
        {
            if (!alive || damageInfo == null) return;
            EnforcerSurvivorController shield = GetComponent<EnforcerSurvivorController>();
            if (shield) shield.TryBlock(damageInfo);
            if (damageInfo.rejected) return;
            float armor = body ? body.armor : 0f;
            float amount = damageInfo.damage * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
            if (damageInfo.crit) amount *= 2f;
            float before = combinedHealth;
            // No shield layer exists here, so damage past the barrier comes straight off health;
            // RoR2 takes it from shield before health.
            float fromBarrier = Mathf.Min(barrier, amount);
            barrier -= fromBarrier;
            health = Mathf.Max(0f, health - (amount - fromBarrier));
            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo.force, true, false);
            var report = new DamageReport(damageInfo, this, amount, before);
            GlobalEventManager.ServerDamageDealt(report);
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            CharacterMotor motor = body ? body.characterMotor : null;
            if (motor) { motor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision); return; }
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb) rb.AddForce(force, ForceMode.Impulse);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Mathf.Min(fullHealth, barrier + value);
        }
    }

    /// <summary>The Enforcer's shield: while Defensive Stance is up, hits from in front are blocked.</summary>
    public class EnforcerSurvivorController : MonoBehaviour
    {
        public delegate void ShieldDamageCallbackFunction(DamageInfo damageInfo);
        public event ShieldDamageCallbackFunction anyShieldDamageCallbackServer;
        public bool isShielding;

        internal void TryBlock(DamageInfo damageInfo)
        {
            if (!isShielding || !damageInfo.attacker) return;
            InputBankTest input = GetComponent<InputBankTest>();
            Vector3 facing = input ? input.aimDirection : transform.forward;
            Vector3 toAttacker = damageInfo.attacker.transform.position - transform.position;
            facing.y = 0f; toAttacker.y = 0f;
            if (Vector3.Dot(facing, toAttacker) <= 0f) return;
            damageInfo.rejected = true;
            anyShieldDamageCallbackServer?.Invoke(damageInfo);
        }
    }

    public class SkillTransformationController : MonoBehaviour
    {
        public struct SkillDefRelationship
        {
            public Skills.SkillDef skillDef, overrideSkillDef;
            public GenericSkill.SkillOverridePriority priority;
        }

        public string customName;
        public List<SkillDefRelationship> transformationSkillDefs = new List<SkillDefRelationship>();
        private readonly List<(GenericSkill slot, SkillDefRelationship relationship)> applied = new List<(GenericSkill, SkillDefRelationship)>();

        public static bool TryFindByCustomName(GameObject obj, string name, out SkillTransformationController controller)
        {
            controller = obj ? obj.GetComponents<SkillTransformationController>().FirstOrDefault(c => c.customName == name) : null;
            return controller != null;
        }

        /// <summary>Each relationship whose skill is in a slot overrides that slot.</summary>
        public void Apply()
        {
            foreach (GenericSkill slot in GetComponents<GenericSkill>())
                foreach (SkillDefRelationship r in transformationSkillDefs)
                    if (slot.skillDef == r.skillDef)
                    {
                        slot.SetSkillOverride(this, r.overrideSkillDef, r.priority);
                        applied.Add((slot, r));
                        break;
                    }
        }

        public void Remove()
        {
            foreach (var (slot, r) in applied)
                if (slot) slot.UnsetSkillOverride(this, r.overrideSkillDef, r.priority);
            applied.Clear();
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public bool canBeStunned = true;

        public static void SetStunOnObject(GameObject target, float duration)
        {
            SetStateOnHurt s = target ? target.GetComponent<SetStateOnHurt>() : null;
            if (s && s.canBeStunned) s.SetStun(duration);
        }

        public void SetStun(float duration)
        {
            if (!targetStateMachine) return;
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        }
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject { get; set; }
        }

        [NonSerialized] public Target customTarget = new Target();
        [NonSerialized] public Target currentEnemy = new Target();
        public float enemyAttention, enemyAttentionDuration = 5f;

        private void FixedUpdate() { enemyAttention = Mathf.Max(0f, enemyAttention - Time.fixedDeltaTime); }
    }
}
