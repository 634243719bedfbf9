/*
 * Tests loading. It checks that the settings file gets every section and default, that the content
 * pack registers its skills, buffs and states, and that description texts carry the configured
 * numbers. It also checks that values saved in a file win over the defaults when the config is
 * loaded again.
 */
using System.IO;
using System.Linq;
using EnforcerAlts.Core;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class LoadTests : GameTest
    {
        /// <summary>
        /// The path of the settings file written at load, used by the shared test setup.
        /// </summary>
        private static string ConfigPath => Path.Combine(WorkingDirectory, "BepInEx", "config", "com.Personal.EnforcerTweaks.cfg");

        [Fact]
        public void LoadWritesSettingsRegistersContentAndFormatsTexts()
        {
            string settings = File.ReadAllText(ConfigPath);
            foreach (string section in new[] { "General", "Retaliation", "Containment", "BulwarkRage", "Breacher", "FocusLaser", "BreacherShot", "Taunt" })
                Assert.Contains("[" + section + "]", settings);
            Assert.Contains("DebugLogging = false", settings);
            Assert.Contains("SlugDamage = 6", settings);
            Assert.Contains("RipcordTauntDuration = 6", settings);

            ContentPack pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "com.Personal.EnforcerTweaks");
            // These counts must change whenever a skill, buff or entity state is added to or
            // removed from the pack.
            Assert.Equal(7, pack.skillDefs.Length);
            Assert.Equal(9, pack.buffDefs.Length);
            Assert.Equal(10, pack.entityStateTypes.Length);

            Assert.Contains("600% damage", Language.GetString("ENFORCERALTS_BREACHER_SLUG_DESCRIPTION"));
        }

        [Fact]
        public void SavedValuesWinOverDefaultsOnTheNextLoad()
        {
            string other = Path.Combine(WorkingDirectory, "saved.cfg");
            // The file holds only SlugDamage. Init must keep the 9 and add the other settings at
            // their defaults, such as SlugLifetime = 3.
            File.WriteAllText(other, "[Breacher]\nSlugDamage = 9\n");
            try
            {
                Config.Init(other);
                Assert.Equal(9f, Config.SlugDamage.Value);
                Assert.Equal(3f, Config.SlugLifetime.Value);
                Assert.Contains("SlugLifetime = 3", File.ReadAllText(other));
            }
            finally
            {
                // Loading the normal file again sets the values back, so later tests see the
                // defaults, as the check after it shows.
                Config.Init(ConfigPath);
            }
            Assert.Equal(6f, Config.SlugDamage.Value);
        }
    }
}
