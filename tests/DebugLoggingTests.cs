/*
 * Checks that the shot log lines reach the logger only while the DebugLogging setting is on. The
 * test listens to every logged line during two volleys, one with the setting off and one with it
 * on.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using EnforcerAlts.Core;
using Xunit;

namespace EnforcerAlts.Tests
{
    public class DebugLoggingTests : GameTest
    {
        [Fact]
        public void ShotLogLinesAppearOnlyWithDebugLogging()
        {
            var lines = new List<string>();
            void Collect(string line) => lines.Add(line);
            // LineLogged is a static event, so the finally block must unhook the handler and
            // switch the setting back off. Otherwise later tests would keep sending lines into
            // this list.
            ManualLogSource.LineLogged += Collect;
            try
            {
                Do("loadout primary ENFORCERALTS_BREACHER_NAME", "spawn", "enemy a 0 0 5", "aim 0 1 5", "press primary");
                Assert.Empty(lines);

                Config.DebugLogging.Value = true;
                Do("wait 0.5", "press primary");
                Assert.Contains(lines, l => l.Contains("Pellet hit 10/10 on a"));
                Assert.Contains(lines, l => l.Contains("BreacherShot fired: pellets=10 breacherShot=True"));
            }
            finally
            {
                Config.DebugLogging.Value = false;
                ManualLogSource.LineLogged -= Collect;
            }
        }
    }
}
