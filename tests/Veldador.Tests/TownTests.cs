using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // The town as the start builds it, reached by a new Keeper: the welcome sign on the Keeper screen,
    // the view behind the Keeper, the music, the harness shelf (-8,0,3), the two Bell Roads bells (0,0,-12)
    // and (-14,0,-12), the pond over (-30,0,0) and the deer meadow (30,0,30). One game run; the wolf's climb
    // of the cliff (-30,0,20) is a second.
    [Collection("Game")]
    public class TownTests
    {
        const string Script = @"click Create new character
click Male
type 1 Josiah
click Create character
click Josiah
see [text] Welcome Back Josiah
print
click Step Inside
see [label] HP 100 / 100
see [text] 0
print
where Keeper
where Main Camera
click Settings
click Audio
see [label] Playing: Town theme
print
click Done
walkto -8 1.6
clickobject Harness shelf
see [label] Dog harness
see Fits
print
press Escape
walkto 1.5 1.6
walkto 0 -14
clickobject Town bell
see [label] Ring another church bell in person
press Escape
walkto -14 -14
clickobject Mill bell
see [label] Select a gold bell
pad DpadDown
wait 0.3
pad DpadDown
see [button] Town Square
pad South
see [button] Travel
click Travel
see [label] You arrive by the Bell Road.
where Keeper
walkto -20 -2
walkto -30 0
where Keeper
press Space 3
where Keeper
press LeftCtrl 4
where Keeper
walkto -24 0
walkto -24 24
walkto 16 30
clickobject deer [deer-meadow-0] until Move closer and stop to attack.
seeobject Selected wildlife - gold circle
where Selected wildlife - gold circle & deer [deer-meadow-0] & deer [deer-meadow-1]
press Escape
click Done
walkto 30 30
see [label] Preparing to attack
seeobject Combat ground sigil - shared footprint
where Combat ground sigil - shared footprint & Keeper
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("town" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 1200));

        // A new Keeper takes Rowan's (3,0,5) transformation, walks to the cliff in wolf form and jumps at its face.
        static readonly Lazy<GameRun> Wolf = new Lazy<GameRun>(() => GameRun.Play(GameRun.SignIn("wolf" + Guid.NewGuid().ToString("N").Substring(0, 8)) +
            GameRun.NewJosiah + @"walkto 1.5 1.6
walkto 2 2
" + VillagerTests.Rowan("[button] Accept All (3)") + @"see [button] Accept All (3)
click Accept All
see [label] Accepted 3 of 3 quests.
click A Choice of Nature / In progress
click Accept the transformation
see [label] Form
press Escape
walkto 1.5 1.6
walkto 0 -2
walkto -20 -2
walkto -24 0
leftclick wolven-insignia #3
see [label] End Form
walkto -24 18
walkto -30 18.6
face 0
press W 1
press W+Space
walkto -30 20
where Keeper
click Settings
click Quit
click Quit Game
", 1200));

        static GameRun Run()
        {
            GameRun run = Town.Value;
            // The pad's pointer mode (ControllerPointer) calls Windows' user32, which Mono on Linux has not:
            // its exceptions are the only ones.
            Assert.Equal(Regex.Matches(run.Errors, "^Exception: ", RegexOptions.Multiline).Count,
                Regex.Matches(run.Errors, "^Exception: System.EntryPointNotFoundException: GetForegroundWindow", RegexOptions.Multiline).Count);
            Assert.True(run.StepNotTaken == null, run.StepNotTaken);
            Assert.Equal(0, run.ExitCode);
            return run;
        }

        // Where the run's where steps found the named object, in order.
        static float[][] Places(string name, GameRun run = null)
        {
            MatchCollection found = Regex.Matches((run ?? Run()).Output, Regex.Escape(name) + @" at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            var places = new float[found.Count][];
            for (int i = 0; i < found.Count; i++)
                places[i] = new[] { 1, 2, 3 }.Select(g => float.Parse(found[i].Groups[g].Value, CultureInfo.InvariantCulture)).ToArray();
            return places;
        }

        [Fact]
        public void TheKeeperScreensSignWelcomesTheKeeperBack() => Assert.Contains("[text] Welcome Back Josiah", Run().Screens[0]);

        [Fact]
        public void TheViewStandsBehindTheKeeperAndSeesTheStoneBehindHim()
        {
            // The Keeper steps inside at (0,0,0) facing +z; the resurrection stone (3,0,-3) shows its count.
            Assert.True(Places("Main Camera")[0][2] < Places("Keeper")[0][2] - 4);
            Assert.Contains("[text] 0", Run().Screens[1]);
        }

        [Fact]
        public void SettingsPlayTheTownMusic() => Assert.Contains("[label] Playing: Town theme", Run().Screens[2]);

        [Fact]
        public void TheHarnessShelfShowsWhatItFits() => Assert.Contains("[label] Dog harness", Run().Screens[3]);

        [Fact]
        public void TravelsAlongTheBellRoadToTheOtherRungBell()
        {
            // Both bells rung, the mill bell's road (chosen with the pad) takes the Keeper to the town bell (0,0,-12).
            float[] arrived = Places("Keeper")[1];
            Assert.InRange(arrived[0], -1.5f, 1.5f);
            Assert.InRange(arrived[2], -12f, -9f);
        }

        [Fact]
        public void SwimsInThePondAndDivesToItsFloor()
        {
            float[][] keeper = Places("Keeper");
            // Standing in the pond, swimming up to just under the surface (2.5), diving back to the ground.
            Assert.InRange(keeper[2][1], -0.05f, 0.1f);
            Assert.InRange(keeper[3][1], 0.5f, 1.3f);
            Assert.InRange(keeper[4][1], -0.05f, 0.1f);
        }

        [Fact]
        public void TheRingsShowUnderTheSelectedDeerAndOnTheGroundOfTheFight()
        {
            // The rings the game makes with new GameObject land in the town, not under the hidden start stage:
            // the gold one under the deer clicked from afar (or under the other deer, where it stood in front of
            // the first), the combat one around the fight. The combat ring follows the selected deer, which may graze out of
            // sight of the Keeper while the other attacks, so the Keeper lets it go (Escape) and fights the first that sees him.
            float[] gold = Places("Selected wildlife - gold circle")[0];
            Assert.InRange(new[] { "deer [deer-meadow-0]", "deer [deer-meadow-1]" }.Select(name => Places(name)[0])
                .Min(deer => Math.Abs(gold[0] - deer[0]) + Math.Abs(gold[2] - deer[2])), 0f, 1f);
            float[] ring = Places("Combat ground sigil - shared footprint")[0], keeper = Places("Keeper")[5];
            Assert.InRange(Math.Abs(ring[0] - keeper[0]) + Math.Abs(ring[2] - keeper[2]), 0f, 8f);
        }

        [Fact]
        public void TheWolfClimbsTheCliffToItsTop()
        {
            // In wolf form, a jump towards the cliff's face (-30,0,19) grips it and walking on climbs it onto its top, 10 m up.
            float[] top = Places("Keeper", Wolf.Value.Clean())[0];
            Assert.InRange(top[1], 9.9f, 10.1f);
            Assert.InRange(top[2], 19f, 21f);
        }
    }
}
