using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // The workshop jobs beyond the first lesson, as a player does them in town. One game run: a new
    // Keeper steps inside, walks to (-2,0,2) and accepts Marta's (-4,0,6) "The Butcher's Scale", walks
    // over to the restoration bench (6,0,0) as WorkshopTests does, finishes learning it
    // (the practice part is fitted with the gamepad: D-pad to the part, A, D-pad to its outline, A),
    // mends the scale under Quest repairs, then crafts the lantern hook under Recipes (marks clicked in
    // order; the temper slider is raised to 40 with the gamepad's "+" button), walks on to the lapidary
    // bench, learns it and attunes a raw moonshard, opens the bag and applies a boots moonshard, then buys a dog harness
    // at the shelf, puts it on Slinky (who is then leashed to his hand, until Show leash is turned off), sets the Warden
    // in it and makes Moondust of the other moonshard; then fetches a deer's hide from the
    // deer meadow (30,0,30) and, back at the restoration bench, cures both pelts, makes the formal hat and the belt.
    [Collection("Game")]
    public class CraftTests
    {
        static readonly Lazy<GameRun> Workshop = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("craft" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script(), 1200));

        const string Occult = "object-ef3a4bc1-e4f6-422c-abd0-a16982a8c0b8";

        internal static string Pad(string button, int times, string wait = "0.2")
        {
            string steps = "";
            for (int i = 0; i < times; i++) steps += "pad " + button + "\nwait " + wait + "\n";
            return steps;
        }

        static string Script() =>
            GameRun.NewJosiah +
            "click Settings\nclick Camera\nclick Off · Automatically follow\nclick Done\n" +
            // Marta is in talking reach from (-2,0,2).
            "walkto -2 2\n" + NpcTests.Marta("[button] The Butcher's Scale") +
            "click The Butcher's Scale\nclick Accept quest\nsee [label] Mend the butcher's scale\nsee [label] Tracked quests (1/5)\nprint\n" +
            // WorkshopTests' walk into the restoration bench's gap.
            "walkto 3.5 1.5\nface 180\nwalkto 6 1.5\n" +
            "clickobject Restoration Workbench\nclick Begin practice\nsee [label] ✓ Tools inspected\n" +
            // Controls in pad order: the Spout part, Learn later, ×; once the part is chosen its outline comes first.
            Pad("DpadUp", 2, "0.3") + "pad South\nwait 0.3\npad DpadUp\nwait 0.3\npad South\nsee [label] Everything fits. Ready to finish.\nprint\n" +
            "click Complete learning & open workbench\nsee [label] Josiah · Learned · Craft level 1\nsee [button] Mend the butcher's scale / Ready to repair\nprint\n" +
            // Quest repairs: tabs, the job, outlines (Frame, Catch plate), shelf parts (Catch plate, Frame).
            "pad DpadUp\nwait 0.3\n" + Pad("DpadDown", 4) + "pad South\nwait 0.3\npad DpadUp\nwait 0.2\npad South\nwait 0.3\n" +
            Pad("DpadDown", 4) + "pad South\nwait 0.3\npad DpadUp\nwait 0.2\npad South\nsee [label] 2 / 2 parts fitted\nprint\n" +
            "click Finish repair\nsee [label] No current repairs at this bench.\nsee [label] Bring the scale back to Marta\nprint\n" +
            "click Recipes\nclick Begin crafting\nsee [label] Bend the iron\nsee [label] Scrap: 2 / 1 · Enough\nprint\n" +
            "click 1. First bend\nwait 0.5\nclick 2. Second bend\nwait 0.5\nclick 3. Hook tip\nwait 0.5\nclick Complete stage\nsee [label] 20 · Target range\n" +
            // Tabs, the recipe, then the slider's − and + (shown in controller mode); 20 presses take 20 to 40.
            Pad("DpadUp", 4) + Pad("DpadDown", 5) + Pad("South", 20, "0.15") + "see [label] 40 · Target range\nprint\n" +
            "pad DpadDown\nwait 0.3\npad South\nsee [label] Scrap: 1 / 1 · Enough\nsee [button] Begin crafting\nprint\n" +
            // Three benches on to the lapidary (occult) bench: learn it, then attune a raw moonshard.
            "click ×\n" + WorkshopTests.NextBench(4.5) + WorkshopTests.NextBench(7.5) + WorkshopTests.NextBench(10.5) +
            "clickobject " + Occult + "\nclick Begin practice\nsee [label] ✓ Tools inspected\n" +
            Pad("DpadUp", 2, "0.3") + "pad South\nwait 0.3\npad DpadUp\nwait 0.3\npad South\nsee [label] Everything fits. Ready to finish.\n" +
            "click Complete learning & open workbench\nsee [label] Josiah · Learned · Craft level 1\nsee [label] 2 raw moonshards\nprint\n" +
            // Moon shards: seven tabs, then the cradle; once loaded, the four natures, − and +. 33 presses take 22 to 55.
            Pad("DpadUp", 8) + Pad("DpadDown", 7) + "pad South\nwait 0.5\n" + Pad("DpadUp", 8) + Pad("DpadDown", 12) +
            Pad("South", 33, "0.15") + "see [label] The rings are aligned\nprint\npad DpadDown\nwait 0.3\npad South\nsee [label] Shard attuned.\nsee [label] 1 Warden ready.\nsee [label] In your bag: 1 raw shards · 45 coins\nprint\n" +
            "click ×\npress B\nsee Drag an item out of the bag\npad North\nwait 0.5\n" + Pad("DpadRight", 4, "0.3") + "see D-pad: select   B: close\\n[label] Lantern hook\nprint\n" +
            // Next, the first boots moonshard: Y applies it to the worn boots.
            "pad DpadRight\nwait 0.3\nsee [label] Boots moonshard\nprint\npad North\nsee Applied Boots moonshard · 3 base armor.\nsee [button] Equipped armor: 3\nprint\n" +
            "pad East\n" +
            // Back to the harness shelf (-8,0,3) to buy a dog harness, then to the lapidary bench to set the Warden in it.
            "walkto 3.5 10.5\nwalkto -8 1.6\nface 0\nclickobject Harness shelf\nclick Dog\nclick Brown\nclick Review purchase\nclick Buy for\nsee [label] Brown Dog harness purchased.\nclick Close\n" +
            "press C\nclick Companions\nclick Brown · Plain · Wear\nsee Brown · Plain · Take off\npress Escape\n" +
            // Slinky, harnessed beside him, is leashed to his right hand; with Show leash off the leash is not shown.
            "seeobject Pet leash\nwhere Pet leash\npress C\nclick Companions\nclick Show leash\npress Escape\nsee [button] Your Keeper\nwhere Pet leash\n" +
            "face 180\nwalkto 3.5 1.5\n" + WorkshopTests.NextBench(10.5) + "clickobject " + Occult + "\nclick Pet harness\nclick Dog - Brown - Plain\n" +
            "click Warden · Rank 1\nclick Fit Warden\nsee [button] Attack / Warden · Rank 1\nprint\n" +
            // The other moonshard, under Bag items, becomes Moondust.
            "click Bag items\nsee [label] Boots moonshard\nleftclick 1 Moondust\nclick Make Moondust\nsee [label] No moonshards or gem-bearing items in your bag.\nprint\nclick ×\n" +
            // Out to the deer meadow (30,0,30) as WildTests goes, for a deer's hide, and back to the restoration bench.
            "walkto 3.5 10.5\nface 0\nwalkto 24 20\nwalkto 30 30\nsee [button] Inspect loot\\n[button] Inspect loot\nwalkto 30 29\n" +
            "clickobject deer [deer-meadow-0]\nclick Collect loot\nsee +1 Bones\nwalkto 24 29\nwalkto 3.5 10.5\nface 180\nwalkto 3.5 1.5\nwalkto 6 1.5\n" +
            "clickobject Restoration Workbench\nclick Leatherworking\n" + Cure + "see [label] Pelt: 1 / 1\n" + Cure + "see [label] Pelt: 0 / 1\nprint\n" +
            "click Make black formal hat\nclick Begin black formal hat\n" + Marks("Crown", "Brim", "Hatband") + Stitches +
            "leftclick slider #1\nleftclick slider #2\nsee [button] Finish · receive crafted item\nprint\nclick Finish · receive crafted item\nsee [label] Leather: 0 / 2\nprint\n" +
            "click Make leather belt\nclick Begin crafting\nsee [label] Materials already supplied for this saved job.\n" + Marks("Cut the length", "Trim the tip", "Punch the holes") + Stitches +
            "leftclick slider #1\nsee [button] Finish · receive crafted item\nprint\nclick Finish · receive crafted item\nsee [label] Deer hide: 0 / 1\nprint\n" +
            "click ×\nclick Settings\nclick Quit\nclick Quit Game\n";

        // A leatherwork stage of marks, clicked in order; then the stitches of the hat and the belt.
        static string Marks(params string[] labels)
        {
            string steps = "see [label] Stage 1 / 3\n";
            for (int i = 0; i < labels.Length; i++) steps += "click " + (i + 1) + ". " + labels[i] + "\n";
            return steps + "click Complete stage\n";
        }

        static readonly string Stitches = Marks("Stitch 1", "Stitch 2", "Stitch 3", "Stitch 4", "Stitch 5", "Stitch 6").Replace("Stage 1", "Stage 2") + "see [label] Stage 3 / 3\n";

        // Curing a pelt: scrape, draw each binding from 50 to about 60 (safe 55–65), oil.
        static readonly string Cure = "click Prepare one wolf pelt\n" + Marks("Scrape patch 1", "Scrape patch 2", "Scrape patch 3") +
            "see [label] Stage 2 / 3\ndrag left 100 0 slider #1\ndrag left 100 0 slider #2\ndrag left 100 0 slider #3\ndrag left 100 0 slider #4\n" +
            "see [button] Complete stage\nclick Complete stage\nsee [label] Stage 3 / 3\nclick 1. Oil patch 1\nclick 2. Oil patch 2\nclick 3. Oil patch 3\nclick Finish · receive crafted item\n";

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
            Assert.Contains("[label] Everything fits. Ready to finish.", Screen(1));
            Assert.Contains("[button] Complete learning & open workbench", Screen(1));
            Assert.Contains("[label] Josiah · Learned · Craft level 1", Screen(2));
            Assert.Contains("[button] Recipes", Screen(2));
            Assert.DoesNotContain("Learn this Workbench", Screen(2));
        }

        [Fact]
        public void MendsTheButchersScaleAtTheRestorationBench()
        {
            Assert.Contains("[label] Mend the butcher's scale", Screen(0));
            Assert.Contains("[button] Mend the butcher's scale / Ready to repair", Screen(2));
            Assert.Contains("[label] 2 / 2 parts fitted", Screen(3));
            Assert.Contains("[label] No current repairs at this bench.", Screen(4));
            Assert.Contains("[label] Bring the scale back to Marta", Screen(4));
        }

        [Fact]
        public void CraftsTheLanternHookThroughItsStages()
        {
            Assert.Contains("[label] Bend the iron", Screen(5));
            Assert.Contains("[label] Scrap: 2 / 1 · Enough", Screen(5));
            Assert.Contains("[label] 40 · Target range: 40–60 · In range", Screen(6));
            // The last stage used the ingredients and closed the job: the recipe can begin again.
            Assert.Contains("[label] Scrap: 1 / 1 · Enough", Screen(7));
            Assert.Contains("[label] Wood: 1 / 1 · Enough", Screen(7));
            Assert.Contains("[button] Begin crafting", Screen(7));
            // The bag, in controller mode, names the fifth item (after wood, scrap, pelt and fiber).
            Assert.Contains("[label] Inventory\n", Screen(11));
            Assert.Contains("[label] D-pad: select   B: close\n[label] Lantern hook\n", Screen(11));
        }
    

        [Fact]
        public void TheWornHarnessLeashesSlinkyUnlessTheLeashIsOff()
        {
            Screen(0);
            Assert.Matches(@"Pet leash at \([-\d., ]+\)\n(.*\n)*Pet leash hidden at \(", Workshop.Value.Output);
        }

        [Fact]
        public void SetsTheWardenInABoughtPetHarness()
        {
            Assert.Contains("[button] Dog - Brown - Plain\n[button] Attack / Warden · Rank 1\n[button] Guard / Empty\n", Screen(14));
        }

        [Fact]
        public void AppliesAMoonshardFromTheBagAndMakesMoondustOfAnother()
        {
            Assert.Contains("[label] D-pad: select   B: close\n[label] Boots moonshard\n[label] Y\n[label] Apply\n", Screen(12));
            // The worn boots took the shard's base armour, and the shard left the bag: one is left.
            Assert.Contains("[label] Applied Boots moonshard · 3 base armor.", Screen(13));
            Assert.Contains("[button] Equipped armor: 3", Screen(13));
            Assert.Single(Regex.Matches(Screen(13), @"^\[label\] Bt$", RegexOptions.Multiline));
            Assert.Contains("[label] Moonshard split and saved.", Screen(15));
            Assert.Contains("[label] No moonshards or gem-bearing items in your bag.", Screen(15));
        }

        [Fact]
        public void MakesTheFormalHatAndTheBeltThroughTheirStages()
        {
            // Both pelts cured into the hat's two leather.
            Assert.Contains("[label] Pelt: 0 / 1", Screen(16));
            Assert.Contains("[label] Leather: 2 / 2 · Enough\n[label] Fiber: 2 / 1 · Enough\n[label] Stage 3 / 3\n", Screen(17));
            Assert.Contains("[label] Leather: 0 / 2", Screen(18));
            // The belt, begun from its recipe with the deer's hide, is worked on the leather tab.
            Assert.Contains("[label] Materials already supplied for this saved job.\n[label] Stage 3 / 3\n", Screen(19));
            Assert.Contains("[label] Deer hide: 0 / 1", Screen(20));
            Assert.Contains("[label] Fiber: 0 / 1", Screen(20));
        }

        [Fact]
        public void AttunesARawMoonshardAtTheLapidaryBench()
        {
            Assert.Contains("[label] Josiah · Learned · Craft level 1", Screen(8));
            Assert.Contains("[label] 2 raw moonshards", Screen(8));
            Assert.Contains("[label] The rings are aligned. Seal this attunement when ready.", Screen(9));
            Assert.Contains("[label] Shard attuned. Open Socketing to choose an empty armor socket.", Screen(10));
            Assert.Contains("[label] 1 Warden ready. Open Socketing to set it, or place another raw shard.", Screen(10));
            Assert.Contains("[label] In your bag: 1 raw shards · 45 coins", Screen(10));
        }
    }
}
