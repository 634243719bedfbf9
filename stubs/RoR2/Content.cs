// Stand-in for the game's content (RoR2.ContentManagement, the catalogs, Language, BuffDef, the
// content classes, LegacyResourcesAPI) and its projectiles (RoR2.Projectile): the content manager
// collects providers and runs their three steps into packs; projectiles fly, damage and expire.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;

namespace HG
{
    public static class ArrayUtils { }
}

namespace RoR2
{
    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, isDebuff;
        public Sprite iconSprite;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow80 = Make("bdSlow80", true);
            public static readonly BuffDef Weak = Make("bdWeak", true);
        }
        internal static BuffDef Make(string name, bool debuff)
        {
            BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.isDebuff = debuff;
            return def;
        }
    }

    public static class DLC4Content
    {
        public static class Buffs
        {
            public static readonly BuffDef TearGasBerserk = RoR2Content.Make("bdTearGasBerserk", true);
        }
        public static class Items
        {
            public static readonly ItemDef PassiveBigMan = MakeItem("PassiveBigMan");
        }
        private static ItemDef MakeItem(string name)
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            return def;
        }
    }

    /// <summary>The game's language lookup: a missing token reads as itself.</summary>
    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static void SetOverride(string token, string text) { strings[token] = text; }
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string s) ? s : token;
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => StandIn.Assets.Find<T>(path);
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string displayNameToken;
    }

    public static class SurvivorCatalog
    {
        private static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;

        /// <summary>Builds the catalog from the loaded content packs.</summary>
        public static void Init() => On.RoR2.SurvivorCatalog.RunInit(InitOriginal);

        private static void InitOriginal()
        {
            defs.Clear();
            foreach (ContentPack pack in ContentManager.allLoadedContentPacks) defs.AddRange(pack.survivorDefs);
        }
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public int Length => items.Count;
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<Skills.SkillDef> skillDefs = new NamedAssetCollection<Skills.SkillDef>();
        public NamedAssetCollection<Skills.SkillFamily> skillFamilies = new NamedAssetCollection<Skills.SkillFamily>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
        }
    }

    public class LoadStaticContentAsyncArgs
    {
        public float progress;
        public void ReportProgress(float value) { progress = value; }
    }

    public class GetContentPackAsyncArgs : LoadStaticContentAsyncArgs
    {
        public ContentPack output = new ContentPack();
    }

    public class FinalizeAsyncArgs : LoadStaticContentAsyncArgs { }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        private static readonly List<ContentPack> loaded = new List<ContentPack>();
        public static IEnumerable<ContentPack> allLoadedContentPacks => loaded;

        /// <summary>Collects the providers and runs each one's three steps to the end, in order.</summary>
        public static void LoadContentPacks()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            loaded.Clear();
            foreach (IContentPackProvider p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (IContentPackProvider p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drain(p.GenerateContentPackAsync(args));
                loaded.Add(args.output);
            }
            foreach (IContentPackProvider p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
            EntityStateCatalog.Register(loaded.SelectMany(pack => pack.entityStateTypes));
        }

        /// <summary>
        /// Unlike Unity's coroutine runner, a yielded wait object such as an AsyncOperation or
        /// WaitForSeconds is not waited on: the loop just moves on, and only nested IEnumerators
        /// are run, depth first.
        /// </summary>
        private static void Drain(IEnumerator steps)
        {
            while (steps.MoveNext()) if (steps.Current is IEnumerator inner) Drain(inner);
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        private void LateUpdate()
        {
            if (!authorityTransform) { Destroy(gameObject); return; }
            transform.position = authorityTransform.position;
            transform.rotation = authorityTransform.rotation;
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public UnityEngine.AddressableAssets.AssetReferenceT<GameObject> ghostPrefabAddress;
        public float procCoefficient = 1f;
        public bool doNotPerformImpactOnCollision;
        public ProcChainMask procChainMask;
        [NonSerialized] public GameObject owner;
        [NonSerialized] public ProjectileGhostController ghost;
        private void OnDestroy() { if (ghost) Destroy(ghost.gameObject); }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageTypeCombo damageType;
    }

    /// <summary>Sends the rigidbody forward at desiredForwardSpeed and ends the projectile after its lifetime.</summary>
    public class ProjectileSimple : MonoBehaviour
    {
        public float lifetime = 5f, desiredForwardSpeed = 10f;
        public bool updateAfterFiring;
        public GameObject lifetimeExpiredEffect;
        private float age;
        private Rigidbody body;

        private void Start()
        {
            body = GetComponent<Rigidbody>();
            SetForwardSpeed();
        }

        private void SetForwardSpeed() { if (body) body.velocity = transform.forward * desiredForwardSpeed; }

        private void FixedUpdate()
        {
            if (updateAfterFiring) SetForwardSpeed();
            age += Time.fixedDeltaTime;
            if (age < lifetime) return;
            if (lifetimeExpiredEffect) EffectManager.SpawnEffect(lifetimeExpiredEffect, new EffectData { origin = transform.position }, true);
            Destroy(gameObject);
        }
    }

    /// <summary>The grenade's explosion on impact; the plug-in never fires the vanilla grenade.</summary>
    public class ProjectileImpactExplosion : MonoBehaviour { }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageTypeCombo? damageTypeOverride;
        public ProcChainMask procChainMask;
    }

    public class ProjectileManager
    {
        private static ProjectileManager singleton;
        public static ProjectileManager instance => singleton ?? (singleton = new ProjectileManager());

        /// <summary>Instantiates the prefab, sets its owner, damage and ghost, then initializes it through the hook chain.</summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            GameObject projectile = UnityEngine.Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            projectile.SetActive(true);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (!controller) return;
            InitializeProjectile(controller, info);
        }

        public static void InitializeProjectile(ProjectileController controller, FireProjectileInfo info) =>
            On.RoR2.Projectile.ProjectileManager.RunInitializeProjectile(controller, info, InitializeProjectileOriginal);

        private static void InitializeProjectileOriginal(ProjectileController controller, FireProjectileInfo info)
        {
            controller.owner = info.owner;
            controller.procChainMask = info.procChainMask;
            ProjectileDamage damage = controller.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            if (controller.ghostPrefab)
            {
                GameObject ghost = UnityEngine.Object.Instantiate(controller.ghostPrefab, controller.transform.position, controller.transform.rotation);
                ghost.SetActive(true);
                controller.ghost = ghost.GetComponent<ProjectileGhostController>() ?? ghost.AddComponent<ProjectileGhostController>();
                controller.ghost.authorityTransform = controller.transform;
            }
        }
    }
}
