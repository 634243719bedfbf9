/*
 * Declares every tunable value of the mod as a static BepInEx config entry and binds them all from
 * one file. Init must run before any entry is read, since each field is null until it is bound;
 * other code reads the current setting through each entry's Value. Entries are grouped into
 * sections by skill, and a section plus key pair identifies each value, so the same key, such as
 * Radius or Duration, can appear under several sections.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace EnforcerAlts.Core
{
    public static class Config
    {
        /// <summary>
        /// Created by Init; every Bind goes through this one file.
        /// </summary>
        public static ConfigFile File;
        public static ConfigEntry<bool> DebugLogging;
        public static ConfigEntry<int> MaxRetaliationStacks;
        public static ConfigEntry<int> RetaliationPerHit;
        public static ConfigEntry<int> RetaliationPerBlock;
        public static ConfigEntry<int> RetaliationMinStacks;
        public static ConfigEntry<float> RetaliationBaseDamage;
        public static ConfigEntry<float> RetaliationDamagePerExtraStack;
        public static ConfigEntry<float> RetaliationRadiusPerExtraStack;
        public static ConfigEntry<float> RetaliationMaxDr;
        public static ConfigEntry<float> RetaliationRadius;
        public static ConfigEntry<float> RetaliationBarrierPerStack;
        public static ConfigEntry<float> RetaliationDecayDelay;
        public static ConfigEntry<float> RetaliationDecayRate;
        public static ConfigEntry<float> RetaliationGainCooldown;
        public static ConfigEntry<float> FieldRadius;
        public static ConfigEntry<float> FieldExpansionTime;
        public static ConfigEntry<float> FieldDuration;
        public static ConfigEntry<float> FieldLingerDuration;
        public static ConfigEntry<float> FieldWeakenDuration;
        public static ConfigEntry<float> FieldStunDuration;
        public static ConfigEntry<float> RevitalizingStackCooldown;
        public static ConfigEntry<float> RevitalizingHealDuration;
        public static ConfigEntry<float> BulwarkRadius;
        public static ConfigEntry<float> BulwarkTauntDuration;
        public static ConfigEntry<float> BulwarkBuffDuration;
        public static ConfigEntry<int> BulwarkMaxStacks;
        public static ConfigEntry<float> BulwarkBaseDr;
        public static ConfigEntry<float> BulwarkDrPerEnemy;
        public static ConfigEntry<float> BulwarkMoveSpeedMultiplier;
        public static ConfigEntry<float> BulwarkJumpPowerMultiplier;
        public static ConfigEntry<float> BulwarkCooldown;
        public static ConfigEntry<float> SlugDamage;
        public static ConfigEntry<float> SlugDamageGrowthPerHit;
        public static ConfigEntry<float> SlugLifetime;
        public static ConfigEntry<float> SlugSpeed;
        public static ConfigEntry<float> SlugGravityScale;
        public static ConfigEntry<float> SlugSizeMultiplier;
        public static ConfigEntry<float> SlugHitInterval;
        public static ConfigEntry<float> SlugInterval;
        public static ConfigEntry<float> SlugForce;
        public static ConfigEntry<float> ShotgunReloadBaseInterval;
        public static ConfigEntry<float> ShotgunReloadMinInterval;
        public static ConfigEntry<int> LaserMaxAmmo;
        public static ConfigEntry<float> LaserRechargeInterval;
        public static ConfigEntry<int> LaserBurstRounds;
        public static ConfigEntry<float> LaserBurstInterval;
        public static ConfigEntry<float> LaserFireInterval;
        public static ConfigEntry<float> LaserRange;
        public static ConfigEntry<float> LaserRadius;
        public static ConfigEntry<float> LaserBaseDamage;
        public static ConfigEntry<float> LaserProcCoefficient;
        public static ConfigEntry<float> LaserForce;
        public static ConfigEntry<int> LaserMaxStacks;
        public static ConfigEntry<float> LaserDamagePerStack;
        public static ConfigEntry<float> LaserStackHoldDuration;
        public static ConfigEntry<float> LaserStackDecayDuration;
        public static ConfigEntry<int> LaserHealShots;
        public static ConfigEntry<float> LaserHealFraction;
        public static ConfigEntry<float> SmashDamage;
        public static ConfigEntry<float> SmashRadius;
        public static ConfigEntry<float> SmashForce;
        public static ConfigEntry<float> BreacherPelletMultiplier;
        public static ConfigEntry<float> BreacherDamageMultiplier;
        public static ConfigEntry<float> RipcordTauntDuration;
        public static ConfigEntry<float> TauntArmorReduction;

        public static void Init(string configPath)
        {
            // The true argument writes the file to disk as soon as it is created.
            File = new ConfigFile(configPath, true);
            DebugLogging = File.Bind("General", "DebugLogging", false, "Enable debug logs for Enforcer Tweaks.");

            // A value already in the file overrides the default given here; renaming a section or
            // key leaves the old value unread, and the default takes over.
            MaxRetaliationStacks = File.Bind("Retaliation", "MaxStacks", 25, "Maximum Retaliation stacks.");
            RetaliationPerHit = File.Bind("Retaliation", "StacksPerHit", 1, "Stacks from an unblocked damaging hit.");
            RetaliationPerBlock = File.Bind("Retaliation", "StacksPerBlock", 2, "Stacks from a successful shield block.");
            // The descriptions tie damage and radius growth to this minimum of 5: at default
            // values, 25 stacks sit 20 above it, giving a coefficient of 2 + 20 × 0.75 = 17 and an
            // extra radius fraction of 20 × 0.05 = 1.0.
            RetaliationMinStacks = File.Bind("Retaliation", "MinStacksToRelease", 5, "Minimum stacks to trigger on voluntary stance exit.");
            RetaliationBaseDamage = File.Bind("Retaliation", "BaseDamage", 2f, "Shockwave base damage coefficient at the minimum stack count.");
            RetaliationDamagePerExtraStack = File.Bind("Retaliation", "DamagePerExtraStack", 0.75f, "Extra shockwave damage coefficient for each stack above the minimum.");
            RetaliationRadiusPerExtraStack = File.Bind("Retaliation", "RadiusPerExtraStack", 0.05f, "Extra shockwave radius fraction for each stack above the minimum.");
            // Init stores whatever the file holds without clamping; the description gives the
            // intended range as 0 to 1.
            RetaliationMaxDr = File.Bind("Retaliation", "MaxDamageReduction", 0.15f, "Maximum damage reduction from Retaliation stacks, from 0 to 1.");
            RetaliationRadius = File.Bind("Retaliation", "Radius", 20f, "Base shockwave radius in meters.");
            // At the default cap of 25 stacks this comes to 25 × 0.005 = 0.125, an eighth of max
            // health.
            RetaliationBarrierPerStack = File.Bind("Retaliation", "BarrierPerStack", 0.005f, "Fraction of max health granted as barrier per stack.");
            RetaliationDecayDelay = File.Bind("Retaliation", "DecayDelay", 6f, "Seconds out of combat before stacks decay.");
            // With defaults, a full 25 stacks drain in about 25 / 3 ≈ 8.3 s once the 6 s delay has
            // passed.
            RetaliationDecayRate = File.Bind("Retaliation", "DecayRate", 3f, "Stacks lost per second during decay.");
            RetaliationGainCooldown = File.Bind("Retaliation", "GainCooldown", 0.1f, "Minimum seconds between stack gains.");

            // Containment values are in meters and seconds: by default the field reaches 20 m
            // after 0.65 s, runs 10 s, and its effects stay 2.5 s on anything that leaves.
            FieldRadius = File.Bind("Containment", "Radius", 20f, "Final field radius in meters.");
            FieldExpansionTime = File.Bind("Containment", "ExpansionTime", 0.65f, "Deployment expansion time.");
            FieldDuration = File.Bind("Containment", "Duration", 10f, "Active field duration.");
            FieldLingerDuration = File.Bind("Containment", "LingerDuration", 2.5f, "How long field effects linger after leaving the field or after it ends.");
            FieldWeakenDuration = File.Bind("Containment", "WeakenDuration", 1.5f, "Weakened buff duration applied by the field.");
            FieldStunDuration = File.Bind("Containment", "StunDuration", 1f, "Stun duration applied to enemies in the field.");
            RevitalizingStackCooldown = File.Bind("Containment", "RevitalizingStackCooldown", 0.3f, "Minimum seconds between Revitalizing stack gains.");
            // By its description, each stack heals 2% of max health over 1.5 s, about 1.3% per
            // second per stack, and stacks can be gained at most once per 0.3 s.
            RevitalizingHealDuration = File.Bind("Containment", "RevitalizingHealDuration", 1.5f, "Time in seconds for each Revitalizing stack to heal 2% max health.");

            // Under the descriptions, the 10-enemy cap gives damage reduction of 0.1 + 10 × 0.015
            // = 0.25, and the 8 s taunt ends before the 10 s active duration.
            BulwarkRadius = File.Bind("BulwarkRage", "Radius", 30f, "Bulwark Rage taunt radius in meters.");
            BulwarkTauntDuration = File.Bind("BulwarkRage", "TauntDuration", 8f, "Taunt duration in seconds.");
            BulwarkBuffDuration = File.Bind("BulwarkRage", "Duration", 10f, "Bulwark Rage active duration in seconds.");
            BulwarkMaxStacks = File.Bind("BulwarkRage", "MaxStacks", 10, "Maximum enemies counted for Bulwark Rage.");
            BulwarkBaseDr = File.Bind("BulwarkRage", "BaseDamageReduction", 0.1f, "Base damage reduction during Bulwark Rage.");
            BulwarkDrPerEnemy = File.Bind("BulwarkRage", "DamageReductionPerEnemy", 0.015f, "Extra damage reduction per taunted enemy.");
            BulwarkMoveSpeedMultiplier = File.Bind("BulwarkRage", "MoveSpeedMultiplier", 0.6f, "Movement speed multiplier added during Bulwark Rage.");
            BulwarkJumpPowerMultiplier = File.Bind("BulwarkRage", "JumpPowerMultiplier", 0.6f, "Jump power multiplier added during Bulwark Rage.");
            // Described as counted after the active duration, so with defaults one use keeps the
            // skill unavailable for about 10 + 12 = 22 s.
            BulwarkCooldown = File.Bind("BulwarkRage", "Cooldown", 12f, "Bulwark Rage cooldown after the active duration.");

            SlugDamage = File.Bind("Breacher", "SlugDamage", 6f, "Breaching Slug base damage coefficient.");
            // Repeated damage hits on one enemy are spaced by SlugHitInterval; at 0.5 s spacing, a
            // 3 s slug has time for about six such hits on the same target.
            SlugDamageGrowthPerHit = File.Bind("Breacher", "SlugDamageGrowthPerHit", 0.25f, "Damage increase for the next hit after each slug damage hit.");
            SlugLifetime = File.Bind("Breacher", "SlugLifetime", 3f, "Breaching Slug lifetime in seconds.");
            SlugSpeed = File.Bind("Breacher", "SlugSpeed", 70f, "Breaching Slug forward speed.");
            // A scale of 0 gives a straight flight; at speed 70 over a 3 s lifetime, the slug
            // covers about 210 units of travel.
            SlugGravityScale = File.Bind("Breacher", "SlugGravityScale", 0.25f, "Gravity scale for the Breaching Slug arc. 0 is flat, 1 is normal gravity.");
            SlugSizeMultiplier = File.Bind("Breacher", "SlugSizeMultiplier", 2f, "Fixed size multiplier for the big slug projectile and its model.");
            SlugHitInterval = File.Bind("Breacher", "SlugHitInterval", 0.5f, "Seconds between repeated damage hits on the same enemy.");
            SlugInterval = File.Bind("Breacher", "SlugInterval", 1.2f, "Breaching Slug interval before attack speed.");
            SlugForce = File.Bind("Breacher", "SlugForce", 220f, "Breaching Slug knockback force.");
            // Per the descriptions, reload time steps from 0.65 s for the first shell down to 0.35
            // s for the last.
            ShotgunReloadBaseInterval = File.Bind("Breacher", "ReloadBaseInterval", 0.65f, "Reload time for the first shotgun shell.");
            ShotgunReloadMinInterval = File.Bind("Breacher", "ReloadMinInterval", 0.35f, "Reload time for the last shotgun shell.");

            // With 100 ammo refilled three at a time every 0.24 s, an empty pool takes 34 ticks,
            // about 8.2 s.
            LaserMaxAmmo = File.Bind("FocusLaser", "MaxAmmo", 100, "Maximum laser ammo.");
            LaserRechargeInterval = File.Bind("FocusLaser", "RechargeInterval", 0.24f, "Seconds per three-ammo laser recharge.");
            // A burst of 3 rounds spaced 0.08 s apart lasts 0.16 s from first to last round, and
            // BurstInterval then adds 0.1 s before the next burst can start.
            LaserBurstRounds = File.Bind("FocusLaser", "BurstRounds", 3, "Beam rounds fired in one laser burst.");
            LaserBurstInterval = File.Bind("FocusLaser", "BurstInterval", 0.1f, "Seconds after a laser burst before another burst can start.");
            LaserFireInterval = File.Bind("FocusLaser", "FireInterval", 0.08f, "Seconds between beam rounds inside a laser burst.");
            LaserRange = File.Bind("FocusLaser", "Range", 100f, "Laser range in meters.");
            LaserRadius = File.Bind("FocusLaser", "Radius", 0.15f, "Laser hitbox radius.");
            LaserBaseDamage = File.Bind("FocusLaser", "BaseDamage", 0.35f, "Laser damage coefficient per burst round.");
            LaserProcCoefficient = File.Bind("FocusLaser", "ProcCoefficient", 0.25f, "Laser proc coefficient per burst round.");
            LaserForce = File.Bind("FocusLaser", "Force", 10f, "Laser force per burst round.");
            // Twenty stacks × 0.05 gives +100%, the double damage named in the description; stacks
            // hold for 1 s after a hit and then take 3 s to reach zero.
            LaserMaxStacks = File.Bind("FocusLaser", "MaxStacks", 20, "Maximum laser damage stacks.");
            LaserDamagePerStack = File.Bind("FocusLaser", "DamagePerStack", 0.05f, "Extra laser damage fraction per stack. Full Overcharge gives double damage.");
            LaserStackHoldDuration = File.Bind("FocusLaser", "StackHoldDuration", 1f, "Seconds laser stacks stay at full value after a hit.");
            LaserStackDecayDuration = File.Bind("FocusLaser", "StackDecayDuration", 3f, "Seconds for laser stacks to decay to zero.");
            // Eight fully charged shots earn one heal of 2% of max health.
            LaserHealShots = File.Bind("FocusLaser", "HealShots", 8, "Fully charged laser shots needed for one heal.");
            LaserHealFraction = File.Bind("FocusLaser", "HealFraction", 0.02f, "Max health fraction healed by a fully charged laser heal.");
            // The smash values sit in the FocusLaser section, although they describe the Defensive
            // Stance smash.
            SmashDamage = File.Bind("FocusLaser", "SmashDamage", 10f, "Smash shockwave damage coefficient in Defensive Stance.");
            SmashRadius = File.Bind("FocusLaser", "SmashRadius", 6f, "Smash shockwave radius in meters.");
            SmashForce = File.Bind("FocusLaser", "SmashForce", 6000f, "Smash radial knockback force.");

            BreacherPelletMultiplier = File.Bind("BreacherShot", "PelletMultiplier", 1.65f, "Pellet count multiplier for a Breacher Shot. 1.65 turns 6 pellets into 10.");
            BreacherDamageMultiplier = File.Bind("BreacherShot", "DamageMultiplier", 1f, "Damage multiplier for a Breacher Shot. 1.0 means no extra damage.");

            // The 6 s Ripcord taunt is shorter than the default 8 s Bulwark Rage taunt; both are
            // set separately.
            RipcordTauntDuration = File.Bind("Taunt", "RipcordTauntDuration", 6f, "Ripcord taunt duration in seconds.");
            TauntArmorReduction = File.Bind("Taunt", "ArmorReduction", 10f, "Armor removed from enraged enemies.");
        }
    }
}
