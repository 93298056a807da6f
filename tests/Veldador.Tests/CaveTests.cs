using System;
using Xunit;

namespace Veldador.Tests
{
    // The Cinder Hollows expedition as a new Keeper takes it in Veldador Commons, the shared town whose
    // presence brings the cave's bosses: he accepts Ashton's notice (-24,0,14), walks into the cave entrance
    // (-20,0,20), arrives in the cave at (0,0,0), walks to Section 1 (0,0,20), fights the Cinder Warden
    // (0,0,24) until he falls and the section is recorded, walks back onto the cave's exit (0,0,-6) from its
    // side (his walk is done as the exit moves him) and returns to town at the entrance's return point
    // (-20,0,17); then takes the graveyard notice (-24,0,-20),
    // wounds Ashfang in his hollow (-40,0,-30) until he runs for the trees south of it, and is credited with
    // driving him off once he has escaped; after his rest Ashfang stands in his hollow again. One game run.
    [Collection("Game")]
    public class CaveTests
    {
        const string Script = GameRun.NewJosiah + @"walkto 0 -2
walkto -20 -2
walkto -20 12
walkto -23 12
clickobject Quest objective: Read Ashton
click Accept quest
see [label] Quest accepted.
walkto -20 12
walkto -20 20
see [label] The Cinder Hollows
print
walkto 0 22
clickobject Cinder Warden
where Cinder Warden
see [label] Boss defeated. The next passage is open.
print
walkto 4 0
walkto 0.8 -6
see [label] Veldador Commons
print
where Keeper
walkto -20 -2
walkto -20 -20
walkto -23 -20
clickobject Quest objective: Read the caretaker
click Accept quest
see [label] Drive Ashfang off
walkto -20 -23.5
walkto -34 -23.5
walkto -38 -28
see [label] Ashfang
print
see [label] Tracked quests (0/5)
print
where wolf [quest-ashfang-0]
seeobject wolf [quest-ashfang-0]
where wolf [quest-ashfang-0]
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Cave = new Lazy<GameRun>(() =>
            GameRun.Play(Enter("cave" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 1200));

        static string Enter(string user) => "type 1 " + user + "\ntype 2 secret\nclick Sign in\nclick Veldador Commons\nclick Choose town\n";

        static GameRun Run()
        {
            GameRun run = Cave.Value.Clean();
            return run;
        }

        [Fact]
        public void TheAcceptedExpeditionOpensTheCave()
        {
            Assert.Contains("[label] Defeat the Cinder Warden", Run().Screens[0]);
            Assert.Contains("[label] Follow the lanterns. The return portal is in the final chamber.", Run().Screens[0]);
        }

        [Fact]
        public void TheCinderWardenStandsInTheCave() =>
            Assert.Contains("Cinder Warden at (0.00, 0.00, 24.00)", Run().Output);

        [Fact]
        public void TheFallenWardenRecordsTheSection()
        {
            Assert.Contains("[label] Boss defeated. The next passage is open.", Run().Screens[1]);
            Assert.Contains("[label] Tracked quests (0/5)", Run().Screens[1]);
        }

        [Fact]
        public void WoundedAshfangRunsForTheTreesAndTheKeeperIsCredited()
        {
            Assert.Contains("[label] Drive Ashfang off\n", Run().Screens[3]);
            Assert.Contains("[label] 90 / 100\n", Run().Screens[3]);
            Assert.Matches(@"wolf \[quest-ashfang-0\] hidden at \(-\d+\.\d\d, [\d.]+, -5\d\.\d\d\)", Run().Output);
            Assert.DoesNotContain("Drive Ashfang off", Run().Screens[4]);
            Assert.Contains("[label] 130 / 200\n", Run().Screens[4]);
        }

        // How far the first place printed as "NAME at (x, y, z)" lies from (x, 0, z) on the ground.
        static double Distance(string name, double x, double z)
        {
            float[] at = Run().At(name);
            return Math.Sqrt((at[0] - x) * (at[0] - x) + (at[2] - z) * (at[2] - z));
        }

        [Fact]
        public void AfterHisRestAshfangStandsInHisHollowAgain() => Assert.InRange(Distance("wolf [quest-ashfang-0]", -40, -30), 0, 4);

        [Fact]
        public void TheCaveExitReturnsTheKeeperToTown() => Assert.InRange(Distance("Keeper", -20, 17), 0, 2);
    }
}
