/*
 * Tests the Containment special. Its slam stuns enemies close by, and the field it opens weakens
 * enemies inside it and gives players the ward buff. While the field is up, hitting an enemy
 * builds Revitalizing stacks that heal the player when they run out. A last test checks the deploy
 * state, which throws a node that opens the field where it lands.
 */
using System.Linq;
using EnforcerAlts.Core;
using EnforcerAlts.States;
using RoR2;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class ContainmentTests : GameTest
    {
        /// <summary>
        /// An enemy counts as stunned when any of its state machines is in StunState.
        /// </summary>
        private static bool Stunned(CharacterBody body) =>
            body.GetComponents<EntityStateMachine>().Any(m => m.state is EntityStates.StunState);

        [Fact]
        public void SlamStunsNearbyEnemiesAndTheFieldWeakensEnemiesAndWardsThePlayer()
        {
            // The near enemy at 3 m is in reach of the slam. The far one at 12 m is only inside
            // the field, and the outside one at 30 m is beyond both.
            Do("loadout special ENFORCERALTS_CONTAINMENT_NAME", "spawn", "enemy near 0 0 3", "enemy far 0 0 12", "enemy outside 0 0 30", "press special", "wait 1");
            Assert.True(Stunned(Enemy("near")));
            Assert.False(Stunned(Enemy("far")));
            Assert.True(Enemy("near").HasBuff(RoR2Content.Buffs.Weak));
            Assert.True(Enemy("far").HasBuff(RoR2Content.Buffs.Weak));
            Assert.False(Enemy("outside").HasBuff(RoR2Content.Buffs.Weak));
            Assert.True(Player.HasBuff(EnforcerAssets.WardActiveBuff));
            Assert.Single(ContainmentFieldController.active);

            // The field works for 10 s and 2.5 s of linger, then goes; the players inside keep the ward 2.5 s more.
            Do("wait 11");
            Assert.False(Stunned(Enemy("near")));
            Assert.Single(ContainmentFieldController.active);
            // The field goes between 12 s and 14 s after the press. The ward on the player
            // outlasts it.
            Do("wait 2");
            Assert.Empty(ContainmentFieldController.active);
            Assert.True(Player.HasBuff(EnforcerAssets.WardActiveBuff));
            Do("wait 2.5");
            Assert.False(Player.HasBuff(EnforcerAssets.WardActiveBuff));
        }

        [Fact]
        public void RevitalizingStacksOncePerCooldownUpToThreeAndHealsAtTheEnd()
        {
            // The enemy hit of 50 hurts the player first, so a heal can show. The 5000-health
            // enemy survives every volley, and the 1.2 s wait lets the field open before firing.
            Do("loadout special ENFORCERALTS_CONTAINMENT_NAME", "loadout primary ENFORCERALTS_BREACHER_NAME", "spawn",
                "enemy a 0 0 4 5000", "hit a 50", "press special", "wait 1.2", "aim 0 1 4");
            float hurt = Player.healthComponent.health;
            Do("press primary");
            Assert.Equal(1, Player.GetBuffCount(EnforcerAssets.RevitalizingBuff)); // six pellets, one stack
            // Three more volleys, 0.4 s apart, bring the stacks to the cap of three.
            Do("wait 0.4", "press primary", "wait 0.4", "press primary", "wait 0.4", "press primary");
            Assert.Equal(3, Player.GetBuffCount(EnforcerAssets.RevitalizingBuff));
            // Health does not change while the stacks are held; the heal comes only when they
            // lapse.
            Assert.Equal(hurt, Player.healthComponent.health);
            Do("wait 0.4");
            Assert.Equal(0, Player.GetBuffCount(EnforcerAssets.RevitalizingBuff));
            // After the last stack lapses, one heal adds 6% of max health.
            Assert.Equal(hurt + Player.maxHealth * 0.06f, Player.healthComponent.health, 2);
        }

        [Fact]
        public void DeployThrowsANodeThatOpensTheFieldWhereItLands()
        {
            // The deploy state is entered directly on the Weapon machine, aimed at an enemy 20 m
            // ahead.
            Do("spawn", "enemy a 0 0 20", "aim 0 0 20", "state Weapon ContainmentDeploy");
            Assert.Empty(ContainmentFieldController.active);
            Do("wait 1.5");
            ContainmentFieldController field = Assert.Single(ContainmentFieldController.active);
            // The field opens close to where the node was aimed, and the node is gone once the
            // field exists.
            Assert.InRange(field.transform.position.z, 17f, 21f);
            Assert.True(Enemy("a").HasBuff(RoR2Content.Buffs.Weak));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ContainmentNode>());
        }
    }
}
