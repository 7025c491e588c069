// Stand-in for BepInEx's Paths: the folders of the game and of BepInEx, laid out under a root the host program chooses.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths() => SetRoot(Directory.GetCurrentDirectory());

        // Lays out <gameRoot>/BepInEx/config and <gameRoot>/BepInEx/plugins as BepInEx does.
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
