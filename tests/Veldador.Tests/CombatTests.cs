using System;
using Xunit;

namespace Veldador.Tests
{
    // Wildlife combat as a player meets it in town. One game run: a new Keeper walks round the start
    // area to Ashfang's hollow (-40,0,-30), fights the wolf until he falls (Ashfang is too strong for a
    // new Keeper) and rises again beside the resurrection stone (3,0,-3).
    [Collection("Game")]
    public class CombatTests
    {
        const string Script = GameRun.NewJosiah + @"walkto 0 -2
walkto -20 -2
walkto -20 -23.5
walkto -34 -23.5
walkto -38 -28
see [label] -10
print
see [label] YOU MISSED
print
see [label] HP 0 / 100
see [label] HP 100 / 100
see [text] 1
print
where Keeper
wait 5
press Escape
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Run = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("fight" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 1200));

        static string Screen(int index)
        {
            GameRun run = Run.Value;
            Assert.DoesNotContain("Exception", run.Errors);
            Assert.Equal(0, run.ExitCode);
            return run.Screens[index];
        }

        [Fact]
        public void StrikesShowTheirDamageAndMisses()
        {
            Assert.Contains("[label] -10\n", Screen(0));
            Assert.Contains("[label] YOU MISSED\n", Screen(1));
        }

        [Fact]
        public void TheFallenKeeperRisesAtTheStoneWhichCountsIt()
        {
            Assert.Contains("[label] HP 100 / 100\n", Screen(2));
            Assert.Contains("[text] 1\n", Screen(2));
            Assert.Contains("Keeper at (0.00, 0.00, 0.00)", Run.Value.Output);
        }
    }
}
