/*
 * Once the skill catalog is available, extra skill defs are added as variants to existing skill
 * families. Each def goes into the first family that already contains a skill with the given name
 * token, by growing that family's variants array by one. If that family already holds the def,
 * nothing changes.
 */
using System;
using EnforcerAlts.Core;
using RoR2;
using RoR2.Skills;

namespace EnforcerAlts.Modules
{
    public static class SkillsModule
    {
        public static void Init()
        {
            SkillCatalog.skillsDefined.onAvailable += AddVariants;
        }



        private static void AddVariants()
        {
            // Icons are assigned before the defs are inserted. Both primary alternatives target
            // the same family, so each one grows it by one slot.
            EnforcerAssets.AssignIcons();

            AddVariant("ENFORCER2_PRIMARY_ALT_NAME", EnforcerAssets.BreacherDef);
            AddVariant("ENFORCER2_PRIMARY_ALT_NAME", EnforcerAssets.BreacherLaserDef);

            AddVariant("ENFORCER2_SPECIAL_ALT_NAME", EnforcerAssets.ContainmentDef);

            AddVariant("ENFORCER2_UTILITY_ALT_NAME", EnforcerAssets.BulwarkDef);

            AddVariant("ENFORCER2_PASSIVE_NAME", EnforcerAssets.RetaliationDef);
        }

        public const string BreacherNameToken = "ENFORCERALTS_BREACHER_NAME";
        public const string BreacherDescToken = "ENFORCERALTS_BREACHER_DESCRIPTION";

        public const string FieldNameToken = "ENFORCERALTS_CONTAINMENT_NAME";
        public const string FieldDescToken = "ENFORCERALTS_CONTAINMENT_DESCRIPTION";

        private static void AddVariant(string vanillaToken, SkillDef addedDef)
        {
            // A null def is skipped before any family is searched.
            if (!addedDef) return;

            foreach (SkillFamily family in SkillCatalog.allSkillFamilies)
            {
                if (family == null) continue;
                if (!ContainsToken(family, vanillaToken)) continue;
                // This returns rather than continues, so once the matching family already has the
                // def, no later family is checked either.
                if (ContainsDef(family, addedDef)) return;

                int orgLen = family.variants.Length;
                // For example, a family with 3 variants is resized to 4, and the new def fills
                // index 3. No unlockable is attached, and the viewable node uses the def's own
                // name token.
                Array.Resize(ref family.variants, orgLen + 1);
                family.variants[orgLen] = new SkillFamily.Variant
                {
                    skillDef = addedDef,
                    unlockableDef = null,
                    viewableNode = new ViewablesCatalog.Node(addedDef.skillNameToken, false, null)
                };
                return;
            }
        }

        /// <summary>
        /// Matches any variant whose skillDef has the given name token; variants with a null
        /// skillDef are skipped.
        /// </summary>
        private static bool ContainsToken(SkillFamily family, string token)
        {
            foreach (SkillFamily.Variant variant in family.variants)
            {
                if (variant.skillDef && variant.skillDef.skillNameToken == token) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares by reference against each variant's skillDef.
        /// </summary>
        private static bool ContainsDef(SkillFamily family, SkillDef def)
        {
            foreach (SkillFamily.Variant variant in family.variants)
            {
                if (variant.skillDef == def) return true;
            }
            return false;
        }

    }
}
