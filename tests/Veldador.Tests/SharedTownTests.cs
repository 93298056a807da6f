using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Veldador.Tests
{
    // Two accounts in Veldador Commons, the public shared town, at once. Ada steps inside (public-town-enter)
    // and walks to (18,0,20) facing +z; Bram waits at the town list until it counts her online, steps inside
    // and walks to (18,0,26), facing her. Each sees the other's nameplate and where the shared deer stands;
    // Bram tells Ada in the town chat, both quit (public-town-leave) and Bram's town list counts none online.
    [Collection("Game")]
    public class SharedTownTests
    {
        static string Enter(string user) => "type 1 " + user + "\ntype 2 secret\nclick Sign in\nclick Veldador Commons\n";

        static string Keeper(string name, string x, string z) => "click Choose town\nclick Create new character\nclick Male\ntype 1 " + name +
            "\nclick Create character\nclick " + name + "\nclick Step Inside\nsee HP 100 / 100\nwalkto 0 -2\nwalkto 18 -2\nwalkto " + x + " " + z + "\n";

        static readonly string Ada = "ada" + Guid.NewGuid().ToString("N").Substring(0, 8), Bram = "bram" + Guid.NewGuid().ToString("N").Substring(0, 8);

        static readonly Lazy<GameRun[]> Runs = new Lazy<GameRun[]>(() =>
        {
            var ada = Task.Run(() => GameRun.Play(Enter(Ada) + Keeper("Ada", "18", "20") + "see [label] Bram\nprint\nwhere deer [deer-meadow-0]\n" +
                "click Town chat\nsee " + Bram + ": I see Ada\nprint\npress Escape\nclick Settings\nclick Quit\nclick Quit Game\n", 400));
            var bram = Task.Run(() => GameRun.Play(Enter(Bram) + "click Refresh list until [label] 1 / 10 online\nprint\n" + Keeper("Bram", "18", "26") +
                "face 180\nsee [label] Ada\nprint\nwhere deer [deer-meadow-0]\nclick Town chat\ntype 1 I see Ada until [field 1] I see Ada\n" +
                "click Send until " + Bram + ": I see Ada\npress Escape\nclick Settings\nclick Quit\nclick Change town\n" +
                "click Refresh list until [label] 0 / 10 online\nprint\nclick Back to sign in\nclick Quit Game\n", 400));
            return new[] { ada.Result, bram.Result };
        });

        static GameRun Run(int which)
        {
            GameRun run = Runs.Value[which];
            Assert.DoesNotContain("Exception", run.Errors);
            Assert.DoesNotContain("Input step not possible", run.Errors);
            Assert.Equal(0, run.ExitCode);
            return run;
        }

        [Fact]
        public void TheCommonsCountsTheKeepersWhoEnteredUntilTheyLeave()
        {
            Assert.Contains("[label] 1 / 10 online", Run(1).Screens[0]);
            Assert.Contains("[label] 0 / 10 online", Run(1).Screens[2]);
            Assert.Contains("[label] Choose your server", Run(1).Screens[2]);
        }

        [Fact]
        public void EachKeeperSeesTheOthersNameplate()
        {
            Assert.Contains("[label] Bram", Run(0).Screens[0]);
            Assert.Contains("[label] Ada", Run(1).Screens[1]);
            Assert.Contains(Bram + ": I see Ada", Run(0).Screens[1]);
        }

        [Fact]
        public void BothSeeTheSameDeer()
        {
            float[][] deer = Enumerable.Range(0, 2).Select(i => Regex.Match(Run(i).Output, @"deer \[deer-meadow-0\] at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)"))
                .Select(m => new[] { float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) }).ToArray();
            Assert.InRange(Math.Abs(deer[0][0] - deer[1][0]) + Math.Abs(deer[0][1] - deer[1][1]), 0f, 3f);
        }
    }
}
