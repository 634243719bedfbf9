// Stand-in for the game's skill system (RoR2.Skills, RoR2.GenericSkill, RoR2.SkillLocator): a ready
// skill enters its activation state on its state machine and spends stock; stock recharges per
// interval; overrides swap the def. Plain rules, written from what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd,
            isCooldownBlockedUntilManuallyReset, cancelSprintingOnActivation = true, isCombatSkill = true, mustKeyPress,
            canceledFromSprinting, forceSprintDuringState;

        public class BaseSkillInstanceData { }

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && machine.CanInterruptState(interruptPriority);
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityStateCatalog.InstantiateState(activationState.stateType);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        /// <summary>
        /// The game's SkillDef.OnExecute also calls the body's OnSkillActivated, so
        /// skill-activation events and item effects fire on each use; this stub never calls it, so
        /// nothing listening for skill activation runs.
        /// </summary>
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (isCooldownBlockedUntilManuallyReset) skillSlot.SetBlockedCooldownSkillState(true);
        }
    }

    /// <summary>A passive that gives its body an item while it is chosen (Big Man).</summary>
    public class PassiveItemSkillDef : SkillDef
    {
        public ItemDef passiveItem;
        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            if (passiveItem && skillSlot.characterBody && skillSlot.characterBody.inventory &&
                skillSlot.characterBody.inventory.GetItemCountEffective(passiveItem) == 0)
                skillSlot.characterBody.inventory.GiveItem(passiveItem);
            return null;
        }
        public override void OnUnassigned(GenericSkill skillSlot)
        {
            if (passiveItem && skillSlot.characterBody && skillSlot.characterBody.inventory)
                skillSlot.characterBody.inventory.RemoveItem(passiveItem);
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];
        public int defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[defaultVariantIndex].skillDef : null;

        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }

    public static class SkillCatalog
    {
        public static ResourceAvailability skillsDefined;
        private static readonly List<SkillFamily> families = new List<SkillFamily>();
        private static readonly List<SkillDef> defs = new List<SkillDef>();
        public static IEnumerable<SkillFamily> allSkillFamilies => families;

        /// <summary>The game's catalog init: the families of every body, the defs of every pack.</summary>
        public static void Init(IEnumerable<SkillFamily> skillFamilies, IEnumerable<SkillDef> skillDefs)
        {
            families.Clear(); families.AddRange(skillFamilies);
            defs.Clear(); defs.AddRange(skillDefs);
            skillsDefined.MakeAvailable();
        }
    }
}

namespace RoR2
{
    public class UnlockableDef : ScriptableObject { }

    /// <summary>Runs its callbacks once it is available; later subscribers run at once.</summary>
    public struct ResourceAvailability
    {
        private Action callbacks;
        public bool available { get; private set; }
        public event Action onAvailable
        {
            add { if (available) value(); else callbacks += value; }
            remove { callbacks -= value; }
        }
        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            Action run = callbacks;
            callbacks = null;
            run?.Invoke();
        }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public string name;
            public bool isFolder;
            public Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade }

        public string skillName;
        public SkillFamily skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public SkillDef.BaseSkillInstanceData skillInstanceData;
        public int stock;
        public float rechargeStopwatch;
        public float cooldownOverride;
        public bool isCooldownBlocked { get; private set; }
        public CharacterBody characterBody { get; private set; }
        private readonly List<(object source, SkillDef def, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();

        public EntityStateMachine stateMachine =>
            skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public int maxStock => skillDef ? skillDef.GetMaxStock(this) : 0;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";
        public float finalRechargeInterval => GetFinalRechargeInterval();
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        /// <summary>
        /// This Awake assigns no def, so the slot has no skill until SetBaseSkill or an override is
        /// called; the game's GenericSkill starts out with its family's default variant.
        /// </summary>
        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
        }

        public void SetBaseSkill(SkillDef def)
        {
            baseSkill = def;
            Refresh();
        }

        public void SetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            if (overrides.Any(o => o.source == source && o.def == def)) return;
            overrides.Add((source, def, priority));
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef def, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.def == def);
            Refresh();
        }

        private void Refresh()
        {
            SkillDef current = overrides.Count > 0 ? overrides.OrderByDescending(o => o.priority).First().def : baseSkill;
            if (current == skillDef) return;
            if (skillDef) skillDef.OnUnassigned(this);
            skillDef = current;
            rechargeStopwatch = 0f;
            isCooldownBlocked = false;
            skillInstanceData = skillDef ? skillDef.OnAssigned(this) : null;
            if (skillDef && skillDef.fullRestockOnAssign) stock = maxStock;
            else stock = Mathf.Min(stock, maxStock);
        }

        /// <summary>
        /// The game scales a slot's recharge interval by the body's cooldown reduction; this stub
        /// uses the override or the def's own interval unchanged, so items and buffs never shorten
        /// it.
        /// </summary>
        public float GetFinalRechargeInterval() => cooldownOverride > 0f ? cooldownOverride : (skillDef ? skillDef.GetRechargeInterval(this) : 0f);

        public void SetBlockedCooldownSkillState(bool blocked) { isCooldownBlocked = blocked; }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        public void AddStocks(int count) { stock = Mathf.Min(maxStock, stock + count); }

        private void FixedUpdate() => RunRecharge(Time.fixedDeltaTime);

        public void RunRecharge(float dt)
        {
            if (!skillDef || isCooldownBlocked) return;
            if (stock >= maxStock) return;
            if (skillDef.beginSkillCooldownOnSkillEnd)
            {
                EntityStateMachine machine = stateMachine;
                if (machine && machine.state != null && machine.state.GetType() == skillDef.activationState.stateType) return;
            }
            rechargeStopwatch += dt;
            float interval = GetFinalRechargeInterval();
            if (interval > 0f && rechargeStopwatch >= interval)
            {
                rechargeStopwatch -= interval;
                stock += skillDef.rechargeStock;
                if (skillDef.dontAllowPastMaxStocks) stock = Mathf.Min(stock, maxStock);
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special, passive;
    }
}
