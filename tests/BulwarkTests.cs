/*
 * Tests the Bulwark rage utility. It gives enemies within a vertical cylinder the berserk buff and
 * -10 armor, and turns their AI onto the player. It also hardens and speeds the user for about 10
 * s. Its cooldown stays blocked while the rage lasts and is then cut by each hit the user takes
 * from a taunted enemy. A last test checks that the Ripcord taunt state and its description both
 * follow the 6 s setting.
 */
using EnforcerAlts.Components;
using EnforcerAlts.Core;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class BulwarkTests : GameTest
    {
        private GenericSkill Utility => Player.skillLocator.utility;

        [Fact]
        public void RageTauntsEnemiesInRangeAndHardensTheUser()
        {
            // Enemies a, b, c and up lie inside the cylinder. Far is 40 m away on the ground, and
            // high is 80 m overhead, so both must stay untouched.
            Do("loadout utility ENFORCERALTS_BULWARKRAGE_NAME", "spawn", "enemy a 0 0 5", "enemy b 10 0 0", "enemy c -20 0 5", "enemy far 0 0 40",
                "enemy up 0 70 5", "enemy high 0 80 5", "press utility");
            Do("wait 0.1");
            foreach (string name in new[] { "a", "b", "c", "up" })
            {
                CharacterBody enemy = Enemy(name);
                Assert.True(enemy.HasBuff(DLC4Content.Buffs.TearGasBerserk));
                Assert.Equal(-10f, enemy.armor);
                Assert.Equal(Player.gameObject, enemy.master.GetComponent<BaseAI>().currentEnemy.gameObject);
            }
            Assert.False(Enemy("far").HasBuff(DLC4Content.Buffs.TearGasBerserk));
            Assert.False(Enemy("high").HasBuff(DLC4Content.Buffs.TearGasBerserk)); // above the 75 m cylinder
            Assert.Equal(0f, Enemy("far").armor);

            Assert.True(Player.HasBuff(EnforcerAssets.RageBuff));
            Assert.True(Player.HasBuff(EnforcerAssets.HardeningBuff));
            // Four stacks, one for each of the four taunted enemies.
            Assert.Equal(4, Player.GetBuffCount(EnforcerAssets.BulwarkRageBuff));
            // Base move speed 7 and jump power 15, both raised by 60% during the rage.
            Assert.Equal(7f * 1.6f, Player.moveSpeed, 3);
            Assert.Equal(15f * 1.6f, Player.jumpPower, 3);
            Assert.NotNull(Player.GetComponentInChildren<BulwarkShieldVisual>());

            Do("hit a 100");
            // From 160 health, a 100-damage hit is cut by 10% plus 1.5% per stack (4 stacks take
            // off 6%), so 84 lands and 76 health remains.
            Assert.Equal(160f - 100f * (1f - 0.10f - 4 * 0.015f), Player.healthComponent.health, 2);

            // 10.2 s more puts the total past the rage's end, so the speed, buff and shield visual
            // are all gone.
            Do("wait 10.2");
            Assert.False(Player.HasBuff(EnforcerAssets.RageBuff));
            Assert.Equal(7f, Player.moveSpeed, 3);
            Assert.Null(Player.GetComponentInChildren<BulwarkShieldVisual>());
        }

        [Fact]
        public void CooldownWaitsForTheRageAndShortensFivePercentPerTauntedHitUpToHalf()
        {
            Do("loadout utility ENFORCERALTS_BULWARKRAGE_NAME", "spawn", "enemy a 0 0 5 5000", "enemy far 0 0 40", "press utility");
            // A hit from the untaunted far enemy is included to show it does not shorten the
            // cooldown.
            Do("hit far 1");
            for (int i = 0; i < 4; i++) Do("hit a 1");
            // At 9.8 s the rage still holds, so no stock has come back and the cooldown clock has
            // not started.
            Do("wait 9.8");
            Assert.Equal(0, Utility.stock);
            Assert.True(Utility.isCooldownBlocked);
            Do("wait 0.4");
            Assert.False(Utility.isCooldownBlocked);
            Assert.InRange(Utility.cooldownRemaining, 9.2f, 9.6f); // four taunted hits: 20% of 12 s; the far one does not count

            // Waiting out the first cooldown gives the skill back for a second use.
            Do("wait 10", "press utility");
            // Twelve taunted hits would cut 60%, but the cut stops at half, leaving about 6 s of
            // the 12 s.
            for (int i = 0; i < 12; i++) Do("hit a 1");
            Do("wait 10.2");
            Assert.InRange(Utility.cooldownRemaining, 5.6f, 6.0f); // capped at 50%
        }

        [Fact]
        public void RipcordTauntLastsTheConfiguredTime()
        {
            Do("loadout utility ENFORCER2_UTILITY_ALT_NAME", "spawn", "press utility");
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(Player.gameObject, "Weapon");
            // The taunt duration is read from the state on the "Weapon" machine. The waits around
            // 6 s check that the state leaves only after that time.
            Assert.Equal(6f, ((TauntState)weapon.state).tauntDuration);
            Do("wait 5.9");
            Assert.IsType<TauntState>(weapon.state);
            Do("wait 0.2");
            Assert.IsNotType<TauntState>(weapon.state);
            Assert.Contains("for <style=cIsDamage>6s</style>", Language.GetString("ENFORCER2_UTILITY_ALT_DESCRIPTION"));
        }
    }
}
