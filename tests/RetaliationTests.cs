/*
 * Tests the Retaliation passive. Hits, and blocks in the shield stance, build stacks that cut the
 * damage taken. Leaving the stance with five or more stacks damages enemies and gives barrier. The
 * last test covers the default hardening passive, which cuts damage only while the shield is down.
 */
using EnforcerAlts.Core;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class RetaliationTests : GameTest
    {
        private int Stacks => Player.GetBuffCount(EnforcerAssets.RetaliationBuff);

        /// <summary>
        /// Both enemies have 5000 health, so the release damage can be read from what they lose.
        /// One stands 5 m in front and one 5 m behind.
        /// </summary>
        private void Spawn() => Do("loadout passive ENFORCERALTS_RETALIATION_NAME", "spawn", "enemy front 0 0 5 5000", "enemy back 0 0 -5 5000");

        private void Hits(string enemy, int count)
        {
            // Each hit deals 10. The 0.2 s gap keeps every hit outside the 0.1 s window in which
            // only one stack can be gained.
            for (int i = 0; i < count; i++) Do("hit " + enemy + " 10", "wait 0.2");
        }

        [Fact]
        public void HitsAndBlocksBuildStacksThatLeavingTheStanceReleases()
        {
            Spawn();
            Hits("front", 4);
            Assert.Equal(4, Stacks);
            float before = Player.healthComponent.health;
            Do("hit front 10");
            // Damage is cut by up to 15% at 25 stacks. With 4 stacks that is 2.4%, so 9.76 of the
            // 10 lands.
            Assert.Equal(10f * (1f - 0.15f * 4 / 25f), before - Player.healthComponent.health, 3);

            Do("wait 0.2", "press secondary");
            before = Player.healthComponent.health;
            Hits("front", 2);
            Assert.Equal(before, Player.healthComponent.health); // blocked
            // The hit just above makes 5 stacks, and each blocked hit adds two, giving 9.
            Assert.Equal(9, Stacks);

            Do("press secondary");
            Assert.Equal(0, Stacks);
            // Both enemies, front and behind, take 2 times the player's damage plus 0.75 times it
            // for each of the 4 stacks above five. The barrier is 0.5% of max health per stack.
            Assert.Equal(5000f - Player.damage * (2f + 4 * 0.75f), Enemy("front").healthComponent.health, 2);
            Assert.Equal(5000f - Player.damage * (2f + 4 * 0.75f), Enemy("back").healthComponent.health, 2);
            Assert.Equal(Player.maxHealth * 0.005f * 9, Player.healthComponent.barrier, 3);
        }

        [Fact]
        public void StackRules()
        {
            Spawn();
            Do("hit front 10", "hit front 10");
            Assert.Equal(1, Stacks); // one gain per 0.1 s
            Do("wait 0.2");
            Hits("front", 3);
            // 0.2 s plus 5.6 s since the last hit is still under the 6 s hold, so all 4 stacks
            // remain.
            Do("wait 5.6");
            Assert.Equal(4, Stacks);
            Do("wait 1");
            Assert.Equal(2, Stacks); // decaying 3 a second from 6 s after the last hit
            Do("wait 1");
            Assert.Equal(0, Stacks);

            Do("press secondary");
            // Fourteen blocked hits at two stacks each would give 28, but the count stops at 25.
            Hits("front", 14);
            Assert.Equal(25, Stacks); // capped
            Do("hit back 10");
            Assert.Equal(24, Stacks); // unblocked in the stance

            // "new" starts a fresh game, so the checks below begin with no stacks.
            Do("new");
            Spawn();
            Hits("front", 4);
            // Entering and leaving the stance with only 4 stacks.
            Do("press secondary", "press secondary");
            Assert.Equal(0, Stacks);
            Assert.Equal(0f, Player.healthComponent.barrier); // below 5 stacks: nothing released
            Assert.Equal(5000f, Enemy("front").healthComponent.health);

            // The loadout sets no passive here, so hits build nothing.
            Do("new", "spawn", "enemy front 0 0 5");
            Hits("front", 3);
            Assert.Equal(0, Stacks); // not without the passive
        }

        [Fact]
        public void BigManHardeningCutsDamageOnlyWhileTheShieldIsDown()
        {
            Do("spawn", "enemy back 0 0 -5", "wait 0.1");
            Assert.True(Player.HasBuff(EnforcerAssets.BigManHardeningBuff));
            float before = Player.healthComponent.health;
            Do("hit back 100");
            // With the shield down, the hardening cuts 10%, so a 100-damage hit takes 90.
            Assert.Equal(90f, before - Player.healthComponent.health, 3);

            // Raising the shield removes the hardening, and a 10-damage hit lands in full.
            Do("press secondary");
            Assert.False(Player.HasBuff(EnforcerAssets.BigManHardeningBuff));
            before = Player.healthComponent.health;
            Do("hit back 10");
            Assert.Equal(10f, before - Player.healthComponent.health, 3);
        }
    }
}
