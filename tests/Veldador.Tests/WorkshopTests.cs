using System;
using Xunit;

namespace Veldador.Tests
{
    // The workshop benches as a player reaches them in town: a new Keeper steps inside, walks to each
    // bench (restoration (6,0,0), mechanical (6,0,3), electrical (6,0,6), the occult bench object at
    // (6,0,9); each is used from the gap north of it) and clicks it. One game run serves every test.
    [Collection("Game")]
    public class WorkshopTests
    {
        const string Occult = "object-ef3a4bc1-e4f6-422c-abd0-a16982a8c0b8";

        static readonly Lazy<GameRun> Benches = new Lazy<GameRun>(() => GameRun.Play(Script(), 180));

        static string Script()
        {
            string user = "bench" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return GameRun.SignIn(user) +
                GameRun.NewJosiah +
                // The view turns with the Keeper only when it follows behind; the script cannot drag to look.
                "click Settings\nwait 1\nclick Camera\nwait 1\nclick Off · Automatically follow\nwait 1\nclick Done\nwait 1\n" +
                // Strafe to x 3.5, walk to z 1.6, turn to face the benches (-z), strafe into the gap.
                "press E 0.66\nwait 0.2\npress W 0.3\nwait 0.2\npress D 1.35\nwait 0.2\npress Q 0.47\nwait 0.5\n" +
                "clickobject Restoration Workbench\nwait 2\nprint\n" +
                "click Begin practice\nwait 3\nprint\nclick Learn later\nwait 0.5\n" +
                NextBench() +
                // From the Tailoring gap the restoration bench is in sight but out of reach.
                "clickobject Restoration Workbench\nwait 1\nprint\n" +
                "clickobject Tailoring Workbench\nwait 2\nprint\nclick Learn later\nwait 0.5\n" +
                NextBench() + "clickobject Alchemy Workbench\nwait 2\nprint\nclick Learn later\nwait 0.5\n" +
                NextBench() + "clickobject " + Occult + "\nwait 2\nprint\nclick Learn later\nwait 0.5\n" +
                "click Settings\nclick Quit\nwait 4\nclick Quit Game\n";
        }

        // Facing -z: strafe out to x 3.5, back 3 m along the row, strafe into the next gap.
        static string NextBench() => "press E 0.47\nwait 0.2\npress S 0.57\nwait 0.2\npress Q 0.47\nwait 0.5\n";

        // The request book (-6,0,0): strafe west against the book, step back until it stands in front, take its request.
        static readonly Lazy<GameRun> Book = new Lazy<GameRun>(() => GameRun.Play(
            GameRun.SignIn("book" + Guid.NewGuid().ToString("N").Substring(0, 8)) +
            GameRun.NewJosiah +
            "press Q 1.5\npress S 0.3\nwait 1\nclickobject commission-book\nwait 3\nprint\n" +
            "click The Mill's Hook\nwait 2\nclick Accept request\nwait 3\nprint\n" +
            "press Escape\nwait 1\nclick Settings\nclick Quit\nwait 4\nclick Quit Game\n", 120));

        static GameRun Run(Lazy<GameRun> which = null)
        {
            GameRun run = (which ?? Benches).Value;
            Assert.DoesNotContain("Exception", run.Errors);
            Assert.Equal(0, run.ExitCode);
            return run;
        }

        [Fact]
        public void ClickingABenchAtHandOpensItsWorkbench()
        {
            GameRun run = Run();
            foreach (string bench in new[] { "Restoration", "Tailoring", "Alchemy", "Lapidary" })
            {
                Assert.Contains("[label] Josiah · " + bench + "\n", run.Output);
                Assert.Contains("[label] " + bench + " · Know your tools\n", run.Output);
            }
            Assert.Contains("[label] Learn this Workbench", run.Output);
        }

        [Fact]
        public void ABenchOutOfReachAsksTheKeeperToMoveCloser()
        {
            GameRun run = Run();
            Assert.Contains("[label] Move closer to Restoration Workbench, then click it.", run.Output);
        }

        [Fact]
        public void BeginningPracticeSavesTheLessonAndShowsThePracticeBoard()
        {
            GameRun run = Run();
            int practice = run.Output.IndexOf("[label] Restoration · Practice\n", StringComparison.Ordinal);
            Assert.True(practice > 0, "The restoration bench never reached its practice step.");
            int start = run.Output.LastIndexOf("--- screen ---", practice, StringComparison.Ordinal);
            string screen = run.Output.Substring(start, run.Output.IndexOf("--- end ---", practice, StringComparison.Ordinal) - start);
            Assert.Contains("[label] ✓ Tools inspected     02 · Practice     03 · Learned", screen);
            Assert.Contains("[label] Progress saved.", screen);
            Assert.Contains("[label] Spout", screen);
        }

        [Fact]
        public void TheRequestBookOffersItsRequestAndTakesIt()
        {
            GameRun run = Run(Book);
            Assert.Contains("[label] Workshop Requests\n[label] Choose a workshop request from the book.\n[button] Accept All (1)\n" +
                "[button] The Mill's Hook / Available", run.Screens[0]);
            Assert.Contains("[label] Tracked quests (1/5)", run.Screens[1]);
            Assert.Contains("[label] Mend the mill's hook\n", run.Screens[1]);
            Assert.Contains("[label] No requests available right now.", run.Screens[1]);
        }
    }
}
