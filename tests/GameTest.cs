using System.IO;
using EnforcerAlts.Example;
using RoR2;
using Xunit;

namespace EnforcerAlts.Tests
{
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection { }

    /// <summary>
    /// The plug-in keeps its state in statics and static hooks, so it is loaded once per test
    /// process, as the host loads it; each test starts on a new, empty stage.
    /// </summary>
    [Collection("Game")]
    public abstract class GameTest
    {
        public static readonly string WorkingDirectory = Path.Combine(Path.GetTempPath(), "EnforcerAltsTests");
        protected readonly CommandRunner Run;

        protected GameTest()
        {
            if (!Host.Plugin)
            {
                if (Directory.Exists(WorkingDirectory)) Directory.Delete(WorkingDirectory, true);
                Host.Load(WorkingDirectory);
            }
            Run = new CommandRunner(TextWriter.Null);
        }

        protected CharacterBody Player => Run.Player;

        protected void Do(params string[] commands)
        {
            foreach (string command in commands) Run.Execute(command);
        }

        protected CharacterBody Enemy(string name) => Run.Stage.Enemies[name];
    }
}
