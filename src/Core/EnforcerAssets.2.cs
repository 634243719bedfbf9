/*
 * Builds the mod's skill definitions, buffs, entity state types and slug projectile, registers
 * them, and later gives them icons. Create must run first: it registers the language strings,
 * clones the projectile, builds four SkillDefs and two BuffDefs, and adds them all to the
 * ContentPacks lists. Create leaves every icon null. AssignIcons later fills each icon that is
 * still null through LoadIcon, which tries an embedded PNG first, then Addressables and legacy
 * resources over the path forms that Variants produces. TryLoad uses a similar fallback chain for
 * prefabs, starting with AddressReferencedPrefab, and RetaliationModule also calls it.
 */
using System;
using System.IO;
using System.Reflection;
using EnforcerAlts.States;
using R2API;
using R2API.AddressReferencedAssets;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EnforcerAlts.Core
{
    public static class EnforcerAssets
    {
        /// <summary>
        /// These stay null until Create runs. RetaliationModule and SkillsModule read them, and
        /// both guard against the null case.
        /// </summary>
        public static SkillDef BreacherDef;
        public static SkillDef BreacherSlugDef;
        public static SkillDef ContainmentDef;
        public static SkillDef RetaliationDef;
        public static BuffDef RetaliationBuff;
        public static BuffDef RevitalizingBuff;

        /// <summary>
        /// Set by CreateProjectiles. It stays null if the base grenade prefab cannot be loaded.
        /// </summary>
        public static GameObject SlugProjectilePrefab;

        /// <summary>
        /// These are base names for LoadIcon. An embedded resource matches when its name ends with
        /// the base name plus ".png", compared case-insensitively. The Retaliation icon is also
        /// used for RetaliationBuff, and the Containment icon for RevitalizingBuff.
        /// </summary>
        public const string BreacherIconPath = "shotgun";
        public const string SlugIconPath = "slug";
        public const string ContainmentIconPath = "zone";
        public const string RetaliationIconPath = "passive";

        public static void Create()
        {
            // Language reads several Config values, so Config must be bound before Create. The
            // description strings are built once here and keep the values they had at that moment.
            Language();
            // CreateProjectiles returns at once if the prefab already exists, so calling Create
            // again does not clone the projectile a second time.
            CreateProjectiles();

            BreacherDef = MakeSkill(
                "EnforcerAltsBreacher",
                "ENFORCERALTS_BREACHER_NAME",
                "ENFORCERALTS_BREACHER_DESCRIPTION",
                typeof(BreacherShot),
                "RoR2/DLC4/Characters/Enforcer/Skills/texEnforcerTrenchbroomAltIcon.png",
                8, 0.65f);

            BreacherSlugDef = MakeSkill(
                "EnforcerAltsBreacherSlug",
                "ENFORCERALTS_BREACHER_SLUG_NAME",
                "ENFORCERALTS_BREACHER_SLUG_DESCRIPTION",
                typeof(BreacherSlug),
                "RoR2/DLC4/Characters/Enforcer/Skills/texEnforcerTrenchbroomIcon.png",
                3, 2f,
                new[] { "ENFORCER2_PRIMARY_KEYWORD_LASTSHOTCRIT" });

            // Recharge scales with the field duration. For example, a 10s duration gives 10 * 1.8
            // = 18s, with a single stock.
            ContainmentDef = MakeSkill(
                "EnforcerAltsContainment",
                "ENFORCERALTS_CONTAINMENT_NAME",
                "ENFORCERALTS_CONTAINMENT_DESCRIPTION",
                typeof(ContainmentDeploy),
                "RoR2/DLC4/Characters/Enforcer/Skills/texEnforcerRallyIcon.png",
                1, Config.FieldDuration.Value * 1.8f,
                new[] { "KEYWORD_WEAK", "ENFORCERALTS_KEYWORD_REVITALIZING" });

            // The passive is built by hand rather than through MakeSkill. It runs on the "Body"
            // state machine, uses zero stock values, is not a combat skill and can be interrupted
            // by any priority.
            RetaliationDef = ScriptableObject.CreateInstance<SkillDef>();
            RetaliationDef.name = "EnforcerAltsRetaliation";
            RetaliationDef.skillName = "ENFORCERALTS_RETALIATION_NAME";
            RetaliationDef.skillNameToken = "ENFORCERALTS_RETALIATION_NAME";
            RetaliationDef.skillDescriptionToken = "ENFORCERALTS_RETALIATION_DESCRIPTION";
            RetaliationDef.activationState = new EntityStates.SerializableEntityStateType(
                typeof(RetaliationPassiveState));
            RetaliationDef.activationStateMachineName = "Body";
            RetaliationDef.baseMaxStock = 0;
            RetaliationDef.requiredStock = 0;
            RetaliationDef.stockToConsume = 0;
            RetaliationDef.isCombatSkill = false;
            RetaliationDef.mustKeyPress = false;
            RetaliationDef.fullRestockOnAssign = true;
            RetaliationDef.interruptPriority = EntityStates.InterruptPriority.Any;
            RetaliationDef.keywordTokens = new[]
            {
                "ENFORCER2_SECONDARY_KEYWORD_DEFENSIVE_STANCE"
            };
            RetaliationDef.icon = null; // assigned in AssignIcons

            // Retaliation stacks on the body, since canStack is true. Revitalizing is a single
            // on/off buff.
            RetaliationBuff = ScriptableObject.CreateInstance<BuffDef>();
            RetaliationBuff.name = "bdRetaliation";
            RetaliationBuff.buffColor = new Color(1.0f, 0.45f, 0.15f);
            RetaliationBuff.canStack = true;
            RetaliationBuff.isDebuff = false;
            RetaliationBuff.iconSprite = null;

            RevitalizingBuff = ScriptableObject.CreateInstance<BuffDef>();
            RevitalizingBuff.name = "bdRevitalizing";
            RevitalizingBuff.buffColor = new Color(0.4f, 1.0f, 0.55f);
            RevitalizingBuff.canStack = false;
            RevitalizingBuff.isDebuff = false;
            RevitalizingBuff.iconSprite = null;

            // Every def and entity state type created above is added here. A def missing from
            // these lists would not be in the game's catalogs.
            ContentPacks.skillDefs.Add(BreacherDef);
            ContentPacks.skillDefs.Add(BreacherSlugDef);
            ContentPacks.skillDefs.Add(ContainmentDef);
            ContentPacks.skillDefs.Add(RetaliationDef);
            ContentPacks.buffDefs.Add(RetaliationBuff);
            ContentPacks.buffDefs.Add(RevitalizingBuff);

            ContentPacks.entityStateTypes.Add(typeof(BreacherShot));
            ContentPacks.entityStateTypes.Add(typeof(BreacherSlug));
            ContentPacks.entityStateTypes.Add(typeof(ContainmentDeploy));
            ContentPacks.entityStateTypes.Add(typeof(RetaliationPassiveState));
        }

        /// <summary>
        /// Registers the display strings. The Breacher and field tokens come from the SkillsModule
        /// constants, which hold the same strings passed to MakeSkill. The radius is formatted with
        /// "0" and the linger time with "0.0", so a 1.5 linger shows as "1.5" and 2 shows as "2.0".
        /// ENFORCER2_UTILITY_ALT_DESCRIPTION replaces the text of an existing survivor token rather
        /// than adding a new one.
        /// </summary>
        private static void Language()
        {
            LanguageAPI.Add(SkillsModule.BreacherNameToken, "Breacher Pump");
            LanguageAPI.Add(SkillsModule.BreacherDescToken,
                "Fire a spread shotgun for <style=cIsDamage>6x70% damage</style>. " +
                "In Defensive Stance, fire a slow piercing slug for <style=cIsDamage>500% damage</style>.");


            LanguageAPI.Add(SkillsModule.FieldNameToken, "Containment Field");
            LanguageAPI.Add(SkillsModule.FieldDescToken,
                "Deploy a " + Config.FieldRadius.Value.ToString("0") +
                "m <style=cIsUtility>containment field</style> for " +
                Config.FieldDuration.Value.ToString("0") + "s. " +
                "Enemies inside are <style=cIsDamage>Weakened</style>. " +
                "Allies inside gain <style=cIsHealing>Revitalizing</style>, healing on hit. " +
                "Effects linger for " + Config.FieldLingerDuration.Value.ToString("0.0") + "s after leaving the field or after it ends.");
            // update vanilla description to mention the taunt effect from ripcord
            LanguageAPI.Add("ENFORCER2_UTILITY_ALT_DESCRIPTION",
                "<style=cIsUtility>Launch</style> a remote-detonated grenade. " +
                "<style=cIsUtility>Retrigger</style> to create a <style=cIsDamage>Pulling Blast</style> for <style=cIsDamage>300% damage</style>, " +
                "<style=cIsHealth>Taunting</style> enemies " +
                "for <style=cIsDamage>" + Config.RipcordTauntDuration.Value + "s</style>. " +
                "Taunted enemies walk and attack you.");


            // keywords
            LanguageAPI.Add("ENFORCERALTS_KEYWORD_REVITALIZING",
                "<style=cKeywordName>Revitalizing</style>" +
                "<style=cSub>Players in this field heal for <style=cIsHealing>2% max health</style> over 0.5s when they hit an enemy.</style>");

            // The slug tokens belong to BreacherSlugDef, the skill Breacher is swapped to in
            // Defensive Stance.
            LanguageAPI.Add(
                "ENFORCERALTS_BREACHER_SLUG_NAME",
                "Breaching Slug");

            LanguageAPI.Add(
                "ENFORCERALTS_BREACHER_SLUG_DESCRIPTION",
                "In Defensive Stance, fire a slow piercing slug for <style=cIsDamage>500% damage</style>.");

            LanguageAPI.Add(
                "ENFORCERALTS_RETALIATION_NAME",
                "Retaliation Protocol");

            // The config values are joined using their default ToString output, with no fixed
            // format.
            LanguageAPI.Add(
                "ENFORCERALTS_RETALIATION_DESCRIPTION",
                "Taking and blocking damage gives stacks. Max " +
                Config.MaxRetaliationStacks.Value +
                " stacks. Each stack grants +" +
                Config.RetaliationArmorPerStack.Value +
                " armor. Leaving defensive stance deals " +
                Config.RetaliationDamagePerStack.Value +
                "x damage per stack.");
        }

        /// <summary>
        /// Holds the settings shared by the three active skills. Each one runs its state on the
        /// "Weapon" machine at Skill interrupt priority. Each use needs and consumes one stock, and
        /// each recharge interval returns one stock, up to maxStock. When keywords is omitted,
        /// keywordTokens stays null.
        /// </summary>
        private static SkillDef MakeSkill(
            string name,
            string nameToken,
            string descToken,
            Type stateType,
            string iconPath,
            int maxStock,
            float recharge,
            string[] keywords = null)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = name;
            skill.skillName = nameToken;
            skill.skillNameToken = nameToken;
            skill.skillDescriptionToken = descToken;
            skill.activationState = new EntityStates.SerializableEntityStateType(stateType);
            skill.activationStateMachineName = "Weapon";
            skill.interruptPriority = EntityStates.InterruptPriority.Skill;

            skill.baseMaxStock = maxStock;
            skill.baseRechargeInterval = recharge;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            // Stock cannot go above maxStock. The recharge timer starts when the skill is used,
            // not when its state ends.
            skill.dontAllowPastMaxStocks = true;
            skill.beginSkillCooldownOnSkillEnd = false;
            skill.canceledFromSprinting = false;
            skill.forceSprintDuringState = false;
            skill.fullRestockOnAssign = true;
            // Each use restarts the recharge timer, and assigning the skill gives it full stock.
            skill.resetCooldownTimerOnUse = true;
            skill.isCombatSkill = true;
            skill.mustKeyPress = false;
            skill.cancelSprintingOnActivation = true;
            skill.keywordTokens = keywords;
            skill.icon = null; // assigned later
            return skill;
        }

        /// <summary>
        /// Called from SkillsModule.AddVariants once the skill catalog is available. Each icon is
        /// loaded only if it is still null, so calling this again does not reload anything. The
        /// Unity truthiness checks skip defs that Create has not made.
        /// </summary>
        public static void AssignIcons()
        {
            if (BreacherDef && BreacherDef.icon == null)
                BreacherDef.icon = LoadIcon(BreacherIconPath);
            if (BreacherSlugDef && BreacherSlugDef.icon == null)
                BreacherSlugDef.icon = LoadIcon(SlugIconPath);
            if (ContainmentDef && ContainmentDef.icon == null)
                ContainmentDef.icon = LoadIcon(ContainmentIconPath);
            if (RetaliationDef && RetaliationDef.icon == null)
                RetaliationDef.icon = LoadIcon(RetaliationIconPath);
            if (RetaliationBuff && RetaliationBuff.iconSprite == null)
                RetaliationBuff.iconSprite = LoadIcon(RetaliationIconPath);
            if (RevitalizingBuff && RevitalizingBuff.iconSprite == null)
                RevitalizingBuff.iconSprite = LoadIcon(ContainmentIconPath);
        }

        /// <summary>
        /// Returns four candidate keys. For example, "a/b.png" gives "a/b.png", "a/b",
        /// "Assets/a/b.png" and "Assets/a/b". A path with no dot, like "shotgun", gives its own
        /// value twice and "Assets/shotgun" twice. A dot at index 0 or at the last character leaves
        /// the path unchanged.
        /// </summary>
        private static string[] Variants(string path)
        {
            int dot = path.LastIndexOf('.');
            string noExt = dot > 0 && dot < path.Length - 1 ? path.Substring(0, dot) : path;
            return new[] { path, noExt, "Assets/" + path, "Assets/" + noExt };
        }

        /// <summary>
        /// Returns the first sprite found, or null if every source fails. Exceptions from
        /// Addressables, such as an unknown key, are swallowed, and that variant falls through to
        /// LegacyResourcesAPI.
        /// </summary>
        public static Sprite LoadIcon(string path)
        {
            Sprite embedded = LoadEmbeddedSprite(path);
            if (embedded) return embedded;

            foreach (string p in Variants(path))
            {
                Sprite s = null;
                try
                {
                    // WaitForCompletion blocks until the load finishes, so this runs
                    // synchronously.
                    s = Addressables.LoadAssetAsync<Sprite>(p).WaitForCompletion();
                }
                catch
                {
                    s = null;
                }
                if (!s)
                    s = LegacyResourcesAPI.Load<Sprite>(p);
                if (s)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Scans the assembly's manifest resources in the order they are returned. The first
        /// matching resource that decodes as an image wins. A matching resource that fails to
        /// decode is skipped, and the next match is tried.
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string name)
        {
            Assembly asm = typeof(EnforcerAssets).Assembly;
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (!res.EndsWith(name + ".png", StringComparison.OrdinalIgnoreCase))
                    continue;

                using (Stream s = asm.GetManifestResourceStream(res))
                {
                    if (s == null) continue;
                    byte[] data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    s.Close();

                    // The 2x2 size is only a placeholder. LoadImage resizes the texture to the
                    // PNG's own dimensions.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (tex.LoadImage(data))
                    {
                        // The sprite covers the whole texture, has its pivot at the centre and
                        // uses 100 pixels per unit.
                        return Sprite.Create(tex,
                            new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f), 100f);
                    }
                }
            }
            return null;
        }

        private static void CreateProjectiles()
        {
            // clone vanilla cluster grenade for slug effects/flight
            if (SlugProjectilePrefab)
                return;

            // If the grenade cannot be loaded, the method logs a warning and leaves
            // SlugProjectilePrefab null. BreacherSlug then has no prefab to use.
            GameObject source = TryLoad(
                "RoR2/DLC4/Enforcer/EnforcerGrenadeClusterProjectile.prefab");
            if (!source)
            {
                EnforcerAltsPlugin.DebugLogWarning("Enforcer Tweaks: " +
                    "could not load grenade base prefab for slug.");
                return;
            }

            SlugProjectilePrefab = PrefabAPI.InstantiateClone(source, "EnforcerTweaksSlugProjectile", true);

            // Hits from the slug can trigger on-hit item effects at full strength.
            var controller = SlugProjectilePrefab.GetComponent<RoR2.Projectile.ProjectileController>();
            if (controller)
            {
                controller.procCoefficient = 1f;
            }

            // With no blast radius, no detonation or destruction on enemies, and no child
            // projectiles, the slug passes through enemies. It is removed when it hits terrain or
            // after 20s.
            var impact = SlugProjectilePrefab.GetComponent<RoR2.Projectile.ProjectileImpactExplosion>();
            if (impact)
            {
                impact.blastRadius = 0f;
                impact.destroyOnEnemy = false;
                impact.detonateOnEnemy = false;
                impact.destroyOnWorld = true;
                impact.childrenCount = 0;
                impact.childrenProjectilePrefab = null;
                impact.lifetime = 20f;
                impact.lifetimeAfterImpact = 0f;
                impact.lifetimeRandomOffset = 0f;
            }

            var proj = SlugProjectilePrefab.GetComponent<RoR2.Projectile.ProjectileSimple>();
            if (proj)
            {
                proj.lifetime = 20f;
            }

            // With gravity off, the slug flies in a straight line.
            var rb = SlugProjectilePrefab.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.useGravity = false;
            }

            SlugProjectilePrefab.transform.localScale = Vector3.one;

            if (!SlugProjectilePrefab.GetComponent<SlugMarker>())
                SlugProjectilePrefab.AddComponent<SlugMarker>();

            // Setting every collider on the prefab and its children to a trigger makes the slug
            // overlap targets instead of colliding with them physically.
            foreach (var col in SlugProjectilePrefab.GetComponentsInChildren<Collider>())
            {
                col.isTrigger = true;
            }

            // The prefab is registered for networking and added as a projectile so it can be
            // spawned on all clients.
            PrefabAPI.RegisterNetworkPrefab(SlugProjectilePrefab);
            ContentAddition.AddProjectile(SlugProjectilePrefab);
        }

        /// <summary>
        /// Tries each path in the order given and returns the first prefab found. For each path it
        /// tries AddressReferencedPrefab, then each Variants form through Addressables and then
        /// legacy resources. Exceptions are logged and skipped. If nothing loads, including when no
        /// paths are given, it logs one line listing all the paths and returns null.
        /// </summary>
        public static GameObject TryLoad(params string[] paths)
        {
            foreach (string p in paths)
            {
                try
                {
                    var arp = new AddressReferencedPrefab(p);
                    GameObject go = arp.LoadAssetNow();
                    if (go)
                        return go;
                }
                catch (Exception e)
                {
                    EnforcerAltsPlugin.DebugLog("AddressReferencedPrefab error for " + p + ": " + e.Message);
                }

                // with and without "Assets/" prefix, Addressables then legacy resources
                foreach (string v in Variants(p))
                {
                    GameObject go = null;
                    try
                    {
                        go = Addressables.LoadAssetAsync<GameObject>(v).WaitForCompletion();
                    }
                    catch (Exception e)
                    {
                        EnforcerAltsPlugin.DebugLog("Addressables error for " + v + ": " + e.Message);
                        go = null;
                    }

                    if (!go)
                        go = LegacyResourcesAPI.Load<GameObject>(v);

                    if (go)
                        return go;
                }
            }
            EnforcerAltsPlugin.DebugLog("TryLoad failed for: " + string.Join(", ", paths));
            return null;
        }
    }
}
