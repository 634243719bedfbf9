using System;
using System.IO;
using BepInEx.Logging;

namespace EnforcerAlts.Example
{
    public static class Program
    {
        /// <summary>Reads commands from the file named as the argument, or else from standard input.</summary>
        public static int Main(string[] args)
        {
            ManualLogSource.LineLogged += Console.WriteLine;
            Host.Load(Directory.GetCurrentDirectory());
            var runner = new CommandRunner(Console.Out);
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null) runner.Execute(line);
            return 0;
        }
    }
}
