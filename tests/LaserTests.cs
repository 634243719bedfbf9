/*
 * Tests the Focus Laser primary. A burst spends three rounds, and each round builds charge that
 * adds to the damage of the rounds after it. Full charge heals on every eighth round. Charge holds
 * for a second and then decays. In the shield stance the primary becomes a smash with two charges
 * that do not refill.
 */
using EnforcerAlts.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class LaserTests : GameTest
    {
        private LaserChargeController Charge => Player.GetComponent<LaserChargeController>();

        [Fact]
        public void ABurstSpendsThreeAmmoDamagesAndBuildsCharge()
        {
            Do("loadout primary ENFORCERALTS_FOCUS_LASER_NAME", "spawn", "enemy a 0 0 8 5000", "aim 0 1 8", "press primary", "wait 0.2");
            // The laser starts with 100 rounds, and one burst spends three.
            Assert.Equal(97, Player.skillLocator.primary.stock);
            // Three rounds of 35%, each at the charge built by the rounds before it.
            float round = Player.damage * 0.35f;
            // Each round adds 0.4 stacks and raises the next round's damage by 2%. So the three
            // rounds deal 1.00, 1.02 and 1.04 times 35% of the player's damage.
            Assert.Equal(5000f - round * (1f + 1.02f + 1.04f), Enemy("a").healthComponent.health, 2);
            Assert.Equal(1.2f, Charge.stacks, 3);
            Assert.Equal(1, Player.GetBuffCount(Core.EnforcerAssets.LaserChargeBuff));
            Do("wait 0.3");
            Assert.Equal(100, Player.skillLocator.primary.stock); // 3 back per 0.24 s
        }

        [Fact]
        public void FullChargeHealsOnEveryEighthRound()
        {
            // Enemy b, behind the player, hits it first so a heal can show.
            Do("loadout primary ENFORCERALTS_FOCUS_LASER_NAME", "spawn", "enemy a 0 0 8 5000", "enemy b 0 0 -4", "aim 0 1 8", "hit b 50");
            float hurt = Player.healthComponent.health;
            Do("hold primary 0.8");
            Assert.Equal(hurt, Player.healthComponent.health); // not charged yet: no heal

            // Setting the stacks to 20 stands for full charge without building it round by round.
            Charge.stacks = 20f;
            Do("hold primary 1.2", "wait 0.3");
            // Between 8 and 15 rounds at full charge: one heal of 2% max health.
            Assert.Equal(hurt + Player.maxHealth * 0.02f, Player.healthComponent.health, 2);
        }

        [Fact]
        public void ChargeHoldsOneSecondThenDecaysOverThree()
        {
            Do("loadout primary ENFORCERALTS_FOCUS_LASER_NAME", "spawn", "enemy a 0 0 8 5000", "aim 0 1 8", "press primary", "wait 0.2");
            Assert.Equal(1.2f, Charge.stacks, 3);
            Do("wait 0.7");
            Assert.Equal(1.2f, Charge.stacks, 3);
            Do("wait 1.5");
            // The charge stays at 1.2 for about a second after the last round. Then it falls over
            // three seconds, so at 2.4 s it is between 0.5 and 0.8.
            Assert.InRange(Charge.stacks, 0.5f, 0.8f);
            Do("wait 2");
            Assert.Equal(0f, Charge.stacks);
            Assert.Equal(0, Player.GetBuffCount(Core.EnforcerAssets.LaserChargeBuff));
        }

        [Fact]
        public void SmashDamagesSlowsAndPushesInsideItsRadiusWithTwoChargesThatStaySpent()
        {
            // The secondary enters the shield stance, in which the primary is the smash. After 3.8
            // s, near (27 m) must be hit and far (40 m) must not.
            Do("loadout primary ENFORCERALTS_FOCUS_LASER_NAME", "spawn", "enemy near 0 0 27", "enemy far 0 0 40", "press secondary", "press primary", "wait 3.8");
            CharacterBody near = Enemy("near"), far = Enemy("far");
            // The smash deals ten times the player's damage to near's 480 health, then slows it
            // and pushes it past 28 m.
            Assert.Equal(480f - Player.damage * 10f, near.healthComponent.health, 2);
            Assert.True(near.HasBuff(RoR2Content.Buffs.Slow80));
            Assert.True(near.footPosition.z > 28f);
            Assert.Equal(480f, far.healthComponent.health);
            Assert.False(far.HasBuff(RoR2Content.Buffs.Slow80));
            Assert.Equal(1, Player.skillLocator.primary.stock);

            // After the second smash, even 14 s of waiting brings no charge back.
            Do("wait 1", "press primary", "wait 4", "wait 10");
            Assert.Equal(0, Player.skillLocator.primary.stock);
        }
    }
}
