using System.IO;
using BepInEx;
using UnityEngine;

namespace EnforcerAlts.Example
{
    /// <summary>Loads the plug-in once, as BepInEx and the game do at start-up.</summary>
    public static class Host
    {
        public static EnforcerAltsPlugin Plugin { get; private set; }

        public static void Load(string workingDirectory)
        {
            if (Plugin) return;
            // BepInEx's folder and settings live under the working directory.
            Paths.BepInExRootPath = Path.Combine(workingDirectory, "BepInEx");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The game's assets exist before any plug-in loads.
            StandIn.Game.Boot();
            // The loader creates each plug-in on a kept GameObject, so its Awake runs.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<EnforcerAltsPlugin>();
            // The game's start-up: content packs, the skill catalog, the survivor catalog.
            StandIn.Game.LoadContent();
        }
    }
}
