/*
 * Checks that the added Enforcer variants sit in the expected skill families of the loaded game
 * fixture, and that their skill defs and buffs have icons. It also checks that the rage buff icon
 * is built from the game's war cry icon by scaling each colour channel.
 */
using System.Linq;
using EnforcerAlts.Core;
using RoR2;
using RoR2.Skills;
using StandIn;
using UnityEngine;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class SkillChoiceTests : GameTest
    {
        /// <summary>
        /// Counts the variants of one named family that point at the given def, so an expected 1
        /// catches both a missing and a doubled registration.
        /// </summary>
        private static int Count(string slot, SkillDef def) =>
            Game.EnforcerFamilies[slot].variants.Count(v => v.skillDef == def);

        [Fact]
        public void AddedVariantsJoinTheirFamiliesOnceWithIcons()
        {
            Assert.Equal(1, Count("primary", EnforcerAssets.BreacherDef));
            Assert.Equal(1, Count("primary", EnforcerAssets.BreacherLaserDef));
            Assert.Equal(1, Count("special", EnforcerAssets.ContainmentDef));
            Assert.Equal(1, Count("utility", EnforcerAssets.BulwarkDef));
            Assert.Equal(1, Count("passive", EnforcerAssets.RetaliationDef));

            foreach (SkillDef def in new[] { EnforcerAssets.BreacherDef, EnforcerAssets.BreacherLaserDef, EnforcerAssets.FocusLaserSmashDef,
                         EnforcerAssets.BreacherSlugDef, EnforcerAssets.ContainmentDef, EnforcerAssets.BulwarkDef, EnforcerAssets.RetaliationDef })
                Assert.True(def.icon, def.name + " has no icon");
            foreach (BuffDef buff in new[] { EnforcerAssets.RetaliationBuff, EnforcerAssets.RevitalizingBuff, EnforcerAssets.WardActiveBuff,
                         EnforcerAssets.BulwarkRageBuff, EnforcerAssets.RageBuff, EnforcerAssets.HardeningBuff, EnforcerAssets.BigManHardeningBuff,
                         EnforcerAssets.LaserChargeBuff, EnforcerAssets.BreacherShotBuff })
                Assert.True(buff.iconSprite, buff.name + " has no icon");

            // Only the first variant of the passive family is checked, and it must list the
            // hardening keyword token.
            SkillDef bigMan = Game.EnforcerFamilies["passive"].variants[0].skillDef;
            Assert.Contains("ENFORCERALTS_KEYWORD_BIGMAN_HARDENING", bigMan.keywordTokens);
        }

        [Fact]
        public void RageIconIsARedTintedCopyOfTheGameIcon()
        {
            Color pixel = EnforcerAssets.RageBuff.iconSprite.texture.GetPixel(0, 0);
            Color source = Assets.Find<Sprite>("RoR2/Base/TeamWarCry/texTeamWarCryIcon.png").texture.GetPixel(0, 0);
            // Only pixel (0,0) is compared, to 3 decimals: a source of (0.9, 0.8, 0.4) must yield
            // (1.0 after clamping 1.035, 0.2, 0.08).
            Assert.Equal(Mathf.Clamp01(source.r * 1.15f), pixel.r, 3);
            Assert.Equal(source.g * 0.25f, pixel.g, 3);
            Assert.Equal(source.b * 0.2f, pixel.b, 3);
        }
    }
}
