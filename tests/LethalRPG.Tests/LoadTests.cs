using Xunit;

namespace LethalRPG.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsAndLogsItsVersion()
        {
            Game.Load();
            Assert.Contains("[Info   :LethalRPG] LethalRPG 0.10.0+9a70785 loaded\n", Game.Console.Replace("\r", ""));
        }
    }
}
