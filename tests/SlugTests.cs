/*
 * Drives scripted play through the shared game fixture to check the breacher slug reached through
 * the secondary stance. The tests cover piercing damage growth, passing through allies, the
 * hitscan used without a projectile prefab, the crit on the last round and the ammo restored when
 * the stance swaps back. Damage is checked against the 480 starting health the tests expect of
 * each spawned enemy.
 */
using System.Linq;
using EnforcerAlts.Core;
using EnforcerAlts.States;
using UnityEngine;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class SlugTests : GameTest
    {
        [Fact]
        public void SlugPiercesEnemiesGrowingEachHitAndEnds()
        {
            Do("loadout primary ENFORCERALTS_BREACHER_NAME", "spawn", "enemy a 0 0 5", "enemy b 0 0 9", "aim 0 1 20", "press secondary");
            // The stance swaps the primary slot's def for the slug def with a three-round stock.
            Assert.Equal(EnforcerAssets.BreacherSlugDef, Player.skillLocator.primary.skillDef);
            Assert.Equal(3, Player.skillLocator.primary.stock);

            Do("press primary", "wait 1");
            float slug = Player.damage * 6f;
            // The first enemy takes the base slug, 6 × damage, and the second takes 1.25 times
            // that; with damage 12 that is 72 then 90.
            Assert.Equal(480f - slug, Enemy("a").healthComponent.health, 2);
            Assert.Equal(480f - slug * 1.25f, Enemy("b").healthComponent.health, 2);
            Assert.NotEmpty(Object.FindObjectsOfType<SlugMarker>());

            // The markers that existed one second after the shot are all gone 2.5 seconds later.
            Do("wait 2.5");
            Assert.Empty(Object.FindObjectsOfType<SlugMarker>());
        }

        [Fact]
        public void SlugPassesThroughAlliesWithoutHarmingThem()
        {
            Do("loadout primary ENFORCERALTS_BREACHER_NAME", "spawn", "enemy ally 0 0 5", "enemy b 0 0 9", "aim 0 1 20", "press secondary");
            // The team is changed after spawning, so this target counts as the player's ally.
            Enemy("ally").teamComponent.teamIndex = Player.teamComponent.teamIndex;
            Do("press primary", "wait 1");
            Assert.Equal(480f, Enemy("ally").healthComponent.health, 2);
            // Passing the ally neither harms it nor raises the damage of the enemy behind it,
            // which takes the unscaled slug.
            Assert.Equal(480f - Player.damage * 6f, Enemy("b").healthComponent.health, 2);
        }

        [Fact]
        public void WithoutAProjectilePrefabTheSlugIsAPiercingHitscan()
        {
            GameObject prefab = EnforcerAssets.SlugProjectilePrefab;
            // The asset field is static and shared by every test, so the finally block restores it
            // even when the script throws.
            EnforcerAssets.SlugProjectilePrefab = null;
            try
            {
                // The shot has to be fired inside the try, while the prefab is still null.
                Do("loadout primary ENFORCERALTS_BREACHER_NAME", "spawn", "enemy a 0 0 5", "enemy b 0 0 9", "aim 0 1 9", "press secondary", "press primary");
            }
            finally
            {
                EnforcerAssets.SlugProjectilePrefab = prefab;
            }
            Assert.Equal(480f - Player.damage * 6f, Enemy("a").healthComponent.health, 2);
            // Both enemies take the same unscaled damage, so the hitscan does not grow per hit,
            // and it leaves no markers.
            Assert.Equal(480f - Player.damage * 6f, Enemy("b").healthComponent.health, 2);
            Assert.Empty(Object.FindObjectsOfType<SlugMarker>());
        }

        [Fact]
        public void LastRoundOfAFullMagazineCrits()
        {
            Do("loadout primary ENFORCERALTS_BREACHER_NAME", "spawn", "enemy a 0 0 5 2000", "aim 0 1 5", "press secondary");
            var health = Enemy("a").healthComponent;
            float slug = Player.damage * 6f;
            float[] lost = new float[3];
            for (int i = 0; i < 3; i++)
            {
                float before = health.health;
                Do("press primary", "wait 1.3");
                lost[i] = before - health.health;
            }
            // Each press is measured on its own and rounded to 2 decimals; with damage 12 the
            // losses must be 72, 72 and 144.
            Assert.Equal(new[] { slug, slug, slug * 2f }, lost.Select(l => (float)System.Math.Round(l, 2)).ToArray());
        }

        [Fact]
        public void StanceReloadsTheShotgunAndGivesTheLaserItsAmmoBack()
        {
            Do("loadout primary ENFORCERALTS_BREACHER_NAME", "spawn", "aim 0 1 5", "press primary", "wait 0.5", "press secondary");
            // After one shotgun round and one slug, leaving the stance must give back the shotgun
            // def with a full stock of 8.
            Do("press primary", "wait 1.3", "press secondary", "wait 0.3");
            Assert.Equal(EnforcerAssets.BreacherDef, Player.skillLocator.primary.skillDef);
            Assert.Equal(8, Player.skillLocator.primary.stock);

            Do("new", "loadout primary ENFORCERALTS_FOCUS_LASER_NAME", "spawn");
            // The laser is given an unusual stock of 40 with its recharge timer reset, so the
            // exact count must come back after the smash.
            Player.skillLocator.primary.stock = 40;
            Player.skillLocator.primary.rechargeStopwatch = 0f;
            Do("press secondary");
            Assert.Equal(EnforcerAssets.FocusLaserSmashDef, Player.skillLocator.primary.skillDef);
            // The smash def replaces the laser with a stock of 2.
            Assert.Equal(2, Player.skillLocator.primary.stock);
            Do("wait 2", "press secondary");
            Assert.Equal(EnforcerAssets.BreacherLaserDef, Player.skillLocator.primary.skillDef);
            // Leaving the stance restores the laser def and its 40 rounds.
            Assert.Equal(40, Player.skillLocator.primary.stock);
        }
    }
}
