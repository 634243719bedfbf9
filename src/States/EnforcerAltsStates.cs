/*
 * Defines three skill states and one helper component. BreacherSlug fires one projectile on the
 * authority, or a hitscan bullet if no projectile prefab loads, and keeps the primary's recharge
 * at zero while it runs. BreacherSlugTracker, added to the body the first time it is needed, lets
 * the shot that empties a fully charged magazine crit. BulwarkRage taunts and buffs on the server
 * when it starts and spawns its shockwave effect partway through. ContainmentDeploy works out a
 * clamped ground point on the server and spawns a networked node that carries it. Each state hands
 * control back to the main state on the authority after a set time.
 */
using System.Collections.Generic;
using BepInEx;
using EntityStates;
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using EnforcerAlts.States;
using HG;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EnforcerAlts.States
{
	// Move: Breacher's Slug
	// Fires a single round and holds the primary's recharge for the length of the state.
	public class BreacherSlug : BaseSkillState
	{
		/// <summary>
		/// interval is this state's length in seconds, fired stops a second shot in the same state,
		/// and primarySkill is cached in OnEnter so HoldRecharge can reset it every tick.
		/// </summary>
		float interval; bool fired; GenericSkill primarySkill;
		/// <summary>
		/// Set true just before the FireProjectile call and false right after it, so it is true
		/// only while that call runs.
		/// </summary>
		public static bool firing;
		public static GameObject projectilePrefab;

		public override void OnEnter()
		{
			base.OnEnter();
			primarySkill = characterBody && characterBody.skillLocator ? characterBody.skillLocator.primary : null;
			float baseInterval = EnforcerAssets.BreacherSlugDef ? EnforcerAssets.BreacherSlugDef.baseRechargeInterval : 2f;
			// With SlugInterval 1.5 and a base recharge of 2, min(1.5, 1.6) = 1.5, and an attack
			// speed of 1.5 gives a 1.0 s state. If the skill def is missing, a base of 2 is
			// assumed.
			interval = Mathf.Min(Config.SlugInterval.Value, baseInterval * 0.8f) / attackSpeedStat;
			// Resetting the stopwatch here, before the first FixedUpdate, means the primary gains
			// no recharge progress at all during the state.
			HoldRecharge();
			if (isAuthority) Fire();
		}
		void Fire()
		{
			if (fired) return;
			fired = true;
			Util.PlaySound("Play_Char_Enforcer_ClusterGrenade_Fire", gameObject);
			Ray aim = GetAimRay();
			Transform muzzle = FindModelChild("MuzzleGun");
			Vector3 origin = muzzle ? muzzle.position : aim.origin;
			// The default target is 1000 m down the aim ray. The raycast swaps in the real hit
			// point, so the direction from the muzzle, not the camera, still meets the crosshair.
			Vector3 target = aim.origin + aim.direction * 1000f;
			if (Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, 1000f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
				target = hit.point;
			Vector3 dir = (target - origin).normalized;
			projectilePrefab = EnforcerAssets.SlugProjectilePrefab;
			if (!projectilePrefab) projectilePrefab = EnforcerAssets.TryLoad("RoR2/DLC4/Enforcer/EnforcerGrenadeArcProjectile.prefab");
			EnforcerAltsPlugin.DebugLog("Slug prefab: " + (projectilePrefab ? projectilePrefab.name : "null"));
			if (projectilePrefab)
			{
				// CheckLastRound can clear the tracker's flag, so it runs exactly once per shot,
				// on whichever path fires.
				bool lastRound = CheckLastRound();
				firing = true;
				ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
					projectilePrefab = projectilePrefab, position = origin, rotation = Quaternion.LookRotation(dir),
					owner = gameObject, damage = damageStat * Config.SlugDamage.Value, force = Config.SlugForce.Value,
					crit = RollCrit() || lastRound,
					damageTypeOverride = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary)
				});
				firing = false;
			}
			else
			{
				EnforcerAltsPlugin.DebugLogWarning("BreacherSlug: projectile prefab null, falling back to hitscan");
				// Only reached when neither the cached prefab nor the fallback asset path loaded.
				Hitscan(aim, dir);
			}
		}
		void Hitscan(Ray aim, Vector3 dir)
		{
			Transform muzzle = FindModelChild("MuzzleGun");
			Vector3 origin = muzzle ? muzzle.position : aim.origin;
			bool lastRound = CheckLastRound();
			// A straight, spread-free bullet out to 200 m with no falloff. Only world geometry
			// stops it, so it can pass through several enemies.
			BulletAttack ba = new BulletAttack {
				owner = gameObject, weapon = null, aimVector = dir, origin = origin,
				damage = damageStat * Config.SlugDamage.Value, bulletCount = 1, maxDistance = 200f, radius = 0.55f,
				procCoefficient = 1f, falloffModel = BulletAttack.FalloffModel.None, stopperMask = LayerIndex.world.mask,
				minSpread = 0f, maxSpread = 0f, force = Config.SlugForce.Value, isCrit = RollCrit() || lastRound,
				hitCallback = PierceHit
			};
			// The damage source is set on the constructed attack's damageType, because the
			// initializer does not set it.
			ba.damageType.damageSource = DamageSource.Primary;
			ba.Fire();
		}

		bool CheckLastRound()
		{
			GenericSkill primary = characterBody && characterBody.skillLocator ? characterBody.skillLocator.primary : null;
			if (!primary) return false;
			BreacherSlugTracker tracker = characterBody.GetComponent<BreacherSlugTracker>();
			// The tracker is created on demand. A tracker created on this call has not run Update
			// yet, so fullyCharged is false and this shot cannot be a last-round crit.
			if (!tracker) tracker = characterBody.gameObject.AddComponent<BreacherSlugTracker>();
			// Both conditions are needed. With maxStock 4, the tracker sees 4/4, and the shot that
			// brings the stock to 0 crits. Clearing the flag means another crit needs a new full
			// reload.
			bool crit = tracker.fullyCharged && primary.stock <= 0;
			if (crit) tracker.fullyCharged = false;
			EnforcerAltsPlugin.DebugLog($"BreacherSlug stock {primary.stock}/{primary.maxStock} lastRound={crit}");
			return crit;
		}

		// Logs the hit and applies the default bullet hit handling.
		bool PierceHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
		{
			EnforcerAltsPlugin.DebugLog("BreacherSlug hit: " + hit.entityObject?.name);
			// Passes the hit to the default handling, ignores its result, and always returns true.
			BulletAttack.defaultHitCallback(attack, ref hit);
			return true;
		}
		void HoldRecharge() { if (primarySkill) primarySkill.rechargeStopwatch = 0f; }
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			HoldRecharge();
			// Only the authority ends the state, after the attack-speed-scaled interval.
			if (fixedAge >= interval && isAuthority) outer.SetNextStateToMain();
		}
		public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
	}

	// Remembers that the primary's stock was fully charged, so the slug fired once the magazine is empty
	// is a guaranteed crit.
	public class BreacherSlugTracker : MonoBehaviour
	{
		public bool fullyCharged;
		CharacterBody body;
		void Awake() { body = GetComponent<CharacterBody>(); }
		/// <summary>
		/// The flag is only ever set here, and once set this does nothing until CheckLastRound
		/// clears it.
		/// </summary>
		void Update()
		{
			if (fullyCharged) return;
			if (!body || !body.skillLocator) return;
			GenericSkill primary = body.skillLocator.primary;
			if (primary && primary.maxStock > 0 && primary.stock >= primary.maxStock) fullyCharged = true;
		}
	}

	// Move: Bulwark Rage
	// Taunts nearby enemies and grants self buffs that scale with the number of enemies taunted.
	public class BulwarkRage : BaseSkillState
	{
		const float StateDuration = 0.6f;
		const float ShockwaveDelay = 0.3f;
		/// <summary>
		/// The taunt area is a cylinder. With a radius of 10, enemies within 10 m horizontally and
		/// 25 m vertically are included.
		/// </summary>
		const float TauntVerticalMultiplier = 2.5f;
		static GameObject shockwavePrefab;
		float shockwaveRadius; bool shockwaveSpawned;

		public override void OnEnter()
		{
			base.OnEnter();
			PlayAnimation("FullBody, Override", "KineticChargeExplode", "KineticChargeExplode.playbackRate", StateDuration, 0f);
			Util.PlaySound("Play_DLC4_Char_Enforcer_KineticCharge_PreExplode", gameObject);
			// Timed buffs, AI targets and the networked shields are the server's, so the rage is applied there.
			if (NetworkServer.active) ApplyRage();
		}

		void ApplyRage()
		{
			if (!characterBody) return;
			// Clamping keeps the radius positive if the config is zero or negative.
			float radius = Mathf.Max(0.1f, Config.BulwarkRadius.Value);
			float verticalRadius = radius * TauntVerticalMultiplier;
			shockwaveRadius = radius;
			HashSet<CharacterBody> uniqueTargets = new HashSet<CharacterBody>();
			// Every body in the scene is scanned. Dead bodies, bodies without a team, allies and
			// neutral-team bodies are skipped.
			foreach (CharacterBody enemy in UnityEngine.Object.FindObjectsOfType<CharacterBody>())
			{
				if (!enemy || !enemy.healthComponent || !enemy.healthComponent.alive || !enemy.teamComponent) continue;
				TeamIndex team = enemy.teamComponent.teamIndex;
				if (team == teamComponent.teamIndex || team == TeamIndex.Neutral) continue;
				Vector3 offset = enemy.corePosition - characterBody.corePosition;
				if (new Vector2(offset.x, offset.z).magnitude > radius || Mathf.Abs(offset.y) > verticalRadius) continue;
				if (!uniqueTargets.Add(enemy)) continue;
				// Enemies already under the berserk buff were added to the set just above, so they
				// still count toward stacks, but they are not re-targeted or re-buffed.
				if (enemy.HasBuff(DLC4Content.Buffs.TearGasBerserk)) continue;
				BaseAI ai = enemy.master ? enemy.master.GetComponent<BaseAI>() : null;
				if (ai != null)
				{
					// Both the custom target, when there is one, and the current enemy are pointed
					// at the user. Attention is set to its full duration so the AI keeps that
					// target.
					if (ai.customTarget != null) ai.customTarget.gameObject = characterBody.gameObject;
					ai.currentEnemy.gameObject = characterBody.gameObject;
					ai.enemyAttention = ai.enemyAttentionDuration;
				}
				enemy.AddTimedBuff(DLC4Content.Buffs.TearGasBerserk, Config.BulwarkTauntDuration.Value);
			}

			// The stack count is the number taunted, capped by the config and never below zero: a
			// cap of 5 with 3 taunted gives 3, and with 8 taunted gives 5.
			int stacks = Mathf.Min(Mathf.Max(0, Config.BulwarkMaxStacks.Value), uniqueTargets.Count);
			BulwarkRageController.Apply(characterBody, stacks, Config.BulwarkBuffDuration.Value, uniqueTargets);
			if (EnforcerAssets.BulwarkRageBuff && stacks > 0)
			{
				// Each stack is its own timed buff, so all of them run out after the same
				// duration.
				for (int i = 0; i < stacks; i++)
					characterBody.AddTimedBuff(EnforcerAssets.BulwarkRageBuff, Config.BulwarkBuffDuration.Value);
			}
			if (EnforcerAssets.RageBuff) characterBody.AddTimedBuff(EnforcerAssets.RageBuff, Config.BulwarkBuffDuration.Value);
			if (EnforcerAssets.HardeningBuff) characterBody.AddTimedBuff(EnforcerAssets.HardeningBuff, Config.BulwarkBuffDuration.Value);

			SpawnOrbitingShields();
			// Uses the slot that started this state if there is one, otherwise the utility slot.
			GenericSkill skill = activatorSkillSlot ? activatorSkillSlot
				: (skillLocator ? skillLocator.utility : null);
			BulwarkCooldownController.DelayCooldown(characterBody, skill, Config.BulwarkBuffDuration.Value);

			// With a base DR of 0.1, 0.05 per enemy and 3 stacks, the log shows DR=25%.
			EnforcerAltsPlugin.DebugLog($"Bulwark Rage: taunted={uniqueTargets.Count} stacks={stacks} duration={Config.BulwarkBuffDuration.Value:0.0}s "
				+ $"radius={radius:0.0}m verticalRadius={verticalRadius:0.0}m "
				+ $"buffStacks={(EnforcerAssets.BulwarkRageBuff ? characterBody.GetBuffCount(EnforcerAssets.BulwarkRageBuff) : 0)} "
				+ $"moveSpeed+={Config.BulwarkMoveSpeedMultiplier.Value * 100f:0}% "
				+ $"jump+={Config.BulwarkJumpPowerMultiplier.Value * 100f:0}% "
				+ $"DR={(Config.BulwarkBaseDr.Value + stacks * Config.BulwarkDrPerEnemy.Value) * 100f:0}%");
		}

		// Attaches the orbiting shield prefab to the body for the buff duration.
		void SpawnOrbitingShields()
		{
			if (!EnforcerAssets.BulwarkShieldAttachmentPrefab)
			{
				EnforcerAltsPlugin.DebugLogWarning("Bulwark Rage orbiting shield prefab missing at spawn.");
				return;
			}

			GameObject attachment = UnityEngine.Object.Instantiate(EnforcerAssets.BulwarkShieldAttachmentPrefab, characterBody.corePosition, Quaternion.identity);
			attachment.SetActive(true);
			RoR2.NetworkedBodyAttachment netAttachment = attachment.GetComponent<RoR2.NetworkedBodyAttachment>();
			if (!netAttachment)
			{
				// Without a NetworkedBodyAttachment the object cannot be attached or spawned, so
				// it is removed right away.
				UnityEngine.Object.Destroy(attachment);
				EnforcerAltsPlugin.DebugLogWarning("Bulwark Rage orbiting shield attachment component missing.");
				return;
			}
			netAttachment.AttachToGameObjectAndSpawn(characterBody.gameObject);
			// Lives 0.1 s longer than the buffs it stands for.
			UnityEngine.Object.Destroy(attachment, Config.BulwarkBuffDuration.Value + 0.1f);
			EnforcerAltsPlugin.DebugLog($"Bulwark Rage orbiting shields spawned duration={Config.BulwarkBuffDuration.Value:0.0}s");
		}

		// Plays the leap impact effect at the body, scaled to the taunt radius.
		void SpawnShockwave(float radius)
		{
			if (!shockwavePrefab) shockwavePrefab = EnforcerAssets.TryLoad("RoR2/DLC4/Enforcer/EnforcerLeapImpact.prefab");
			if (!shockwavePrefab) return;
			// A radius of 15 gives scale 1 and 30 gives scale 2. The floor of 0.1 stops the effect
			// from collapsing.
			EffectData effectData = new EffectData { origin = characterBody.corePosition, scale = Mathf.Max(0.1f, radius / 15f) };
			EffectManager.SpawnEffect(shockwavePrefab, effectData, true);
			EnforcerAltsPlugin.DebugLog($"Bulwark Rage shield slam impact spawned radius={radius:0.0}");
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// Fires once, 0.3 s in. shockwaveRadius is set only by ApplyRage on the server, which
			// matches this guard.
			if (NetworkServer.active && !shockwaveSpawned && fixedAge >= ShockwaveDelay)
			{
				shockwaveSpawned = true;
				SpawnShockwave(shockwaveRadius);
			}
			// The state ends at 0.6 s on the authority, after the shockwave at 0.3 s.
			if (isAuthority && fixedAge >= StateDuration) outer.SetNextStateToMain();
		}
		public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
	}

	// Move: Containment Deploy
	// Launches a containment node toward the aimed point, capped at 35 m horizontally, where it deploys its field.
	public class ContainmentDeploy : BaseSkillState
	{
		static GameObject nodePrefab;

		public override void OnEnter()
		{
			base.OnEnter();
			// On clients the state only waits out its 0.6 s. The aim, the clamp and the spawn all
			// happen on the server.
			if (!NetworkServer.active || !characterBody) return;
			EnforcerAltsPlugin.DebugLog("ContainmentDeploy used");
			Ray aim = GetAimRay();
			Vector3 target;
			// First looks for world geometry within 60 m along the aim. If there is none, it drops
			// a ray from 30 m above the point 35 m out, covering 30 m above and below that point.
			if (Physics.Raycast(aim, out RaycastHit hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
				target = hit.point;
			else
			{
				Vector3 aimPoint = aim.GetPoint(35f);
				if (Physics.Raycast(aimPoint + Vector3.up * 30f, Vector3.down, out RaycastHit groundHit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
					target = groundHit.point;
				else target = aimPoint;
			}
			Vector3 toTarget = target - characterBody.corePosition;
			Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
			// Only the horizontal offset is clamped, and the target's height is kept. An offset of
			// 50 m is scaled down to 35 m in the same direction.
			if (flat.magnitude > 35f) flat = flat.normalized * 35f;
			target = new Vector3(characterBody.corePosition.x + flat.x, target.y, characterBody.corePosition.z + flat.z);
			// Snap to the floor under that XZ so the orb does not end mid-air then drop.
			if (Physics.Raycast(target + Vector3.up * 20f, Vector3.down, out RaycastHit floorHit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
				target = floorHit.point;
			if (!nodePrefab)
			{
				// Built once, inactive, and registered as a network prefab, so that clients can create
				// the node the server spawns. A NetworkIdentity must exist before NetworkServer.Spawn.
				GameObject template = new GameObject("ContainmentNode") { layer = LayerIndex.projectile.intVal };
				template.SetActive(false);
				template.AddComponent<NetworkIdentity>();
				template.AddComponent<NetworkTransform>();
				Rigidbody rb = template.AddComponent<Rigidbody>();
				rb.isKinematic = false; rb.useGravity = true; rb.drag = 0f; rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
				template.AddComponent<SphereCollider>().radius = 0.5f;
				template.AddComponent<ContainmentNode>();
				nodePrefab = PrefabAPI.InstantiateClone(template, "ContainmentNode", true);
				nodePrefab.SetActive(true);
				Destroy(template);
			}
			// The node starts at the body's core. Its owner, team, field settings, target and
			// speed of 40 are all set before NetworkServer.Spawn.
			GameObject node = UnityEngine.Object.Instantiate(nodePrefab, characterBody.corePosition, Quaternion.identity);
			ContainmentNode cn = node.GetComponent<ContainmentNode>();
			cn.owner = gameObject; cn.ownerTeam = characterBody.teamComponent.teamIndex;
			cn.radius = Config.FieldRadius.Value; cn.expansionTime = Config.FieldExpansionTime.Value;
			cn.duration = Config.FieldDuration.Value; cn.weakenDuration = Config.FieldWeakenDuration.Value;
			cn.target = target; cn.speed = 40f;
			NetworkServer.Spawn(node);
		}
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// Ends after 0.6 s on the authority, on every machine, whether or not a node was
			// spawned.
			if (fixedAge >= 0.6f && isAuthority) outer.SetNextStateToMain();
		}
		public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
	}
}
