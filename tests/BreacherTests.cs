/*
 * Tests the Breacher primary. A volley whose six pellets all hit one enemy readies the Breacher
 * Shot buff. The next press spends the buff and fires ten pellets. That shot readies a new buff
 * only if all ten land, and a shot aimed away spends it and readies nothing.
 */
using EnforcerAlts.Core;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class BreacherTests : GameTest
    {
        private bool BreacherShotReady => Player.HasBuff(EnforcerAssets.BreacherShotBuff);

        [Fact]
        public void AllPelletsOnAnEnemyReadyABreacherShotThatFiresTenPellets()
        {
            Do("loadout primary ENFORCERALTS_BREACHER_NAME", "spawn", "enemy target 0 0 5", "aim 0 1 5", "press primary");
            var health = Enemy("target").healthComponent;
            // Each pellet deals 60% of the player's damage. The first volley takes 6 pellets off
            // the enemy's 480 health, and the Breacher Shot takes 10 more, for 16.
            float pellet = Player.damage * 0.6f;
            Assert.Equal(480f - 6 * pellet, health.health, 2);
            Assert.True(BreacherShotReady);
            Assert.Equal(7, Player.skillLocator.primary.stock);

            Do("wait 0.5", "press primary");
            Assert.Equal(480f - 16 * pellet, health.health, 2);
            Assert.True(BreacherShotReady); // all ten hit, so another is ready

            // Aiming 50 up and behind the player means no pellet can hit, so the health stays at
            // the 16-pellet value.
            Do("wait 0.5", "aim 0 50 -5", "press primary");
            Assert.Equal(480f - 16 * pellet, health.health, 2);
            Assert.False(BreacherShotReady); // fired into the sky: consumed, none readied
        }

        [Fact]
        public void OnePelletMissingReadiesNothing()
        {
            // 30 health: the fifth pellet kills, so the sixth flies on and misses.
            Do("loadout primary ENFORCERALTS_BREACHER_NAME", "spawn", "enemy target 0 0 5 30", "aim 0 1 5", "press primary");
            Assert.False(Enemy("target").healthComponent.alive);
            Assert.False(BreacherShotReady);
        }
    }
}
