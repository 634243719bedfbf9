/*
 * Builds the mod's skill definitions, buffs, localized text, slug projectile, orbiting-shield
 * attachment and hit effects, then adds them to the ContentPacks lists and exposes loaders for
 * icons and game prefabs. Create runs these steps in a fixed order: text tokens first, then a
 * keyword patch on a base-game passive, then the prefab builders, then skill and buff definitions,
 * then registration. Skill icons start null and are filled later by AssignIcons. Buff icons are
 * tried at creation, and AssignIcons retries any that are still null. LoadIcon checks embedded
 * PNGs, then Addressables, then LegacyResourcesAPI across several spellings of a path, and TryLoad
 * does the same for GameObjects after first trying AddressReferencedPrefab. Config values are read
 * once when Create runs, so the stock counts, intervals and description numbers reflect the
 * configuration at that moment.
 */
using System.Collections.Generic;
using System.IO;
using EntityStates;
using EnforcerAlts.States;
using R2API;
using R2API.AddressReferencedAssets;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EnforcerAlts.Core
{
    public static class EnforcerAssets
    {
        /// <summary>
        /// The skill and buff fields stay null until Create assigns them; AssignIcons tests each
        /// one before touching it, so it never dereferences an unset field.
        /// </summary>
        public static SkillDef BreacherDef;
        public static SkillDef BreacherLaserDef;
        public static SkillDef FocusLaserSmashDef;
        public static SkillDef BreacherSlugDef;
        public static SkillDef ContainmentDef;
        public static SkillDef BulwarkDef;
        public static SkillDef RetaliationDef;
        public static BuffDef RetaliationBuff;
        public static BuffDef RevitalizingBuff;
        public static BuffDef WardActiveBuff;
        public static BuffDef BulwarkRageBuff;
        public static BuffDef RageBuff;
        public static BuffDef HardeningBuff;
        public static BuffDef BigManHardeningBuff;
        public static BuffDef LaserChargeBuff;
        public static BuffDef BreacherShotBuff;

        /// <summary>
        /// Stays null if the grenade base prefab cannot be loaded, because CreateProjectiles
        /// returns early in that case; code reading it should expect null.
        /// </summary>
        public static GameObject SlugProjectilePrefab;
        /// <summary>
        /// Set only at the end of a successful CreateBulwarkShieldAttachment, so it stays null if
        /// either source prefab is missing, and a later Create call tries again.
        /// </summary>
        public static GameObject BulwarkShieldAttachmentPrefab;
        /// <summary>
        /// Holds the sharedMaterial of another prefab's LineRenderer, which is the material asset
        /// itself, so any change made to it also reaches every renderer using that asset.
        /// </summary>
        public static Material LaserBeamMaterial;
        /// <summary>
        /// Built by CreateNonPooledHitEffect and null if its source prefab is not found.
        /// </summary>
        public static GameObject ShotgunHitEffectPrefab;
        public static GameObject LaserHitEffectPrefab;

        /// <summary>
        /// Short names like these resolve first through LoadEmbeddedSprite, which matches any
        /// manifest resource whose name ends with the name plus ".png", ignoring case. For example,
        /// "shotgun" matches a resource ending in "Icons.shotgun.png", and also one ending in
        /// "trenchshotgun.png".
        /// </summary>
        public const string BreacherIconPath = "shotgun";
        public const string SlugIconPath = "slug";
        public const string ContainmentIconPath = "zone";
        public const string BulwarkIconPath = "aoetaunt";
        public const string RetaliationIconPath = "passive";

        /// <summary>
        /// GetField with only a name searches public fields, and it returns null when none is
        /// found. In that case SetGhostPrefab does nothing and GetGhostPrefab returns null, because
        /// both use the null-conditional operator.
        /// </summary>
        private static readonly System.Reflection.FieldInfo GhostPrefabField =
            typeof(ProjectileController).GetField("ghostPrefab");

        /// <summary>
        /// Each call makes new ScriptableObject instances and appends them to the ContentPacks
        /// lists again. The four prefab builders return early once their fields are set, but the
        /// skill and buff sections have no such guard.
        /// </summary>
        public static void Create()
        {
            // Every description embeds Config values with string interpolation at this point, so
            // changing a Config entry later does not change text that is already registered.
            Language();
            // Runs before the prefab and skill steps and depends on none of them; it only edits
            // the keyword list of a loaded base-game SkillDef.
            AddBigManHardeningKeyword();
            // The four builders are independent of each other, and each one returns early if its
            // output field is already set.
            CreateProjectiles();
            CreateBulwarkShieldAttachment();
            CreateShotgunHitEffect();
            CreateLaserAssets();

            // The shotgun gets 8 stocks, and each stock refills at the configured reload interval.
            // Its icon is left null here and AssignIcons sets it from BreacherIconPath.
            BreacherDef = MakeSkill(
                "EnforcerAltsBreacher",
                "ENFORCERALTS_BREACHER_NAME",
                "ENFORCERALTS_BREACHER_DESCRIPTION",
                typeof(BreacherShot),
                "RoR2/DLC4/Characters/Enforcer/Skills/texEnforcerTrenchbroomAltIcon.png",
                8,
                Config.ShotgunReloadBaseInterval.Value,
                new[] { "ENFORCERALTS_KEYWORD_BREACHERSHOT" });
            // With mustKeyPress false, holding the button keeps re-activating the skill. With
            // beginSkillCooldownOnSkillEnd true, the recharge timer waits until the BreacherShot
            // state has ended.
            BreacherDef.mustKeyPress = false;
            BreacherDef.beginSkillCooldownOnSkillEnd = true;

            // Passing burstLimited makes MakeSkill create a FocusLaserSkillDef instead of a plain
            // SkillDef. The clamps keep the values usable: a configured max ammo of 0 becomes 1,
            // and a recharge interval of 0 becomes 0.01 seconds.
            BreacherLaserDef = MakeSkill(
                "EnforcerAltsFocusLaser",
                "ENFORCERALTS_FOCUS_LASER_NAME",
                "ENFORCERALTS_FOCUS_LASER_DESCRIPTION",
                typeof(BreacherLaser),
                "RoR2/Base/LaserTurbine/texLaserTurbineIcon.png",
                Mathf.Max(1, Config.LaserMaxAmmo.Value),
                Mathf.Max(0.01f, Config.LaserRechargeInterval.Value),
                new[] { "ENFORCERALTS_KEYWORD_LASER_RAMP" },
                burstLimited: true);
            // The burst size is used for the required stock, the consumed stock and the recharge
            // stock together. Each activation therefore needs and spends one whole burst, and each
            // recharge returns one. With 12 ammo and 3-round bursts, a full clip holds 4 bursts.
            int laserBurstRounds = Mathf.Max(1, Config.LaserBurstRounds.Value);
            BreacherLaserDef.requiredStock = laserBurstRounds;
            BreacherLaserDef.stockToConsume = laserBurstRounds;
            BreacherLaserDef.rechargeStock = laserBurstRounds;
            BreacherLaserDef.mustKeyPress = false;
            // Unlike the shotgun, the recharge timer keeps running while the laser state is
            // active.
            BreacherLaserDef.beginSkillCooldownOnSkillEnd = false;

            FocusLaserSmashDef = MakeSkill(
                "EnforcerAltsFocusLaserSmash",
                "ENFORCERALTS_FOCUS_LASER_SMASH_NAME",
                "ENFORCERALTS_FOCUS_LASER_SMASH_DESCRIPTION",
                typeof(FocusLaserSmash),
                "RoR2/Base/LaserTurbine/texLaserTurbineIcon.png",
                2,
                1f,
                new[] { "ENFORCERALTS_KEYWORD_FOCUS_LASER_SMASH" });
            // A rechargeStock of 0 means a finished recharge interval adds no stock, so the 2
            // charges come back only through a full restock, for example when fullRestockOnAssign
            // (set in MakeSkill) refills the skill on assignment.
            FocusLaserSmashDef.rechargeStock = 0;
            FocusLaserSmashDef.mustKeyPress = false;
            FocusLaserSmashDef.beginSkillCooldownOnSkillEnd = true;
            // Using a charge does not restart the timer, which overrides the MakeSkill default of
            // true.
            FocusLaserSmashDef.resetCooldownTimerOnUse = false;

            // This skill uses 3 stocks with a 2 second recharge and borrows a keyword token from
            // another text source; that token is not defined in Language.
            BreacherSlugDef = MakeSkill(
                "EnforcerAltsBreacherSlug",
                "ENFORCERALTS_BREACHER_SLUG_NAME",
                "ENFORCERALTS_BREACHER_SLUG_DESCRIPTION",
                typeof(BreacherSlug),
                "RoR2/DLC4/Characters/Enforcer/Skills/texEnforcerTrenchbroomIcon.png",
                3,
                2f,
                new[] { "ENFORCER2_PRIMARY_KEYWORD_LASTSHOTCRIT" });

            // The cooldown scales with the field's lifetime. For example, a 10 s FieldDuration
            // gives an 18 s recharge interval.
            ContainmentDef = MakeSkill(
                "EnforcerAltsContainment",
                "ENFORCERALTS_CONTAINMENT_NAME",
                "ENFORCERALTS_CONTAINMENT_DESCRIPTION",
                typeof(ContainmentLeap),
                "RoR2/DLC4/Characters/Enforcer/Skills/texEnforcerRallyIcon.png",
                1,
                Config.FieldDuration.Value * 1.8f,
                new[] { "KEYWORD_WEAK", "ENFORCERALTS_KEYWORD_REVITALIZING" });

            // The three keyword tokens appear on the skill tooltip in this order. The last one has
            // its text set in Language, and that text includes the taunt armor reduction.
            BulwarkDef = MakeSkill(
                "EnforcerAltsBulwarkRage",
                "ENFORCERALTS_BULWARKRAGE_NAME",
                "ENFORCERALTS_BULWARKRAGE_DESCRIPTION",
                typeof(BulwarkRage),
                "RoR2/DLC4/Characters/Enforcer/Skills/texEnforcerRallyIcon.png",
                1,
                Config.BulwarkCooldown.Value,
                new[] { "ENFORCERALTS_KEYWORD_RAGE", "ENFORCERALTS_KEYWORD_HARDENING", "ENFORCER2_UTILITY_KEYWORD_ENRAGE" });
            // The cooldown is held from progressing until other code resets it manually.
            BulwarkDef.isCooldownBlockedUntilManuallyReset = true;

            // This def is built by hand rather than through MakeSkill, because MakeSkill always
            // sets the "Weapon" state machine and Skill interrupt priority. This def needs the
            // "Body" machine, zero stock and InterruptPriority.Any.
            RetaliationDef = ScriptableObject.CreateInstance<SkillDef>();
            RetaliationDef.name = "EnforcerAltsRetaliation";
            RetaliationDef.skillName = "ENFORCERALTS_RETALIATION_NAME";
            RetaliationDef.skillNameToken = "ENFORCERALTS_RETALIATION_NAME";
            RetaliationDef.skillDescriptionToken = "ENFORCERALTS_RETALIATION_DESCRIPTION";
            RetaliationDef.activationState = new SerializableEntityStateType(typeof(RetaliationPassiveState));
            RetaliationDef.activationStateMachineName = "Body";
            // With zero max, required and consumed stock, the skill never spends charges.
            // isCombatSkill false keeps its activation from counting as a combat skill use.
            RetaliationDef.baseMaxStock = 0;
            RetaliationDef.requiredStock = 0;
            RetaliationDef.stockToConsume = 0;
            RetaliationDef.isCombatSkill = false;
            RetaliationDef.mustKeyPress = false;
            RetaliationDef.fullRestockOnAssign = true;
            RetaliationDef.interruptPriority = InterruptPriority.Any;
            RetaliationDef.keywordTokens = new[]
            {
                "ENFORCERALTS_KEYWORD_RETALIATION",
                "ENFORCERALTS_KEYWORD_SHOCKWAVE",
                "ENFORCER2_SECONDARY_KEYWORD_DEFENSIVE_STANCE"
            };
            // AssignIcons later fills this from RetaliationIconPath.
            RetaliationDef.icon = null;

            // Retaliation, Revitalizing, BulwarkRage and LaserCharge are stackable counters. The
            // other five buffs have canStack false, so each is either present or absent.
            RetaliationBuff = ScriptableObject.CreateInstance<BuffDef>();
            RetaliationBuff.name = "bdRetaliation";
            RetaliationBuff.buffColor = new Color(1f, 0.45f, 0.15f);
            RetaliationBuff.canStack = true;
            RetaliationBuff.isDebuff = false;
            // This buff and RevitalizingBuff start with no icon; AssignIcons later loads the
            // Retaliation icon and a medkit icon for them.
            RetaliationBuff.iconSprite = null;

            RevitalizingBuff = ScriptableObject.CreateInstance<BuffDef>();
            RevitalizingBuff.name = "bdRevitalizing";
            RevitalizingBuff.buffColor = new Color(0.4f, 1f, 0.55f);
            RevitalizingBuff.canStack = true;
            RevitalizingBuff.isDebuff = false;
            RevitalizingBuff.iconSprite = null;

            WardActiveBuff = ScriptableObject.CreateInstance<BuffDef>();
            WardActiveBuff.name = "bdWardActive";
            WardActiveBuff.buffColor = new Color(0.35f, 0.70f, 1f);
            WardActiveBuff.canStack = false;
            WardActiveBuff.isDebuff = false;
            // LoadIcon returns null if no source has the sprite yet; AssignIcons retries this same
            // path later.
            WardActiveBuff.iconSprite = LoadIcon(ContainmentIconPath);

            BreacherShotBuff = ScriptableObject.CreateInstance<BuffDef>();
            BreacherShotBuff.name = "bdBreacherShot";
            BreacherShotBuff.buffColor = new Color(1f, 0.62f, 0.20f);
            BreacherShotBuff.canStack = false;
            BreacherShotBuff.isDebuff = false;
            BreacherShotBuff.iconSprite = LoadIcon(BreacherIconPath);

            BulwarkRageBuff = ScriptableObject.CreateInstance<BuffDef>();
            BulwarkRageBuff.name = "bdBulwarkRage";
            BulwarkRageBuff.buffColor = new Color(1f, 0.45f, 0.10f);
            BulwarkRageBuff.canStack = true;
            BulwarkRageBuff.isDebuff = false;
            BulwarkRageBuff.iconSprite = LoadIcon(BulwarkIconPath);

            RageBuff = ScriptableObject.CreateInstance<BuffDef>();
            RageBuff.name = "bdRage";
            RageBuff.buffColor = new Color(0.90f, 0.15f, 0.08f);
            RageBuff.canStack = false;
            RageBuff.isDebuff = false;
            // This is a tinted copy made at runtime, not the original sprite; AssignIcons repeats
            // the same call if this one returned null.
            RageBuff.iconSprite = LoadRedTintedIcon("RoR2/Base/TeamWarCry/texTeamWarCryIcon.png");

            HardeningBuff = ScriptableObject.CreateInstance<BuffDef>();
            HardeningBuff.name = "bdHardening";
            HardeningBuff.buffColor = new Color(0.839f, 0.788f, 0.227f);
            HardeningBuff.canStack = false;
            HardeningBuff.isDebuff = false;
            HardeningBuff.iconSprite = LoadIcon("RoR2/Base/Common/texBuffGenericShield.tif");

            // It uses the same color and icon as HardeningBuff but is a separate BuffDef, so code
            // can apply or check the two independently.
            BigManHardeningBuff = ScriptableObject.CreateInstance<BuffDef>();
            BigManHardeningBuff.name = "bdBigManHardening";
            BigManHardeningBuff.buffColor = new Color(0.839f, 0.788f, 0.227f);
            BigManHardeningBuff.canStack = false;
            BigManHardeningBuff.isDebuff = false;
            BigManHardeningBuff.iconSprite = LoadIcon("RoR2/Base/Common/texBuffGenericShield.tif");

            LaserChargeBuff = ScriptableObject.CreateInstance<BuffDef>();
            LaserChargeBuff.name = "bdLaserCharge";
            LaserChargeBuff.buffColor = new Color(1f, 0.55f, 0.15f);
            LaserChargeBuff.canStack = true;
            LaserChargeBuff.isDebuff = false;
            LaserChargeBuff.iconSprite = LoadIcon("RoR2/Base/LaserTurbine/texLaserTurbineKillChargeBuffIcon.tif");

            // Every def created above is added here exactly once; a new skill or buff also needs
            // its own Add line.
            ContentPacks.skillDefs.Add(BreacherDef);
            ContentPacks.skillDefs.Add(BreacherLaserDef);
            ContentPacks.skillDefs.Add(FocusLaserSmashDef);
            ContentPacks.skillDefs.Add(BreacherSlugDef);
            ContentPacks.skillDefs.Add(ContainmentDef);
            ContentPacks.skillDefs.Add(BulwarkDef);
            ContentPacks.skillDefs.Add(RetaliationDef);
            ContentPacks.buffDefs.Add(RetaliationBuff);
            ContentPacks.buffDefs.Add(RevitalizingBuff);
            ContentPacks.buffDefs.Add(WardActiveBuff);
            ContentPacks.buffDefs.Add(BulwarkRageBuff);
            ContentPacks.buffDefs.Add(RageBuff);
            ContentPacks.buffDefs.Add(HardeningBuff);
            ContentPacks.buffDefs.Add(BigManHardeningBuff);
            ContentPacks.buffDefs.Add(LaserChargeBuff);
            ContentPacks.buffDefs.Add(BreacherShotBuff);

            // Besides the activation states named by the SkillDefs above, this list also includes
            // FocusLaserSmashSlam, ContainmentDeploy and ContainmentSlam, which no SkillDef here
            // names as its activation state.
            ContentPacks.entityStateTypes.Add(typeof(BreacherShot));
            ContentPacks.entityStateTypes.Add(typeof(BreacherLaser));
            ContentPacks.entityStateTypes.Add(typeof(FocusLaserSmash));
            ContentPacks.entityStateTypes.Add(typeof(FocusLaserSmashSlam));
            ContentPacks.entityStateTypes.Add(typeof(BreacherSlug));
            ContentPacks.entityStateTypes.Add(typeof(ContainmentDeploy));
            ContentPacks.entityStateTypes.Add(typeof(ContainmentLeap));
            ContentPacks.entityStateTypes.Add(typeof(ContainmentSlam));
            ContentPacks.entityStateTypes.Add(typeof(BulwarkRage));
            ContentPacks.entityStateTypes.Add(typeof(RetaliationPassiveState));
        }

        /// <summary>
        /// Fractions from Config are multiplied by 100 and formatted. ":0" rounds to a whole
        /// number, ":0.#" keeps at most one decimal and ":0.##" at most two. For example, a
        /// BulwarkBaseDr of 0.2 prints as "20".
        /// </summary>
        private static void Language()
        {
            // This token does not use the ENFORCERALTS_ prefix, and its Hardening percentage
            // matches the value in the two Hardening keyword texts below.
            LanguageAPI.Add(
                "ENFORCER2_PASSIVE_DESCRIPTION",
                "<style=cIsUtility>Massive</style>. Enforcer takes <style=cIsUtility>reduced knockback</style>, and <style=cIsDamage>deals 400% damage</style> " +
                "on high speed impact with the ground.\n" +
                "While not blocking, gain <style=cIsHealing>Hardening</style> for " +
                $"<style=cIsHealing>{Config.BulwarkBaseDr.Value * 100f:0}% base damage reduction</style>.");

            LanguageAPI.Add(
                "ENFORCERALTS_BREACHER_NAME",
                "Breacher Pump");
            // The pellet count and damage in this sentence are fixed text. Only the slug damage
            // comes from Config.
            LanguageAPI.Add(
                "ENFORCERALTS_BREACHER_DESCRIPTION",
                $"Fire a spread shotgun for <style=cIsDamage>6x60% damage</style>. Land every pellet on an enemy to charge a Breacher Shot. " +
                "In <style=cIsUtility>Defensive Stance</style>, fire a slow bouncing, piercing slug for " +
                $"<style=cIsDamage>{Config.SlugDamage.Value * 100f:0}% damage</style>.");

            LanguageAPI.Add(
                "ENFORCERALTS_CONTAINMENT_NAME",
                "Containment Field");
            // FieldRadius and FieldDuration print as whole numbers, and FieldLingerDuration prints
            // with exactly one decimal. For example, 1.25 prints as "1.3".
            LanguageAPI.Add(
                "ENFORCERALTS_CONTAINMENT_DESCRIPTION",
                $"Leap and slam down, stunning enemies and deploying a {Config.FieldRadius.Value:0}m <style=cIsUtility>containment field</style> for {Config.FieldDuration.Value:0}s. " +
                "Enemies inside are <style=cIsDamage>Weakened</style>. Allies inside gain <style=cIsHealing>Revitalizing</style>, healing on hit. " +
                $"Effects linger for {Config.FieldLingerDuration.Value:0.0}s after leaving the field or after it ends.");

            LanguageAPI.Add(
                "ENFORCERALTS_BULWARKRAGE_NAME",
                "Bulwark Rage");
            // The cap equals max stacks × per-enemy reduction. For example, 5 stacks × 0.06 × 100
            // prints as "30%", while a per-enemy value of 0.025 prints as "2.5" under the "0.#"
            // format.
            LanguageAPI.Add(
                "ENFORCERALTS_BULWARKRAGE_DESCRIPTION",
                "Smash your shield to the ground, taunting nearby enemies and gaining Rage and Hardening. Each hit taken from a taunted enemy during Bulwark Rage reduces its cooldown by 5%, up to 50% after 10 hits. " +
                $"Each taunted enemy grants <style=cIsHealing>+{Config.BulwarkDrPerEnemy.Value * 100f:0.#}% damage reduction</style>, " +
                $"up to <style=cIsHealing>{Config.BulwarkMaxStacks.Value * Config.BulwarkDrPerEnemy.Value * 100f:0}%</style>.");

            // The speed and jump multipliers are shown as percentages. For example, a move speed
            // multiplier of 0.3 displays as "+30%".
            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_RAGE",
                "<style=cKeywordName>Rage</style><style=cSub>Gain " +
                $"<style=cIsUtility>+{Config.BulwarkMoveSpeedMultiplier.Value * 100f:0}% movement speed</style> and " +
                $"<style=cIsUtility>+{Config.BulwarkJumpPowerMultiplier.Value * 100f:0}% jump power</style> " +
                $"for {Config.BulwarkBuffDuration.Value:0}s.</style>");

            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_HARDENING",
                "<style=cKeywordName>Hardening</style><style=cSub>Gain " +
                $"<style=cIsHealing>{Config.BulwarkBaseDr.Value * 100f:0}% base damage reduction</style> " +
                $"for {Config.BulwarkBuffDuration.Value:0}s.</style>");

            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_BIGMAN_HARDENING",
                "<style=cKeywordName>Hardening</style><style=cSub>While not blocking, gain " +
                $"<style=cIsHealing>{Config.BulwarkBaseDr.Value * 100f:0}% base damage reduction</style>.</style>");

            // TauntArmorReduction is shown as a raw armor value, not multiplied by 100. For
            // example, 20 prints as "20" and 12.5 as "12.5".
            LanguageAPI.Add(
                "ENFORCER2_UTILITY_KEYWORD_ENRAGE",
                "<style=cKeywordName>Enrage</style><style=cSub>Afflicted enemies are forced to walk towards you and attack you, " +
                $"and have their armor reduced by <style=cIsDamage>{Config.TauntArmorReduction.Value:0.#}</style>.</style>");

            // No format specifier is used here, so the float prints with default formatting. For
            // example, 4 prints as "4" and 2.5 as "2.5".
            LanguageAPI.Add(
                "ENFORCER2_UTILITY_ALT_DESCRIPTION",
                "<style=cIsUtility>Launch</style> a remote-detonated grenade. <style=cIsUtility>Retrigger</style> to create a <style=cIsDamage>Pulling Blast</style> for <style=cIsDamage>300% damage</style>, <style=cIsHealth>Taunting</style> enemies " +
                $"for <style=cIsDamage>{Config.RipcordTauntDuration.Value}s</style>. Taunted enemies walk and attack you.");

            LanguageAPI.Add(
                "ENFORCERALTS_FOCUS_LASER_NAME",
                "Focus Laser");
            // LaserBurstRounds appears twice in this text and LaserMaxAmmo once. These are the raw
            // Config values, not the clamped ones used for the skill's stock in Create.
            LanguageAPI.Add(
                "ENFORCERALTS_FOCUS_LASER_DESCRIPTION",
                $"<style=cIsUtility>Hold</style> to fire {Config.LaserBurstRounds.Value}-round laser bursts with " +
                $"{Config.LaserMaxAmmo.Value} ammo and <style=cIsUtility>{Config.LaserRange.Value:0}m range</style>. " +
                $"Each burst uses {Config.LaserBurstRounds.Value} ammo and waits " +
                $"<style=cIsUtility>{Config.LaserBurstInterval.Value:0.00}s</style> before the next burst. " +
                "Enemy hits build <style=cKeywordName>Overcharge</style>. " +
                $"While fully charged, every {Config.LaserHealShots.Value} shots heal " +
                $"<style=cIsHealing>{Config.LaserHealFraction.Value * 100f:0}% max health</style>. " +
                "In <style=cIsUtility>Defensive Stance</style>, perform a Smash.");

            // "Half of a clip" is fixed text and is not computed from LaserMaxStacks or
            // LaserMaxAmmo.
            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_LASER_RAMP",
                "<style=cKeywordName>Overcharge</style><style=cSub>Enemy hits add laser damage stacks, up to " +
                $"{Config.LaserMaxStacks.Value}. The laser fully charges after about half of a clip. " +
                $"Each stack adds <style=cIsDamage>+{Config.LaserDamagePerStack.Value * 100f:0.#}% damage</style>. " +
                $"Stacks hold for {Config.LaserStackHoldDuration.Value:0.#} seconds, then decay over " +
                $"{Config.LaserStackDecayDuration.Value:0.#} seconds.</style>");

            LanguageAPI.Add(
                "ENFORCERALTS_FOCUS_LASER_SMASH_NAME",
                "Focus Laser");
            // The 80% slow, 3 second duration and 2 charges are fixed text. The 2 charges match
            // the maxStock passed for FocusLaserSmashDef in Create.
            LanguageAPI.Add(
                "ENFORCERALTS_FOCUS_LASER_SMASH_DESCRIPTION",
                "In <style=cIsUtility>Defensive Stance</style>, release a shockwave Smash for " +
                $"<style=cIsDamage>{Config.SmashDamage.Value * 100f:0}% damage</style> in a " +
                $"<style=cIsUtility>{Config.SmashRadius.Value:0}m radius</style>, apply " +
                "<style=cIsUtility>Slow80</style> for 3 seconds, and knock enemies back. Has 2 charges. Charges do not recharge.");

            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_FOCUS_LASER_SMASH",
                "<style=cKeywordName>Smash</style><style=cSub>Release a shockwave for " +
                $"<style=cIsDamage>{Config.SmashDamage.Value * 100f:0}% damage</style> in a " +
                $"<style=cIsUtility>{Config.SmashRadius.Value:0}m radius</style>, apply " +
                "<style=cIsUtility>Slow80</style> for 3 seconds, and knock enemies back. Has 2 charges. Charges do not recharge.</style>");

            // The pellet count is RoundToInt(6 × multiplier). For example, 1.5 gives 9, and 1.25
            // gives 7.5, which Mathf.RoundToInt rounds to the even neighbour 8.
            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_BREACHERSHOT",
                "<style=cKeywordName>Breacher Shot</style><style=cSub>Land every pellet on an enemy. Your next shotgun shot is a Breacher Shot with " +
                $"<style=cIsDamage>{Mathf.RoundToInt(6f * Config.BreacherPelletMultiplier.Value)} pellets</style> and " +
                $"<style=cIsDamage>{Config.BreacherDamageMultiplier.Value * 100f:0}% damage</style>. " +
                "It stays ready until you fire.</style>");

            // The cap of 3 stacks and the 2% per stack are fixed text; only the timer and the
            // stack cooldown come from Config.
            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_REVITALIZING",
                "<style=cKeywordName>Revitalizing</style><style=cSub>Hitting enemies gives a Revitalizing stack, up to 3. " +
                $"The first hit starts a {Config.RevitalizingHealDuration.Value:0.##} second timer. " +
                "Each stack adds <style=cIsHealing>2% max health</style> to the heal at the end. Later hits do not reset the timer. " +
                $"Stacks can grow once every {Config.RevitalizingStackCooldown.Value:0.0}s.</style>");

            LanguageAPI.Add(
                "ENFORCERALTS_BREACHER_SLUG_NAME",
                "Breaching Slug");
            LanguageAPI.Add(
                "ENFORCERALTS_BREACHER_SLUG_DESCRIPTION",
                "In <style=cIsUtility>Defensive Stance</style>, fire a big bouncing, piercing slug for " +
                $"<style=cIsDamage>{Config.SlugDamage.Value * 100f:0}% damage</style>. " +
                $"Each hit makes the next hit deal <style=cIsDamage>+{Config.SlugDamageGrowthPerHit.Value * 100f:0}% more damage</style>. " +
                $"It can hit the same enemy every {Config.SlugHitInterval.Value:0.##}s while its hitbox overlaps them.");

            LanguageAPI.Add(
                "ENFORCERALTS_RETALIATION_NAME",
                "Retaliation Protocol");
            LanguageAPI.Add(
                "ENFORCERALTS_RETALIATION_DESCRIPTION",
                "Taking hits and blocking hits builds up <style=cIsUtility>Retaliation</style>. <style=cIsUtility>Retaliation</style> reduces incoming damage. " +
                "Leaving <style=cIsUtility>Defensive Stance</style> releases a shockwave based on your <style=cIsUtility>Retaliation</style> stacks.");
            // RetaliationPerHit, RetaliationPerBlock and MaxRetaliationStacks print with default
            // formatting, and the decay delay is rounded to whole seconds.
            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_RETALIATION",
                "<style=cKeywordName>Retaliation</style><style=cSub>Outside Defensive Stance, an unblocked hit gives " +
                $"<style=cIsDamage>{Config.RetaliationPerHit.Value} stack</style>. In Defensive Stance, an unblocked hit removes " +
                $"<style=cIsDamage>1 stack</style>. A successful shield block gives " +
                $"<style=cIsDamage>{Config.RetaliationPerBlock.Value} stacks</style>. " +
                $"Max <style=cIsDamage>{Config.MaxRetaliationStacks.Value} stacks</style>. " +
                "Stacks reduce damage taken, up to " +
                $"<style=cIsHealing>{Config.RetaliationMaxDr.Value * 100f:0}%</style> at max stacks. " +
                "Stacks decay after " +
                $"{Config.RetaliationDecayDelay.Value:0}s without combat, " +
                $"losing <style=cIsDamage>{Config.RetaliationDecayRate.Value:0.#} stacks per second</style>.</style>");

            // The shockwave percentages are per-stack Config fractions times 100. For example, a
            // barrier of 0.005 per stack prints as "0.5%" under "0.#".
            LanguageAPI.Add(
                "ENFORCERALTS_KEYWORD_SHOCKWAVE",
                "<style=cKeywordName>Shockwave</style><style=cSub>Leaving Defensive Stance with at least " +
                $"<style=cIsDamage>{Config.RetaliationMinStacks.Value} stacks</style> releases a shockwave. " +
                $"It deals <style=cIsDamage>{Config.RetaliationBaseDamage.Value * 100f:0}% base damage</style>, " +
                $"with <style=cIsDamage>+{Config.RetaliationDamagePerExtraStack.Value * 100f:0}% damage</style> and " +
                $"<style=cIsUtility>+{Config.RetaliationRadiusPerExtraStack.Value * 100f:0}% radius</style> per extra stack. " +
                $"It also grants <style=cIsHealing>barrier equal to {Config.RetaliationBarrierPerStack.Value * 100f:0.#}% max health per stack</style>.</style>");
        }

        /// <summary>
        /// Loads the base-game passive SkillDef synchronously and appends the mod's Hardening
        /// keyword to it. This edits the loaded asset in place, so every user of that SkillDef gets
        /// the extra keyword.
        /// </summary>
        private static void AddBigManHardeningKeyword()
        {
            SkillDef bigManPassive = null;
            // Any exception from the load is treated the same as a missing asset.
            try
            {
                bigManPassive = Addressables
                    .LoadAssetAsync<SkillDef>("RoR2/DLC4/Enforcer/EnforcerPassiveBigMan.asset")
                    .WaitForCompletion();
            }
            catch
            {
                bigManPassive = null;
            }

            // Unity's bool conversion treats both a null reference and a destroyed object as
            // missing.
            if (!bigManPassive)
            {
                EnforcerAltsPlugin.DebugLogWarning("Could not load the Big Man passive skill for the Hardening keyword.");
                return;
            }

            // A null keyword array is treated as empty, so it becomes a one-element array holding
            // the new token.
            string[] tokens = bigManPassive.keywordTokens ?? new string[0];
            // This check makes repeated calls add the token only once.
            if (System.Array.IndexOf(tokens, "ENFORCERALTS_KEYWORD_BIGMAN_HARDENING") >= 0)
            {
                return;
            }

            // Arrays cannot grow, so the tokens are copied into an array one longer with the new
            // token at the end. For example, ["A","B"] becomes
            // ["A","B","ENFORCERALTS_KEYWORD_BIGMAN_HARDENING"].
            string[] updated = new string[tokens.Length + 1];
            tokens.CopyTo(updated, 0);
            updated[updated.Length - 1] = "ENFORCERALTS_KEYWORD_BIGMAN_HARDENING";
            bigManPassive.keywordTokens = updated;
        }

        /// <summary>
        /// Creates a Weapon-machine skill with one-stock-per-use defaults. Callers in Create then
        /// override fields such as requiredStock or mustKeyPress after it returns. The icon is left
        /// null for AssignIcons, and keywords left at its default null leaves keywordTokens null.
        /// </summary>
        private static SkillDef MakeSkill(
            string name,
            string nameToken,
            string descToken,
            System.Type stateType,
            string iconPath,
            int maxStock,
            float recharge,
            string[] keywords = null,
            bool burstLimited = false)
        {
            // A FocusLaserSkillDef is returned typed as SkillDef, so every field set below goes
            // through the base class; BreacherLaserDef is created through this branch.
            SkillDef skill = burstLimited
                ? ScriptableObject.CreateInstance<FocusLaserSkillDef>()
                : ScriptableObject.CreateInstance<SkillDef>();
            skill.name = name;
            skill.skillName = nameToken;
            skill.skillNameToken = nameToken;
            skill.skillDescriptionToken = descToken;
            skill.activationState = new SerializableEntityStateType(stateType);
            skill.activationStateMachineName = "Weapon";
            skill.interruptPriority = InterruptPriority.Skill;
            skill.baseMaxStock = maxStock;
            skill.baseRechargeInterval = recharge;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            // Recharges stop adding stock once the skill reaches baseMaxStock.
            skill.dontAllowPastMaxStocks = true;
            skill.beginSkillCooldownOnSkillEnd = false;
            skill.canceledFromSprinting = false;
            skill.forceSprintDuringState = false;
            skill.fullRestockOnAssign = true;
            skill.resetCooldownTimerOnUse = true;
            skill.isCombatSkill = true;
            skill.mustKeyPress = false;
            skill.cancelSprintingOnActivation = true;
            skill.keywordTokens = keywords;
            skill.icon = null;
            return skill;
        }

        /// <summary>
        /// Assigns icons to skills and buffs that do not have one yet.
        /// </summary>
        public static void AssignIcons()
        {
            if (BreacherDef && BreacherDef.icon == null)
            {
                BreacherDef.icon = LoadIcon(BreacherIconPath);
            }
            if (BreacherLaserDef && BreacherLaserDef.icon == null)
            {
                BreacherLaserDef.icon = LoadIcon("laser");
            }
            if (FocusLaserSmashDef && FocusLaserSmashDef.icon == null)
            {
                FocusLaserSmashDef.icon = LoadIcon("smash");
            }
            if (BreacherSlugDef && BreacherSlugDef.icon == null)
            {
                BreacherSlugDef.icon = LoadIcon(SlugIconPath);
            }
            if (ContainmentDef && ContainmentDef.icon == null)
            {
                ContainmentDef.icon = LoadIcon(ContainmentIconPath);
            }
            if (BulwarkDef && BulwarkDef.icon == null)
            {
                BulwarkDef.icon = LoadIcon(BulwarkIconPath);
            }
            if (RetaliationDef && RetaliationDef.icon == null)
            {
                RetaliationDef.icon = LoadIcon(RetaliationIconPath);
            }
            if (RetaliationBuff && RetaliationBuff.iconSprite == null)
            {
                RetaliationBuff.iconSprite = LoadIcon(RetaliationIconPath);
            }
            if (RevitalizingBuff && RevitalizingBuff.iconSprite == null)
            {
                RevitalizingBuff.iconSprite = LoadIcon("RoR2/Base/Medkit/texBuffMedkitHealIcon.tif");
            }
            if (WardActiveBuff && WardActiveBuff.iconSprite == null)
            {
                WardActiveBuff.iconSprite = LoadIcon(ContainmentIconPath);
            }
            if (BulwarkRageBuff && BulwarkRageBuff.iconSprite == null)
            {
                BulwarkRageBuff.iconSprite = LoadIcon(BulwarkIconPath);
            }
            if (RageBuff && RageBuff.iconSprite == null)
            {
                RageBuff.iconSprite = LoadRedTintedIcon("RoR2/Base/TeamWarCry/texTeamWarCryIcon.png");
            }
            if (HardeningBuff && HardeningBuff.iconSprite == null)
            {
                HardeningBuff.iconSprite = LoadIcon("RoR2/Base/Common/texBuffGenericShield.tif");
            }
            if (BigManHardeningBuff && BigManHardeningBuff.iconSprite == null)
            {
                BigManHardeningBuff.iconSprite = LoadIcon("RoR2/Base/Common/texBuffGenericShield.tif");
            }
            if (LaserChargeBuff && LaserChargeBuff.iconSprite == null)
            {
                LaserChargeBuff.iconSprite = LoadIcon("RoR2/Base/LaserTurbine/texLaserTurbineKillChargeBuffIcon.tif");
            }
            if (BreacherShotBuff && BreacherShotBuff.iconSprite == null)
            {
                BreacherShotBuff.iconSprite = LoadIcon(BreacherIconPath);
            }
        }

        /// <summary>
        /// Builds four keys to try, in order: the path as given, without its extension, and both of
        /// those prefixed with "Assets/". For example, "RoR2/Base/Common/texBuffGenericShield.tif"
        /// also yields "RoR2/Base/Common/texBuffGenericShield" and the two "Assets/" forms.
        /// </summary>
        private static string[] Variants(string path)
        {
            int dot = path.LastIndexOf('.');
            // The extension is removed only when the last dot is neither the first nor the last
            // character. A name with no dot, such as "shotgun", keeps noExt equal to path, so that
            // key is tried twice.
            string noExt = dot > 0 && dot < path.Length - 1 ? path.Substring(0, dot) : path;
            return new[]
            {
                path,
                noExt,
                "Assets/" + path,
                "Assets/" + noExt,
            };
        }

        /// <summary>
        /// The order is: embedded PNG first, then for each variant an Addressables load followed by
        /// a legacy Resources load, returning the first sprite found or null if none. Embedded
        /// sprites are decoded on every call with no caching, so each call returns a new Texture2D
        /// and Sprite. A full path ending in ".png" is looked up as a resource ending in
        /// ".png.png".
        /// </summary>
        public static Sprite LoadIcon(string path)
        {
            Sprite embedded = LoadEmbeddedSprite(path);
            if (embedded) return embedded;

            foreach (var candidate in Variants(path))
            {
                Sprite asset = null;
                try
                {
                    // WaitForCompletion blocks until the load finishes. A failed or unknown key
                    // can throw, and the catch turns that into a fallback to the legacy loader.
                    asset = Addressables.LoadAssetAsync<Sprite>(candidate).WaitForCompletion();
                }
                catch
                {
                    asset = null;
                }

                if (!asset)
                {
                    asset = LegacyResourcesAPI.Load<Sprite>(candidate);
                }

                if (asset) return asset;
            }

            return null;
        }

        /// <summary>
        /// Returns a red-shifted copy of an icon. If the icon or its texture is missing, the
        /// untinted result (possibly null) is returned unchanged.
        /// </summary>
        private static Sprite LoadRedTintedIcon(string path)
        {
            Sprite source = LoadIcon(path);
            if (!source || !source.texture)
            {
                return source;
            }

            // The texture is copied on the GPU through a RenderTexture and read back with
            // ReadPixels, so the pixels can be edited even when the source texture is not
            // CPU-readable, which GetPixels would require.
            RenderTexture previous = RenderTexture.active;
            RenderTexture blit = new RenderTexture(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D tinted = null;
            try
            {
                Graphics.Blit(source.texture, blit);
                RenderTexture.active = blit;
                tinted = new Texture2D(source.texture.width, source.texture.height, TextureFormat.RGBA32, false);
                tinted.ReadPixels(new Rect(0f, 0f, blit.width, blit.height), 0, 0);
                tinted.Apply();
            }
            finally
            {
                // The previously active RenderTexture is restored in finally, so other rendering
                // is left with the target it had, even if the copy throws.
                RenderTexture.active = previous;
                Object.Destroy(blit);
            }

            tinted.wrapMode = source.texture.wrapMode;
            tinted.filterMode = source.texture.filterMode;

            // Red is boosted and clamped while green and blue are cut. For example, a pixel (0.8,
            // 0.8, 0.8, 1) becomes (0.92, 0.2, 0.16, 1), and a red of 0.9 becomes 1.035, which is
            // clamped to 1. Alpha is kept.
            Color[] pixels = tinted.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                pixels[i] = new Color(
                    Mathf.Clamp01(pixel.r * 1.15f),
                    pixel.g * 0.25f,
                    pixel.b * 0.2f,
                    pixel.a);
            }
            tinted.SetPixels(pixels);
            tinted.Apply();

            // The copy has the same size as the source texture, so reusing source.rect, pivot,
            // pixels per unit and border keeps the same region and layout as the original sprite.
            Sprite redSprite = Sprite.Create(tinted, source.rect, source.pivot, source.pixelsPerUnit, 0u, SpriteMeshType.FullRect, source.border);
            redSprite.name = source.name + "Red";
            return redSprite;
        }

        /// <summary>
        /// Loads a PNG embedded in the plugin assembly whose resource name ends with the given name.
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string name)
        {
            // Resources are scanned in the order the assembly lists them. The first match that
            // decodes is returned; a match that fails to decode is skipped and the scan goes on.
            var asm = typeof(EnforcerAssets).Assembly;
            var suffix = name + ".png";
            foreach (var resName in asm.GetManifestResourceNames())
            {
                if (!resName.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                var stream = asm.GetManifestResourceStream(resName);
                if (stream == null)
                    continue;

                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                stream.Close();

                // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image. The sprite is centered at 100 pixels per unit.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (tex.LoadImage(data))
                {
                    return Sprite.Create(
                        tex,
                        new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a networked attachment from a prefab that already has network parts, strips that
        /// prefab's own behaviour and children, and puts a recoloured, non-physical shield model
        /// under it. Both source prefabs are needed; if either is missing, nothing is built and the
        /// field stays null.
        /// </summary>
        private static void CreateBulwarkShieldAttachment()
        {
            if (BulwarkShieldAttachmentPrefab)
            {
                return;
            }

            GameObject shieldPrefab = TryLoad(
                    "RoR2/Base/GainArmor/ElephantDefense.prefab");

            GameObject networkedBase = TryLoad(
                "RoR2/DLC2/Items/DelayedDamage/WarpedEchoFX.prefab");

            if (!shieldPrefab || !networkedBase)
            {
                EnforcerAltsPlugin.DebugLogWarning("Bulwark Rage shield prefab or network attachment base not found.");
                return;
            }

            // Passing false skips network registration at clone time; RegisterNetworkPrefab is
            // called at the end, once the object is fully set up.
            GameObject attachment = PrefabAPI.InstantiateClone(networkedBase, "BulwarkRageOrbitingShields", false);
            foreach (var component in attachment.GetComponents<MonoBehaviour>())
            {
                // The component is matched by type name, so the borrowed prefab's own script is
                // removed without referencing its type.
                if (component && component.GetType().Name == "WarpedEchoFX")
                {
                    Object.DestroyImmediate(component);
                }
            }

            // Remove the borrowed root's child objects before adding the shield.
            for (int i = attachment.transform.childCount - 1; i >= 0; i--)
            {
                // The loop runs backwards because destroying a child shifts the indices of the
                // children after it.
                Object.DestroyImmediate(attachment.transform.GetChild(i).gameObject);
            }

            var networkIdentity = attachment.GetComponent<UnityEngine.Networking.NetworkIdentity>();
            if (networkIdentity)
            {
                // Lets the owning player's client hold authority over this object.
                networkIdentity.localPlayerAuthority = true;
            }

            var attachmentComponent = attachment.GetComponent<NetworkedBodyAttachment>();
            if (!attachmentComponent)
            {
                attachmentComponent = attachment.AddComponent<NetworkedBodyAttachment>();
            }
            // Parents the attachment to the body it is attached to and resets its rotation at that
            // moment.
            attachmentComponent.shouldParentToAttachedBody = true;
            attachmentComponent.resetRotationWhenAttached = true;
            Object.DontDestroyOnLoad(attachment);

            GameObject shield = Object.Instantiate(shieldPrefab, attachment.transform);
            // BulwarkShieldVisual scales the child it finds under this name.
            shield.name = "MeshHolder";
            shield.transform.localPosition = Vector3.zero;
            shield.transform.localRotation = Quaternion.identity;
            shield.transform.localScale = Vector3.one;

            // Every script on the shield model except RotateObject is removed, so only the spin
            // remains. Its rotationSpeed is set to (0, 75, 0), around the Y axis only. The array
            // is a snapshot, so destroying entries inside the loop does not disturb iteration.
            foreach (var component in shield.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component)
                {
                    continue;
                }

                if (component is RotateObject rotateObject)
                {
                    rotateObject.rotationSpeed = new Vector3(0f, 75f, 0f);
                }
                else
                {
                    Object.DestroyImmediate(component);
                }
            }

            // Rigidbodies and colliders are removed so the orbiting shield cannot push or block
            // anything.
            foreach (var rigidbody in shield.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(rigidbody);
            }

            foreach (var collider in shield.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(collider);
            }

            Color activeOrange = new Color(1f, 0.45f, 0.10f, 1f);
            Material tintedShieldMaterial = null;
            // Only renderers named "ShieldMesh" are recoloured. They all share one material copied
            // from the first match, and only the properties the shader has are set.
            foreach (var renderer in shield.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.name != "ShieldMesh")
                {
                    continue;
                }

                if (!tintedShieldMaterial)
                {
                    tintedShieldMaterial = new Material(renderer.sharedMaterial);
                    if (tintedShieldMaterial.HasProperty("_Color"))
                    {
                        tintedShieldMaterial.SetColor("_Color", activeOrange);
                    }
                    if (tintedShieldMaterial.HasProperty("_TintColor"))
                    {
                        tintedShieldMaterial.SetColor("_TintColor", activeOrange);
                    }
                }

                renderer.sharedMaterial = tintedShieldMaterial;
            }

            foreach (var renderer in shield.GetComponentsInChildren<Renderer>(true))
            {
                // The two glow renderers are halved in size. For example, a local scale of (2, 2,
                // 2) becomes (1, 1, 1).
                if (renderer.name == "Glow" || renderer.name == "Bright Glow")
                {
                    renderer.transform.localScale *= 0.5f;
                }
            }

            attachment.AddComponent<Components.BulwarkShieldVisual>();

            // Registration and the field assignment happen last, so a failure earlier in this
            // method leaves the field null.
            PrefabAPI.RegisterNetworkPrefab(attachment);
            BulwarkShieldAttachmentPrefab = attachment;
            EnforcerAltsPlugin.DebugLog("Bulwark Rage orbiting shield attachment created.");
        }

        /// <summary>
        /// Clones an effect prefab and prepares it to be spawned without pooling. It returns null
        /// if the source cannot be loaded, so ShotgunHitEffectPrefab and LaserHitEffectPrefab can
        /// end up null.
        /// </summary>
        private static GameObject CreateNonPooledHitEffect(string path, string name, string soundName = null)
        {
            GameObject effect = TryLoad(path);
            if (!effect)
            {
                EnforcerAltsPlugin.DebugLogWarning("Hit effect prefab not found: " + path);
                return null;
            }

            GameObject clone = PrefabAPI.InstantiateClone(effect, name, false);

            var attributes = clone.GetComponentInChildren<VFXAttributes>(true);
            if (attributes)
            {
                // These two flags opt the effect out of pooling and out of pool culling.
                attributes.DoNotPool = true;
                attributes.DoNotCullPool = true;
            }

            var effectComponent = clone.GetComponent<EffectComponent>();
            if (effectComponent)
            {
                // A null soundName becomes an empty string, so the laser hit effect gets an empty
                // sound name.
                effectComponent.soundName = soundName ?? string.Empty;
            }

            // Strip the pooling helper and Wwise sound components from the clone.
            foreach (var component in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component)
                {
                    continue;
                }

                string typeName = component.GetType().Name;
                // The components are matched by type name; the loop skips entries that are already
                // gone.
                if (typeName == "EffectManagerHelper" ||
                    typeName == "AkEvent" ||
                    typeName == "AkGameObj")
                {
                    Object.DestroyImmediate(component);
                }
            }

            clone.AddComponent<Components.NonPooledHitEffect>();
            // The clone is activated as a template object, so it is moved far from play space
            // first, 10000 units below the origin on every axis.
            clone.transform.position = Vector3.one * -10000f;
            clone.SetActive(true);
            Object.DontDestroyOnLoad(clone);
            ContentAddition.AddEffect(clone);
            return clone;
        }

        private static void CreateShotgunHitEffect()
        {
            if (ShotgunHitEffectPrefab)
            {
                return;
            }

            // Uses the shotgun impact sound as this effect's sound name; the laser effect passes
            // none.
            ShotgunHitEffectPrefab = CreateNonPooledHitEffect(
                "RoR2/DLC4/Enforcer/EnforcerRiotShotgunHit.prefab",
                "EnforcerTweaksShotgunHit",
                "Play_Char_Enforcer_Primary_Shotgun_Impact");
        }

        /// <summary>
        /// The early return depends only on LaserBeamMaterial. If the material was not found, a
        /// later call rebuilds the laser hit effect as well.
        /// </summary>
        private static void CreateLaserAssets()
        {
            if (LaserBeamMaterial)
            {
                return;
            }

            GameObject voidTracer = TryLoad(
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab");
            var voidLine = voidTracer
                ? voidTracer.GetComponentInChildren<LineRenderer>(true)
                : null;
            if (voidLine)
            {
                LaserBeamMaterial = voidLine.sharedMaterial;
            }
            else
            {
                EnforcerAltsPlugin.DebugLogWarning("Focus laser beam material not found.");
            }

            LaserHitEffectPrefab = CreateNonPooledHitEffect(
                "RoR2/Base/Engi/LaserCutterHitVFX.prefab",
                "EnforcerTweaksLaserHit");
        }

        /// <summary>
        /// Turns a copy of the grenade arc projectile into the slug. The copy has no impact
        /// explosion, no gravity, fixed speed and lifetime from Config, and only trigger colliders.
        /// </summary>
        private static void CreateProjectiles()
        {
            if (SlugProjectilePrefab) return;

            GameObject arcBase = TryLoad("RoR2/DLC4/Enforcer/EnforcerGrenadeArcProjectileSingle.prefab");
            if (!arcBase)
            {
                EnforcerAltsPlugin.DebugLogWarning("Enforcer Tweaks: could not load grenade base prefab for slug.");
                return;
            }

            // Passing true registers the clone for networking at clone time. RegisterNetworkPrefab
            // is also called after all edits below.
            SlugProjectilePrefab = PrefabAPI.InstantiateClone(arcBase, "EnforcerTweaksSlugProjectile", true);

            var slugPc = SlugProjectilePrefab.GetComponent<ProjectileController>();
            if (slugPc)
            {
                slugPc.procCoefficient = 1f;
                // The projectile controller is told not to run its own impact handling on
                // collision; the explosion component is removed a few lines below.
                slugPc.doNotPerformImpactOnCollision = true;
                GameObject slugGhost = TryLoad(
                    "RoR2/DLC4/Enforcer/EnforcerGrenadeArcGhost.prefab");
                if (slugGhost)
                {
                    // Clear the ghost address and assign the prefab reference directly.
                    slugPc.ghostPrefabAddress =
                        new AssetReferenceT<GameObject>(string.Empty);
                    // The ghost is written through reflection, because the field is reached by
                    // name through GhostPrefabField.
                    SetGhostPrefab(slugPc, slugGhost);
                }
            }

            var impact = SlugProjectilePrefab.GetComponent<ProjectileImpactExplosion>();
            // Without this component, the slug no longer runs that explosion handling when it hits
            // something or expires.
            if (impact) Object.DestroyImmediate(impact);

            var simple = SlugProjectilePrefab.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.lifetime = Config.SlugLifetime.Value;
                simple.desiredForwardSpeed = Config.SlugSpeed.Value;
                // updateAfterFiring false means the speed is applied at launch and not reapplied
                // every frame.
                simple.updateAfterFiring = false;
            }

            var rb = SlugProjectilePrefab.GetComponent<Rigidbody>();
            if (rb)
            {
                // With no gravity the slug flies straight. Free rotation and zero starting spin
                // leave its orientation to physics.
                rb.useGravity = false;
                rb.freezeRotation = false;
                rb.angularVelocity = Vector3.zero;
            }
            SlugProjectilePrefab.transform.localScale = Vector3.one;

            if (!SlugProjectilePrefab.GetComponent<SlugMarker>())
            {
                SlugProjectilePrefab.AddComponent<SlugMarker>();
            }

            // Trigger colliders report overlaps instead of physically colliding.
            foreach (var c in SlugProjectilePrefab.GetComponentsInChildren<Collider>())
            {
                c.isTrigger = true;
            }

            PrefabAPI.RegisterNetworkPrefab(SlugProjectilePrefab);
            ContentAddition.AddProjectile(SlugProjectilePrefab);
        }

        /// <summary>
        /// Writes the ghost field through reflection. If the field was not found, the
        /// null-conditional makes this call do nothing.
        /// </summary>
        public static void SetGhostPrefab(ProjectileController controller, GameObject prefab)
        {
            GhostPrefabField?.SetValue(controller, prefab);
        }

        /// <summary>
        /// Returns null for a missing or destroyed controller, for a field that was not found, or
        /// when the stored value is not a GameObject.
        /// </summary>
        public static GameObject GetGhostPrefab(ProjectileController controller)
        {
            if (!controller)
            {
                return null;
            }

            return GhostPrefabField?.GetValue(controller) as GameObject;
        }

        /// <summary>
        /// Each path is tried in turn: first AddressReferencedPrefab, then every Variants key
        /// through Addressables and then legacy Resources, before moving to the next path. The
        /// first loaded object is returned. Errors are logged and skipped; if nothing loads, one
        /// line listing all paths is logged and null is returned.
        /// </summary>
        public static GameObject TryLoad(params string[] paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    var reference = new AddressReferencedPrefab(path);
                    GameObject loaded = reference.LoadAssetNow();
                    if (loaded)
                    {
                        return loaded;
                    }
                }
                catch (System.Exception e)
                {
                    // An exception here is only logged, and the Variants keys for the same path
                    // are still tried.
                    EnforcerAltsPlugin.DebugLog("AddressReferencedPrefab error for " + path + ": " + e.Message);
                }

                foreach (var candidate in Variants(path))
                {
                    GameObject asset = null;
                    try
                    {
                        asset = Addressables.LoadAssetAsync<GameObject>(candidate).WaitForCompletion();
                    }
                    catch (System.Exception e)
                    {
                        EnforcerAltsPlugin.DebugLog("Addressables error for " + candidate + ": " + e.Message);
                        asset = null;
                    }

                    if (!asset)
                    {
                        // The legacy loader is used only when Addressables returned nothing or
                        // threw.
                        asset = LegacyResourcesAPI.Load<GameObject>(candidate);
                    }

                    if (asset)
                    {
                        return asset;
                    }
                }
            }

            EnforcerAltsPlugin.DebugLog("TryLoad failed for: " + string.Join(", ", paths));
            return null;
        }
    }
}
