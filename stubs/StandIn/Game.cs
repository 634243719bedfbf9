// Stand-in for the game itself: its assets at the addresses the plug-in loads (blank placeholders
// for art), the Enforcer survivor with its body and skill families, a monster body, the vanilla
// leap's configuration and a stage with a floor. The host program boots it before the plug-in.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Enforcer;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public static class Game
    {
        public static SurvivorDef Enforcer { get; private set; }
        public static GameObject EnforcerBodyPrefab { get; private set; }
        public static GameObject MonsterBodyPrefab { get; private set; }
        public static readonly Dictionary<string, SkillFamily> EnforcerFamilies = new Dictionary<string, SkillFamily>();
        private static readonly ContentPack pack = new ContentPack { identifier = "RoR2.BaseContent" };
        private static Transform holder;

        /// <summary>Registers the game's assets and content; runs once, before plug-ins load.</summary>
        public static void Boot()
        {
            if (holder) return;
            var root = new GameObject("GamePrefabs");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            holder = root.transform;
            var events = new GameObject("GlobalEventManager");
            Object.DontDestroyOnLoad(events);
            events.AddComponent<GlobalEventManager>();

            RegisterArt();
            BuildEnforcer();
            MonsterBodyPrefab = BuildBody("MonsterBody", 480f, 12f, false);
            // The game fills a state's fields from an EntityStateConfiguration asset when it
            // creates the state; this stub hands the leap's values to the catalog as a dictionary
            // instead.
            EntityStateCatalog.SetConfiguration(typeof(CrowdControlLeap), new Dictionary<string, object>
            {
                ["minimumDuration"] = 0.3f, ["airControl"] = 0.15f, ["aimVelocity"] = 0f, ["upwardVelocity"] = 12f,
                ["forwardVelocity"] = 0f, ["minimumY"] = 0.05f, ["inheritedVelocityFraction"] = 0.5f,
                ["leapSoundString"] = "Play_Char_Enforcer_SpecialA_Rally_Leap", ["landingSound"] = "Play_Char_Enforcer_SpecialA_Rally_Leap_Land",
            });
            CrowdControlSlamGround.blastEffectPrefab = Assets.Find<GameObject>("RoR2/DLC4/Enforcer/EnforcerLeapImpact.prefab");
            ContentManager.collectContentPackProviders += add => add(new BaseContent());
        }

        /// <summary>The game's start-up after plug-ins load: content, the skill catalog, the survivor catalog.</summary>
        public static void LoadContent()
        {
            ContentManager.LoadContentPacks();
            var packs = ContentManager.allLoadedContentPacks.ToList();
            SkillCatalog.Init(packs.SelectMany(p => p.skillFamilies), packs.SelectMany(p => p.skillDefs));
            SurvivorCatalog.Init();
        }

        private class BaseContent : IContentPackProvider
        {
            public string identifier => pack.identifier;
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { args.ReportProgress(1f); yield break; }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
        }

        private static GameObject Template(string name, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(holder, false);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static GameObject Effect(string address, bool pooledHit = false)
        {
            GameObject fx = pooledHit
                ? Template(address, typeof(EffectComponent), typeof(VFXAttributes), typeof(EffectManagerHelper))
                : Template(address, typeof(EffectComponent), typeof(DestroyOnTimer));
            Assets.Register(address, fx);
            return fx;
        }

        private static void Sprite(string address)
        {
            Texture2D tex = Texture2D.Filled(16, 16, new Color(0.8f, 0.8f, 0.8f, 1f));
            UnityEngine.Sprite sprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = address;
            Assets.Register(address, sprite);
        }

        private static void RegisterArt()
        {
            foreach (string icon in new[] { "RoR2/Base/TeamWarCry/texTeamWarCryIcon.png", "RoR2/Base/Common/texBuffGenericShield.tif",
                         "RoR2/Base/LaserTurbine/texLaserTurbineKillChargeBuffIcon.tif", "RoR2/Base/Medkit/texBuffMedkitHealIcon.tif" })
                Sprite(icon);
            Effect("RoR2/DLC4/Enforcer/EnforcerRiotShotgunHit.prefab", true);
            Effect("RoR2/Base/Engi/LaserCutterHitVFX.prefab", true);
            foreach (string fx in new[] { "RoR2/DLC4/Enforcer/EnforcerRiotShotgunMuzzle.prefab", "RoR2/DLC4/Enforcer/EnforcerRiotShotgunTracer.prefab",
                         "RoR2/DLC4/Enforcer/EnfKineticChargeExplosionHitVFX.prefab", "RoR2/DLC4/Enforcer/EnfKineticChargeExplosionVFX.prefab",
                         "RoR2/DLC4/Enforcer/EnforcerLeapImpact.prefab", "RoR2/Base/Medkit/MedkitHealEffect.prefab" })
                Effect(fx);

            GameObject tracer = Template("VoidSurvivorBeamTracer", typeof(EffectComponent));
            Child(tracer, "Beam", typeof(LineRenderer)).GetComponent<LineRenderer>().sharedMaterial = new Material("_TintColor") { name = "matVoidBeam" };
            Assets.Register("RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab", tracer);

            GameObject grenade = Template("EnforcerGrenadeArcProjectileSingle", typeof(ProjectileController), typeof(ProjectileSimple),
                typeof(ProjectileDamage), typeof(ProjectileImpactExplosion), typeof(Rigidbody), typeof(SphereCollider), typeof(NetworkIdentity));
            grenade.layer = LayerIndex.projectile.intVal;
            grenade.GetComponent<SphereCollider>().radius = 0.5f;
            Assets.Register("RoR2/DLC4/Enforcer/EnforcerGrenadeArcProjectileSingle.prefab", grenade);
            Assets.Register("RoR2/DLC4/Enforcer/EnforcerGrenadeArcGhost.prefab", Template("EnforcerGrenadeArcGhost", typeof(ProjectileGhostController), typeof(MeshRenderer)));
            Assets.Register("RoR2/Base/Engi/EngiGrenadeGhost.prefab", Template("EngiGrenadeGhost", typeof(MeshRenderer)));

            GameObject elephant = Template("ElephantDefense", typeof(RotateObject), typeof(Rigidbody), typeof(SphereCollider));
            Child(elephant, "ShieldMesh", typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = new Material("_Color") { name = "matElephantShield" };
            Child(elephant, "Glow", typeof(MeshRenderer));
            Assets.Register("RoR2/Base/GainArmor/ElephantDefense.prefab", elephant);

            GameObject echo = Template("WarpedEchoFX", typeof(NetworkIdentity), typeof(NetworkedBodyAttachment), typeof(WarpedEchoFX));
            Child(echo, "EchoVisual", typeof(MeshRenderer));
            Assets.Register("RoR2/DLC2/Items/DelayedDamage/WarpedEchoFX.prefab", echo);

            GameObject area = Template("EnforcerCrowdControlBeaconArea", typeof(NetworkIdentity), typeof(TeamFilter), typeof(BuffWard), typeof(AnimateShaderAlpha));
            Child(area, "Sphere", typeof(MeshRenderer), typeof(ParticleSystem));
            Assets.Register("RoR2/DLC4/Enforcer/EnforcerCrowdControlBeaconArea.prefab", area);
        }

        private static SkillDef Def<T>(string token, System.Type state, string machine, int stock, float recharge) where T : SkillDef, new()
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = token;
            def.skillNameToken = token;
            def.skillDescriptionToken = token.Replace("_NAME", "_DESCRIPTION");
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseMaxStock = stock;
            def.baseRechargeInterval = recharge;
            pack.skillDefs.Add(new SkillDef[] { def });
            return def;
        }

        private static SkillFamily Family(string slot, params SkillDef[] defs)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Enforcer" + slot + "Family";
            family.variants = defs.Select(d => new SkillFamily.Variant { skillDef = d, viewableNode = new ViewablesCatalog.Node(d.skillNameToken, false) }).ToArray();
            pack.skillFamilies.Add(new[] { family });
            EnforcerFamilies[slot.ToLowerInvariant()] = family;
            return family;
        }

        private static void BuildEnforcer()
        {
            SkillDef stance = Def<SkillDef>("ENFORCER2_SECONDARY_NAME", typeof(ProtectAndServeActivate), "Body", 1, 0.5f);
            stance.mustKeyPress = true;
            stance.keywordTokens = new[] { "ENFORCER2_SECONDARY_KEYWORD_DEFENSIVE_STANCE" };
            var bigMan = (PassiveItemSkillDef)Def<PassiveItemSkillDef>("ENFORCER2_PASSIVE_NAME", typeof(Idle), "Body", 0, 0f);
            bigMan.passiveItem = DLC4Content.Items.PassiveBigMan;
            bigMan.keywordTokens = new string[0];
            Assets.Register("RoR2/DLC4/Enforcer/EnforcerPassiveBigMan.asset", bigMan);

            GameObject body = BuildBody("EnforcerBody", 160f, 12f, true);
            var families = new Dictionary<string, SkillFamily>
            {
                ["primary"] = Family("Primary", Def<SkillDef>("ENFORCER2_PRIMARY_NAME", typeof(FireRiotShotgun), "Weapon", 1, 0.5f),
                    Def<SkillDef>("ENFORCER2_PRIMARY_ALT_NAME", typeof(FireRiotShotgun), "Weapon", 1, 0.8f)),
                ["secondary"] = Family("Secondary", stance),
                ["utility"] = Family("Utility", Def<SkillDef>("ENFORCER2_UTILITY_NAME", typeof(FireTearGasGrenade), "Weapon", 1, 12f),
                    Def<SkillDef>("ENFORCER2_UTILITY_ALT_NAME", typeof(TauntState), "Weapon", 1, 12f)),
                ["special"] = Family("Special", Def<SkillDef>("ENFORCER2_SPECIAL_NAME", typeof(CrowdControlLeap), "Weapon", 1, 10f),
                    Def<SkillDef>("ENFORCER2_SPECIAL_ALT_NAME", typeof(CrowdControlLeap), "Weapon", 1, 10f)),
                ["passive"] = Family("Passive", bigMan),
            };
            var locator = body.AddComponent<SkillLocator>();
            foreach (var pair in families)
            {
                GenericSkill slot = body.AddComponent<GenericSkill>();
                slot.skillName = pair.Key;
                slot.skillFamily = pair.Value;
                typeof(SkillLocator).GetField(pair.Key).SetValue(locator, slot);
            }
            body.AddComponent<SkillTransformationController>().customName = "ProtectAndServe";
            body.AddComponent<EnforcerSurvivorController>();

            GameObject model = Child(body, "Model", typeof(Animator), typeof(ChildLocator));
            Animator animator = model.GetComponent<Animator>();
            animator.layers.AddRange(new[] { "Base Layer", "Gesture, UpperBody, Underride", "FullBody, Override" });
            animator.states.AddRange(new[] { "FireRiotShotgun", "ShieldSlam", "KineticChargeExplode", "KineticCharge_Jump_land" });
            GameObject bone = model;
            foreach (string name in new[] { "upper_armR", "lower_armR", "handR", "shotgun_prop", "MuzzleGun" })
            {
                bone = Child(bone, name);
                bone.transform.localPosition = name == "upper_armR" ? new Vector3(0.4f, 0.4f, 0f) : new Vector3(0f, 0f, 0.25f);
            }
            ChildLocator children = model.GetComponent<ChildLocator>();
            children.names = new[] { "MuzzleGun" };
            children.transforms = new[] { bone.transform };
            body.GetComponent<ModelLocator>().modelTransform = model.transform;

            EnforcerBodyPrefab = body;
            Enforcer = ScriptableObject.CreateInstance<SurvivorDef>();
            Enforcer.name = "Enforcer";
            Enforcer.bodyPrefab = body;
            Enforcer.displayNameToken = "ENFORCER2_BODY_NAME";
            pack.survivorDefs.Add(new[] { Enforcer });
            pack.bodyPrefabs.Add(new[] { body });
        }

        private static GameObject BuildBody(string name, float health, float damage, bool player)
        {
            GameObject body = Template(name, typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(CharacterMotor),
                typeof(InputBankTest), typeof(ModelLocator), typeof(SetStateOnHurt));
            var stats = body.GetComponent<CharacterBody>();
            stats.baseMaxHealth = health;
            stats.baseDamage = damage;
            var bodyMachine = body.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            body.GetComponent<SetStateOnHurt>().targetStateMachine = bodyMachine;
            if (player)
            {
                var weapon = body.AddComponent<EntityStateMachine>();
                weapon.customName = "Weapon";
                weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            }
            GameObject hurtBox = Child(body, "HurtBox", typeof(SphereCollider), typeof(HurtBox));
            hurtBox.layer = LayerIndex.entityPrecise.intVal;
            hurtBox.GetComponent<SphereCollider>().radius = 1f;
            hurtBox.GetComponent<SphereCollider>().isTrigger = true;
            hurtBox.GetComponent<HurtBox>().healthComponent = body.GetComponent<HealthComponent>();
            return body;
        }
    }

    /// <summary>A stage: a floor, the player's master and body, and monsters with AI masters.</summary>
    public class Stage
    {
        public CharacterMaster PlayerMaster { get; }
        public CharacterBody Player => PlayerMaster ? PlayerMaster.GetBody() : null;
        public readonly Dictionary<string, CharacterBody> Enemies = new Dictionary<string, CharacterBody>();

        public Stage()
        {
            Simulation.ClearScene();
            var floor = new GameObject("Floor", typeof(BoxCollider)) { layer = LayerIndex.world.intVal };
            floor.GetComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            var master = new GameObject("EnforcerMaster", typeof(CharacterMaster), typeof(Inventory));
            PlayerMaster = master.GetComponent<CharacterMaster>();
            PlayerMaster.bodyPrefab = Game.EnforcerBodyPrefab;
            PlayerMaster.teamIndex = TeamIndex.Player;
            PlayerMaster.isPlayer = true;
        }

        /// <summary>Chooses the variant of a skill family (primary, secondary, utility, special, passive) by its name token.</summary>
        public bool Choose(string slot, string nameToken)
        {
            if (!Game.EnforcerFamilies.TryGetValue(slot, out SkillFamily family)) return false;
            SkillDef def = family.variants.Select(v => v.skillDef).FirstOrDefault(d => d && d.skillNameToken == nameToken);
            if (!def) return false;
            // The game's Loadout stores a chosen variant index per body and skill slot, not a def
            // keyed by its family as here.
            PlayerMaster.loadout[family] = def;
            return true;
        }

        public CharacterBody SpawnPlayer()
        {
            if (Player) Object.Destroy(Player.gameObject);
            CharacterBody body = PlayerMaster.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);
            body.name = "Enforcer";
            Simulation.Step();
            return body;
        }

        public CharacterBody SpawnEnemy(string name, Vector3 footPosition, float maxHealth = 480f)
        {
            if (Enemies.TryGetValue(name, out CharacterBody old) && old) Object.Destroy(old.master ? old.master.gameObject : old.gameObject);
            var masterObject = new GameObject(name + "Master", typeof(CharacterMaster), typeof(Inventory), typeof(BaseAI));
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            master.bodyPrefab = Game.MonsterBodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            CharacterBody body = master.SpawnBody(footPosition + Vector3.up, Quaternion.identity);
            body.name = name;
            body.baseMaxHealth = maxHealth;
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            Enemies[name] = body;
            return body;
        }
    }
}

namespace RoR2
{
    /// <summary>The item behaviour of the networked base the plug-in borrows; it removes it by name.</summary>
    public class WarpedEchoFX : MonoBehaviour { }
}
