using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // The workshop benches as a player reaches them in town: a new Keeper steps inside, walks to each
    // bench (restoration (6,0,0), mechanical (6,0,3), electrical (6,0,6), the occult bench object at
    // (6,0,9); each is used from the gap north of it, facing -z) and clicks it. One game run serves every test.
    [Collection("Game")]
    public class WorkshopTests
    {
        const string Occult = "object-ef3a4bc1-e4f6-422c-abd0-a16982a8c0b8";

        static readonly Lazy<GameRun> Benches = new Lazy<GameRun>(() => GameRun.Play(Script(), 1200));

        static string Script()
        {
            string user = "bench" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return GameRun.SignIn(user) +
                GameRun.NewJosiah +
                // The view turns with the Keeper only when it follows behind; the script cannot drag to look.
                "click Settings\nclick Camera\nclick Off · Automatically follow\nclick Done\n" +
                // To x 3.5 and z 1.5, turn to face the benches (-z), into the gap.
                "walkto 3.5 1.5\nface 180\nwalkto 6 1.5\n" +
                "clickobject Restoration Workbench\nsee [label] Restoration · Know your tools\nprint\n" +
                "click Begin practice\nsee [label] ✓ Tools inspected\nsee [label] Progress saved.\nsee [label] Spout\nprint\nclick Learn later\n" +
                NextBench(4.5) +
                // From the Tailoring gap the restoration bench is in sight but out of reach.
                "clickobject Restoration Workbench\nsee [label] Move closer to Restoration Workbench\nprint\n" +
                "clickobject Tailoring Workbench\nsee [label] Tailoring · Know your tools\nprint\nclick Learn later\n" +
                NextBench(7.5) + "clickobject Alchemy Workbench\nsee [label] Alchemy · Know your tools\nprint\nclick Learn later\n" +
                NextBench(10.5) + "clickobject " + Occult + "\nsee [label] Lapidary · Know your tools\nprint\nclick Learn later\n" +
                "click Settings\nclick Quit\nclick Quit Game\n";
        }

        // Facing -z: out to x 3.5, along the row to the next gap at z, into the gap.
        internal static string NextBench(double z) => FormattableString.Invariant($"walkto 3.5 {z - 3}\nwalkto 3.5 {z}\nwalkto 6 {z}\n");

        // The request book (-6,0,0): stand 1.8 m south of it, facing it, and take its request; learn the
        // mechanical bench as CraftTests learns the restoration one, mend the hook there (its shelf part, then
        // its outline), and turn the request in at the cabinet (-9,0,0) from 1.8 m south of it; then, at level 16,
        // work the moonshards at the lapidary bench.
        static readonly Lazy<GameRun> Book = new Lazy<GameRun>(() => GameRun.Play(
            SignInWithMoonshards("book" + Guid.NewGuid().ToString("N").Substring(0, 8)) +
            GameRun.NewJosiah +
            "walkto -6 -1.8\nprint\nclickobject commission-book\nsee [button] Accept All (1)\nprint\n" +
            "click The Mill's Hook\nclick Accept request\nsee [label] No requests available right now.\nsee [label] Mend the mill's hook\nsee [label] Tracked quests (1/5)\nprint\n" +
            "press Escape\nclick Settings\nclick Camera\nclick Off · Automatically follow\nclick Done\n" +
            "walkto -4.5 -1.8\nwalkto 3.5 1.5\nface 180\nwalkto 3.5 4.5\nwalkto 6 4.5\nclickobject Tailoring Workbench\nclick Begin practice\nsee [label] ✓ Tools inspected\n" +
            CraftTests.Pad("DpadUp", 2, "0.3") + "pad South\nwait 0.3\npad DpadUp\nwait 0.3\npad South\nsee [label] Everything fits. Ready to finish.\n" +
            "click Complete learning & open workbench\nsee [label] Josiah · Learned · Craft level 1\n" +
            "pad DpadUp\nwait 0.3\n" + CraftTests.Pad("DpadDown", 4) + "pad South\nwait 0.3\npad DpadUp\nwait 0.2\npad South\nsee [label] 1 / 1 parts fitted\n" +
            "click Finish repair\nsee [label] No current repairs at this bench.\n" +
            // The first Fit is the Keeper's own jacket (an outfit item).
            "click Socket Armor\nclick Fit\nsee [label] Equipped · 1/2 fitted\nprint\n" +
            // The knife's Fit is the last of the list, below the view.
            "scroll -10 Shoes\nleftclick Fit #6\nsee [label] Equipped · 1/1 fitted\nclick ×\n" +
            // The tracked quest's own button would take the click meant for the cabinet's row.
            "walkto 3.5 4.5\nwalkto -9 -1.8\nface 0\nclick Collapse tracked quest\nclickobject hall-library-jobs\nsee [button] The Mill's Hook / Ready to turn in\nprint\n" +
            "click The Mill's Hook\nclick Turn in request\nsee [label] No accepted requests to return.\nsee [label] Tracked quests (0/5)\nprint\n" +
            // At the lapidary bench, the Keeper now at level 16: learn it and attune four raw moonshards (two Wardens,
            // two Vitalities) as CraftTests does; fuse the Wardens into a rank 2 Warden in Shardcraft (the resonance
            // dragged from the middle of its gauge into the band); set it in the knife, replace it with a Vitality
            // and upgrade that with the other.
            "press Escape\nwalkto -4.5 -1.8\nwalkto 3.5 1.5\nface 180\n" + NextBench(10.5) + "clickobject " + Occult + "\nclick Begin practice\nsee [label] ✓ Tools inspected\n" +
            CraftTests.Pad("DpadUp", 2, "0.3") + "pad South\nwait 0.3\npad DpadUp\nwait 0.3\npad South\nsee [label] Everything fits. Ready to finish.\n" +
            "click Complete learning & open workbench\nsee [label] 4 raw moonshards\n" + Attune(7) + "see [label] 1 Warden ready.\n" + Attune(7) + "see [label] 2 Warden ready.\n" +
            Attune(8) + "see [label] 1 Vitality ready.\n" + Attune(8) + "see [label] 2 Vitality ready.\n" +
            "click Shardcraft\nclick Warden · Rank 2\nclick Attune stone\ndrag left 46 0 slider #1\nsee [label] Aligned. Collect to save the stone to your bag.\n" +
            "click Collect stone\nsee [label] Stone collected and saved to your bag.\nprint\n" +
            "click Socketing\nclick Knife setting\nclick Warden · Rank 2\nclick Insert Warden\nsee [button] Replace gem\n" +
            "click Replace gem\nclick Vitality · Rank 1\nclick Replace with Vitality\nsee [button] Knife setting · Vitality · Rank 1\nprint\n" +
            "click Upgrade gem\nsee [button] Knife setting · Vitality · Rank 2\nprint\n" +
            "click ×\nclick Settings\nclick Quit\nclick Quit Game\n", 1200));

        // A new Keeper has two raw moonshards; an administrator grants this one two more (taken at the game's next grant-sync).
        static string SignInWithMoonshards(string user)
        {
            ServerTests.Replace(GameRun.Built("GameServer", "data/grants/" + user + ".json"), "{\"grant\": {\"moonshards\": 2}}");
            return GameRun.SignIn(user);
        }

        // Moon shards: seven tabs, the cradle (a raw moonshard placed), the nature (the n-th control from the top), − and +;
        // 33 presses take the resonance from 22 to 55, then Attune.
        static string Attune(int nature) =>
            CraftTests.Pad("DpadUp", 8) + CraftTests.Pad("DpadDown", 7) + "pad South\nwait 0.5\n" + CraftTests.Pad("DpadUp", 8) + CraftTests.Pad("DpadDown", nature) +
            "pad South\nwait 0.5\n" + CraftTests.Pad("DpadUp", 8) + CraftTests.Pad("DpadDown", 12) + CraftTests.Pad("South", 33, "0.15") +
            "see [label] The rings are aligned\npad DpadDown\nwait 0.3\npad South\n";

        static GameRun Run(Lazy<GameRun> which = null)
        {
            GameRun run = (which ?? Benches).Value;
            // The pad's pointer mode calls Windows' user32 (see CraftTests): its exceptions are the only ones.
            Assert.Equal(Regex.Matches(run.Errors, "^Exception: ", RegexOptions.Multiline).Count,
                Regex.Matches(run.Errors, "^Exception: System.EntryPointNotFoundException: GetForegroundWindow", RegexOptions.Multiline).Count);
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
        public void TheRequestBookShowsItsOfferMarker()
        {
            // The book's "!" is drawn before Marta's name.
            Assert.Contains("\n[label] !\n[label] Marta\n", Run(Book).Screens[0]);
        }

        [Fact]
        public void TheRequestBookOffersItsRequestAndTakesIt()
        {
            GameRun run = Run(Book);
            Assert.Contains("[label] Workshop Requests\n[label] Choose a workshop request from the book.\n[button] Accept All (1)\n" +
                "[button] The Mill's Hook / Available", run.Screens[1]);
            Assert.Contains("[label] Tracked quests (1/5)", run.Screens[2]);
            Assert.Contains("[label] Mend the mill's hook\n", run.Screens[2]);
            Assert.Contains("[label] No requests available right now.", run.Screens[2]);
        }

        [Fact]
        public void ASocketIsFittedInTheKeepersOwnOutfit()
        {
            Assert.Contains("[label] Equipped · 1/2 fitted\n[label] Left jacket setting\n[label] ◇\n[label] Fitted · empty\n", Run(Book).Screens[3]);
        }

        [Fact]
        public void TheRequestsXpRaisesTheKeeperToLevel16()
        {
            string screen = Run(Book).Screens[5];
            Assert.Contains("[button] Your Keeper\n[label] 16\n", screen);
            Assert.Contains("[label] 1,500 / 1,600\n", screen);
        }

        [Fact]
        public void AttuneStoneAndUpgradeGemWorkAtLevel16()
        {
            GameRun run = Run(Book);
            Assert.Contains("[label] Stone collected and saved to your bag. Open Socketing to fit it.\n", run.Screens[6]);
            Assert.Contains("[label] Warden · Rank 2 / 1 owned\n", run.Screens[6]);
            Assert.Contains("[label] Shard reinforced. Its higher-rank bonuses apply while equipped.\n", run.Screens[8]);
            Assert.Contains("[label] Knife setting · Vitality · Rank 2\n", run.Screens[8]);
        }

        [Fact]
        public void AGemIsReplacedInTheKnife()
        {
            string screen = Run(Book).Screens[7];
            Assert.Contains("[label] Shard seated. Its buff applies while equipped.\n", screen);
            Assert.Contains("[label] Knife setting · Vitality · Rank 1\n", screen);
            Assert.Contains("[button] Replace gem · Destroys the old gem\n", screen);
        }

        [Fact]
        public void TheMendedRequestIsTurnedInAtTheCabinet()
        {
            GameRun run = Run(Book);
            Assert.Contains("[label] Completed Requests\n[label] File finished requests here to collect your reward.\n" +
                "[button] The Mill's Hook / Ready to turn in\n", run.Screens[4]);
            Assert.Contains("[label] No accepted requests to return.\n", run.Screens[5]);
        }
    }
}
