using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // The workshop jobs beyond the first lesson, as a player does them in town. One game run: a new
    // Keeper steps inside, walks 2 m north and accepts Marta's (-4,0,6) "The Butcher's Scale", walks
    // back and over to the restoration bench (6,0,0) as WorkshopTests does, finishes learning it
    // (the practice part is fitted with the gamepad: D-pad to the part, A, D-pad to its outline, A),
    // mends the scale under Quest repairs, then crafts the lantern hook under Recipes (marks clicked in
    // order; the temper slider is raised to 40 with the gamepad's "+" button), walks on to the lapidary
    // bench, learns it and attunes a raw moonshard, and opens the bag.
    [Collection("Game")]
    public class CraftTests
    {
        static readonly Lazy<GameRun> Workshop = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("craft" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script(), 400));

        const string Occult = "object-ef3a4bc1-e4f6-422c-abd0-a16982a8c0b8";
        const string NextBench = "press E 0.47\nwait 0.2\npress S 0.57\nwait 0.2\npress Q 0.47\nwait 0.5\n";

        static string Pad(string button, int times, string wait = "0.2")
        {
            string steps = "";
            for (int i = 0; i < times; i++) steps += "pad " + button + "\nwait " + wait + "\n";
            return steps;
        }

        static string Script() =>
            GameRun.NewJosiah +
            "click Settings\nwait 1\nclick Camera\nwait 1\nclick Off · Automatically follow\nwait 1\nclick Done\nwait 1\n" +
            // Marta is in talking reach from (0,0,2).
            "press W 0.4\nwait 0.5\nclickobject Marta [butcher-marta]\nwait 3\nprint\n" +
            "click The Butcher's Scale\nwait 1\nclick Accept quest\nwait 3\nprint\n" +
            // Back to (0,0,0), then WorkshopTests' walk into the restoration bench's gap.
            "press S 0.4\nwait 0.2\npress E 0.66\nwait 0.2\npress W 0.3\nwait 0.2\npress D 1.35\nwait 0.2\npress Q 0.47\nwait 0.5\n" +
            "clickobject Restoration Workbench\nwait 2\nclick Begin practice\nwait 3\n" +
            // Controls in pad order: the Spout part, Learn later, ×; once the part is chosen its outline comes first.
            Pad("DpadUp", 2, "0.3") + "pad South\nwait 0.3\npad DpadUp\nwait 0.3\npad South\nwait 0.5\nprint\n" +
            "click Complete learning & open workbench\nwait 3\nprint\n" +
            // Quest repairs: tabs, the job, outlines (Frame, Catch plate), shelf parts (Catch plate, Frame).
            "pad DpadUp\nwait 0.3\n" + Pad("DpadDown", 4) + "pad South\nwait 0.3\npad DpadUp\nwait 0.2\npad South\nwait 0.3\n" +
            Pad("DpadDown", 4) + "pad South\nwait 0.3\npad DpadUp\nwait 0.2\npad South\nwait 0.5\nprint\n" +
            "click Finish repair\nwait 3\nprint\n" +
            "click Recipes\nwait 1\nclick Begin crafting\nwait 3\nprint\n" +
            "click 1. First bend\nwait 0.5\nclick 2. Second bend\nwait 0.5\nclick 3. Hook tip\nwait 0.5\nclick Complete stage\nwait 3\n" +
            // Tabs, the recipe, then the slider's − and + (shown in controller mode); 20 presses take 20 to 40.
            Pad("DpadUp", 4) + Pad("DpadDown", 5) + Pad("South", 20, "0.15") + "print\n" +
            "pad DpadDown\nwait 0.3\npad South\nwait 3\nprint\n" +
            // Three benches on to the lapidary (occult) bench: learn it, then attune a raw moonshard.
            "click ×\nwait 1\n" + NextBench + NextBench + NextBench + "clickobject " + Occult + "\nwait 2\nclick Begin practice\nwait 3\n" +
            Pad("DpadUp", 2, "0.3") + "pad South\nwait 0.3\npad DpadUp\nwait 0.3\npad South\nwait 0.5\n" +
            "click Complete learning & open workbench\nwait 3\nprint\n" +
            // Moon shards: seven tabs, then the cradle; once loaded, the four natures, − and +. 33 presses take 22 to 55.
            Pad("DpadUp", 8) + Pad("DpadDown", 7) + "pad South\nwait 0.5\n" + Pad("DpadUp", 8) + Pad("DpadDown", 12) +
            Pad("South", 33, "0.15") + "wait 0.5\nprint\npad DpadDown\nwait 0.3\npad South\nwait 3\nprint\n" +
            "click ×\nwait 1\npress B\nwait 2\npad North\nwait 0.5\n" + Pad("DpadRight", 4, "0.3") + "print\n" +
            "pad East\nwait 1\nclick Settings\nclick Quit\nwait 4\nclick Quit Game\n";

        static string Screen(int index)
        {
            GameRun run = Workshop.Value;
            // The pad's pointer mode (ControllerPointer) calls Windows' user32, which Mono on Linux has not:
            // its exceptions are the only ones.
            Assert.Equal(Regex.Matches(run.Errors, "^Exception: ", RegexOptions.Multiline).Count,
                Regex.Matches(run.Errors, "^Exception: System.EntryPointNotFoundException: GetForegroundWindow", RegexOptions.Multiline).Count);
            Assert.Equal(0, run.ExitCode);
            return run.Screens[index];
        }

        [Fact]
        public void FinishingThePracticeLearnsTheBenchAndOpensIt()
        {
            Assert.Contains("[label] Everything fits. Ready to finish.", Screen(2));
            Assert.Contains("[button] Complete learning & open workbench", Screen(2));
            Assert.Contains("[label] Josiah · Learned · Craft level 1", Screen(3));
            Assert.Contains("[button] Recipes", Screen(3));
            Assert.DoesNotContain("Learn this Workbench", Screen(3));
        }

        [Fact]
        public void MendsTheButchersScaleAtTheRestorationBench()
        {
            Assert.Contains("[label] Mend the butcher's scale", Screen(1));
            Assert.Contains("[button] Mend the butcher's scale / Ready to repair", Screen(3));
            Assert.Contains("[label] 2 / 2 parts fitted", Screen(4));
            Assert.Contains("[label] No current repairs at this bench.", Screen(5));
            Assert.Contains("[label] Bring the scale back to Marta", Screen(5));
        }

        [Fact]
        public void CraftsTheLanternHookThroughItsStages()
        {
            Assert.Contains("[label] Bend the iron", Screen(6));
            Assert.Contains("[label] Scrap: 2 / 1 · Enough", Screen(6));
            Assert.Contains("[label] 40 · Target range: 40–60 · In range", Screen(7));
            // The last stage used the ingredients and closed the job: the recipe can begin again.
            Assert.Contains("[label] Scrap: 1 / 1 · Enough", Screen(8));
            Assert.Contains("[label] Wood: 1 / 1 · Enough", Screen(8));
            Assert.Contains("[button] Begin crafting", Screen(8));
            // The bag, in controller mode, names the fifth item (after wood, scrap, pelt and fiber).
            Assert.Contains("[label] Inventory\n", Screen(12));
            Assert.Contains("[label] D-pad: select   B: close\n[label] Lantern hook\n", Screen(12));
        }
    

        [Fact]
        public void AttunesARawMoonshardAtTheLapidaryBench()
        {
            Assert.Contains("[label] Josiah · Learned · Craft level 1", Screen(9));
            Assert.Contains("[label] 2 raw moonshards", Screen(9));
            Assert.Contains("[label] The rings are aligned. Seal this attunement when ready.", Screen(10));
            Assert.Contains("[label] Shard attuned. Open Socketing to choose an empty armor socket.", Screen(11));
            Assert.Contains("[label] 1 Warden ready. Open Socketing to set it, or place another raw shard.", Screen(11));
            Assert.Contains("[label] In your bag: 1 raw shards · 45 coins", Screen(11));
        }
    }
}
