using LethalRPG.Example;
using Xunit;

namespace LethalRPG.Tests
{
    public class TerminalTests
    {
        [Fact]
        public void RpgShowsTheBodyPage()
        {
            Game.Host();
            var screen = Lobby.Type("rpg");
            Assert.StartsWith("UPGRADES - BODY (1/4)", screen);
            Assert.Contains("* Stamina      Lv 0/5  $50", screen);
        }
    }
}
