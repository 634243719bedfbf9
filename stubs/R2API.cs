// Stand-in for R2API (the modding library): language strings, prefab clones, content additions,
// the stat hook, modded proc types, the network-compatibility attribute and address-referenced
// prefabs.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        /// <summary>The text the game's language lookup returns for this token from now on.</summary>
        public static void Add(string key, string value) => Language.SetOverride(key, value);
    }

    public static class PrefabAPI
    {
        private static GameObject holder;
        public static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        /// <summary>The inactive root that keeps templates out of play, as prefabs are.</summary>
        public static Transform PrefabParent
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("ModdedPrefabs");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                return holder.transform;
            }
        }

        /// <summary>
        /// Registering a clone here only adds it to networkPrefabs; R2API also gives each
        /// registered clone a network asset id.
        /// </summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            GameObject clone = UnityEngine.Object.Instantiate(g, PrefabParent);
            clone.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!networkPrefabs.Contains(prefab)) networkPrefabs.Add(prefab);
        }
    }

    public static class ContentAddition
    {
        public static readonly List<GameObject> effects = new List<GameObject>();
        public static readonly List<GameObject> projectiles = new List<GameObject>();

        public static bool AddEffect(GameObject effect)
        {
            if (!effect || !effect.GetComponent<EffectComponent>()) return false;
            effects.Add(effect);
            return true;
        }

        public static bool AddProjectile(GameObject projectile)
        {
            if (!projectile || !projectile.GetComponent<RoR2.Projectile.ProjectileController>()) return false;
            projectiles.Add(projectile);
            return true;
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs : EventArgs
        {
            /// <summary>
            /// Only six coefficients exist here; R2API's arguments also carry base additions and
            /// crit, regen, shield and cooldown terms, which no handler can set in this stub.
            /// </summary>
            public float moveSpeedMultAdd, jumpPowerMultAdd, armorAdd, damageMultAdd, attackSpeedMultAdd, healthMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        /// <summary>Asks every handler for its coefficients; the body applies them to its stats.</summary>
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }

    public enum ModdedProcType { }

    public static class ProcTypeAPI
    {
        private static int reserved;

        public static ModdedProcType ReserveProcType() => (ModdedProcType)reserved++;

        public static void AddModdedProc(ref ProcChainMask mask, ModdedProcType procType)
        {
            if (procType >= 0) mask.moddedMask |= 1UL << (int)procType;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }
    }
}

namespace R2API.AddressReferencedAssets
{
    public class AddressReferencedPrefab
    {
        public string Address { get; }
        public AddressReferencedPrefab(string address) { Address = address; }
        public GameObject LoadAssetNow() => StandIn.Assets.Find<GameObject>(Address);
    }
}
