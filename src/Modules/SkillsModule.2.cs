/*
 * Adds the three EnforcerAssets skills as extra variants in existing skill families once the skill
 * catalog is available. Init must run to subscribe. When the catalog is ready, AddVariants assigns
 * the icons and then picks each target family by a vanilla skill name token it already contains.
 */
using System;
using EnforcerAlts.Core;
using EnforcerAlts.States;
using R2API;
using R2API.AddressReferencedAssets;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EnforcerAlts.Modules
{
    public static class SkillsModule
    {
        public const string BreacherNameToken = "ENFORCERALTS_BREACHER_NAME";
        public const string BreacherDescToken = "ENFORCERALTS_BREACHER_DESCRIPTION";
        public const string FieldNameToken = "ENFORCERALTS_CONTAINMENT_NAME";
        public const string FieldDescToken = "ENFORCERALTS_CONTAINMENT_DESCRIPTION";

        public static void Init()
        {
            SkillCatalog.skillsDefined.onAvailable += AddVariants;
        }

        private static void AddVariants()
        {
            EnforcerAssets.AssignIcons();

            AddVariant("ENFORCER2_PRIMARY_ALT_NAME", EnforcerAssets.BreacherDef);
            AddVariant("ENFORCER2_SPECIAL_ALT_NAME", EnforcerAssets.ContainmentDef);
            AddVariant("ENFORCER2_PASSIVE_NAME", EnforcerAssets.RetaliationDef);
        }

        /// <summary>
        /// Only the first family that contains a variant with vanillaToken is changed. If the def
        /// is already in that family, nothing is added. If no family matches, or addedDef is null,
        /// nothing happens.
        /// </summary>
        private static void AddVariant(string vanillaToken, SkillDef addedDef)
        {
            if (!addedDef) return;

            foreach (SkillFamily family in SkillCatalog.allSkillFamilies)
            {
                if (family == null)
                    continue;
                if (!ContainsToken(family, vanillaToken))
                    continue;

                if (ContainsDef(family, addedDef))
                    return;

                // The variants array grows by one, and the new variant goes at the end. For
                // example, 2 variants give index 2 and a new length of 3.
                int index = family.variants.Length;
                Array.Resize(ref family.variants, index + 1);
                family.variants[index] = new SkillFamily.Variant
                {
                    skillDef = addedDef,
                    unlockableName = "",
                    viewableNode = new ViewablesCatalog.Node(addedDef.skillNameToken, false, null)
                };
                return;
            }
        }

        private static bool ContainsToken(SkillFamily family, string token)
        {
            foreach (var v in family.variants)
            {
                if (v.skillDef && v.skillDef.skillNameToken == token)
                    return true;
            }
            return false;
        }

        private static bool ContainsDef(SkillFamily family, SkillDef def)
        {
            foreach (var v in family.variants)
            {
                if (v.skillDef == def)
                    return true;
            }
            return false;
        }
    }
}
