using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Veldador.Tests
{
    // The player's mouse, keys held together, pad sticks and the window's close box, in the shared town:
    // buy a meat and a hat, plant carrots at the planter (10,0,-6), turn the view with a drag and zoom it
    // with the wheel, move the music slider, walk with Walk held, cook a filet at the grill (12,0,-6), equip
    // it and the hat by right clicks, drag the wood out of the bag, move with the stick, close the window.
    // Then the game again on the same computer: the view's framing and the Keeper's place were kept.
    // And two Keepers in the shared town at once: Ada stands at (18,0,20) and turns to the way Bram comes (her
    // view behind her sees no one standing just behind her), Bram walks to (18,0,14), right-clicks her to inspect
    // her and tells her so in the town chat.
    [Collection("Game")]
    public class InputTests
    {
        static readonly string Script = @"walkto -5.6 1.6
" + NpcTests.Marta("[button] Shop with the Butcher") + @"click Shop with the Butcher
click Buy Meat
click Choose
click Buy 1
click Confirm trade
see [label] Meat: 1    Coins: 45
press Escape
clickobject Hat shelf
click Review purchase
click Buy for 30 coins
see [label] Black Tall top hat added to inventory.
click Close
walkto 0 1.6
walkto 10 -7.5
clickobject Planter
click Plant Carrots
see Stage 1 of 3
click ×
where Main Camera
drag left 200 0
where Main Camera
scroll -2
click Settings
click Camera
see [label] Camera distance
print
click Audio
see [label] Music volume
drag left 2000 0 slider #2
see [label] Music volume: 100%
print
click Done
face 180
where Keeper
press LeftShift+W 2
where Keeper
walkto 10 -7.5
clickobject Planter
see [button] Harvest 3 vegetables
click Harvest 3 vegetables
see 3 vegetables in bag
click ×
walkto 12 -7.5
clickobject Grill
click Filet
click Carrots
click Cook 1 portion
see [label] 1 of 1 Filet with carrots added to your bag.
click ×
click Inventory
click Food
rightclick Filet
leftclick Equip - slot
see [label] Equipped Filet to slot 2.
print
click Items
see Drag an item
rightclick 1 #3
leftclick Equip
see [label] Equipped Tall top hat.
print
drag left 800 0 2
see [label] Drop Wood
click Drop
see [label] Dropped for anyone in this town to collect.
print
press Escape
where Keeper
stick left 0 1 1
where Keeper
close
see [label] Saving your location…
print
";

        static readonly string User = "input" + Guid.NewGuid().ToString("N").Substring(0, 8);
        static string SignIn => "type 1 " + User + "\ntype 2 secret\nclick Sign in\nclick Veldador Commons\nclick Choose town\n";
        static readonly Lazy<GameRun> First = new Lazy<GameRun>(() => GameRun.Play(SignIn + GameRun.NewJosiah + Script, 1200));
        static readonly Lazy<GameRun> Again = new Lazy<GameRun>(() => GameRun.Play(First.Value.Data, SignIn +
            "click Josiah\nclick Step Inside\nsee [label] HP 100 / 100\nwhere Keeper\nclick Settings\nclick Camera\nsee [label] Camera distance\nprint\nclick Quit\nclick Quit Game\n", 1200));

        static string Enter(string user, string name) => "type 1 " + user + "\ntype 2 secret\nclick Sign in\nclick Veldador Commons\nclick Choose town\n" +
            GameRun.NewJosiah.Replace("Josiah", name) + "walkto 0 -2\nwalkto 18 -2\n";

        static readonly string Bram = "bram" + Guid.NewGuid().ToString("N").Substring(0, 8);
        static readonly Lazy<GameRun> Inspecting = new Lazy<GameRun>(() =>
        {
            var ada = Task.Run(() => GameRun.Play(Enter("ada" + Guid.NewGuid().ToString("N").Substring(0, 8), "Ada") + "walkto 18 20\nface 180\nsee [label] Bram\nclick Town chat\n" +
                "see " + Bram + ": I see you\npress Escape\nclick Settings\nclick Quit\nclick Quit Game\n", 1200));
            GameRun bram = GameRun.Play(Enter(Bram, "Bram") + "walkto 18 14\nsee [label] Ada\nrightclickobject Remote Keeper\nsee [label] Level 1 · Keeper of Broken Things\n" +
                "print\npress Escape\nclick Town chat\ntype 1 I see you until [field 1] I see you\nclick Send until " + Bram + ": I see you\npress Escape\n" +
                "click Settings\nclick Quit\nclick Quit Game\n", 1200);
            Run(new Lazy<GameRun>(() => ada.Result));
            return bram;
        });

        static GameRun Run(Lazy<GameRun> game)
        {
            GameRun run = game.Value;
            // A pad drives the open windows after the stick step: the pad's pointer mode (ControllerPointer) calls
            // Windows' user32, which Mono on Linux has not; its exceptions are the only ones.
            Assert.Equal(Regex.Matches(run.Errors, "^Exception: ", RegexOptions.Multiline).Count,
                Regex.Matches(run.Errors, "^Exception: System.EntryPointNotFoundException: GetForegroundWindow", RegexOptions.Multiline).Count);
            Assert.True(run.StepNotTaken == null, run.StepNotTaken);
            Assert.Equal(0, run.ExitCode);
            return run;
        }

        static string[] Places(GameRun run, string name) =>
            Regex.Matches(run.Output, Regex.Escape(name) + @" at (\([-\d.]+, [-\d.]+, [-\d.]+\))").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        static float Z(string place) => float.Parse(place.Trim('(', ')').Split(',')[2], System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void ADragTurnsTheViewAndTheWheelZoomsIt()
        {
            string[] camera = Places(Run(First), "Main Camera");
            Assert.NotEqual(camera[0], camera[1]);
            Assert.Contains("[label] Camera distance: 10.0 m", Run(First).Screens[0]);
            Assert.Contains("[label] Camera distance: 10.0 m", Run(Again).Screens[0]);
        }

        [Fact]
        public void TheMusicSliderMoves() => Assert.Contains("[label] Music volume: 100%", Run(First).Screens[1]);

        [Fact]
        public void TheKeeperWalksWithWalkHeld()
        {
            // Two seconds at walking pace (1.87 m/s), not running (5.28 m/s), facing -z.
            string[] keeper = Places(Run(First), "Keeper");
            Assert.InRange(Z(keeper[0]) - Z(keeper[1]), 2.5f, 4.5f);
        }

        [Fact]
        public void RightClicksEquipTheMealOnItsSlotAndTheHat()
        {
            Assert.Contains("[label] Equipped Filet to slot 2.", Run(First).Screens[2]);
            Assert.Contains("[label] Equipped Tall top hat.", Run(First).Screens[3]);
            Assert.Contains("[button] Equipped armor: 1", Run(First).Screens[3]);
        }

        [Fact]
        public void TheWoodDraggedOutOfTheBagDropsAsAGroundBag()
        {
            Assert.Contains("[label] Dropped for anyone in this town to collect.", Run(First).Screens[4]);
            Assert.Contains("[button] Food\n[label] 1\n[label] 3\n", Run(First).Screens[4]);
        }

        [Fact]
        public void TheStickMovesTheKeeper()
        {
            string[] keeper = Places(Run(First), "Keeper");
            Assert.NotEqual(keeper[2], keeper[3]);
        }

        [Fact]
        public void ClosingTheWindowSavesWhereTheKeeperStoodAndExits()
        {
            Assert.Contains("[label] Saving your location…", Run(First).Screens[5]);
            // The game again steps inside where the stick had taken him.
            string[] before = Places(Run(First), "Keeper"), after = Places(Run(Again), "Keeper");
            Assert.Equal(before[3].Split(',')[0], after[0].Split(',')[0]);
            Assert.Equal(before[3].Split(',')[2], after[0].Split(',')[2]);
        }

        [Fact]
        public void ARightClickOnAnotherKeeperInspectsHer()
        {
            string screen = Run(Inspecting).Screens[0];
            Assert.Contains("[label] Ada\n[label] Level 1 · Keeper of Broken Things", screen);
        }
    }
}
