using System;
using Xunit;

namespace Veldador.Tests
{
    // The town's world jobs as a player reaches them after Step Inside. Town run (own town): chat, buy
    // a meat from Marta, walk to the planter (10,0,-6), plant carrots, harvest them after their minute,
    // cook a filet with carrots on the grill (12,0,-6), then walk to the wood patch around (-10,0,-10)
    // and gather. Commons run (the shared town, where ground bags exist): buy the hat, drop it from the
    // Keeper's hat page, click the bag to pick it up again.
    [Collection("Game")]
    public class WorldTests
    {
        const string Leave = "click Settings\nclick Quit\nwait 4\nclick Quit Game\n";

        // Screens: 0 chat, 1 butcher trade, 3 planter, 4 planted, 5 harvested, 7-10 grill, 11 food bag,
        // 12 bag before gathering, 15 bag after gathering.
        const string TownScript = @"click Town chat
wait 2
type 1 Hello from the planter
wait 1
click Send
wait 5
# The session skips a send while it is busy and keeps the text, so the line is sent once more.
type 1 Hello from the planter
click Send
wait 5
print
press Escape
wait 1
press Q 1.5
press W 0.3
wait 1
clickobject Marta [butcher-marta]
wait 3
click Shop with the Butcher
wait 2
click Buy Meat
wait 1
click Choose
wait 1
click Buy 1
wait 1
click Confirm trade
wait 2
print
press Escape
wait 1
click Settings
wait 1
click Camera
wait 1
click Off · Automatically follow
wait 1
click Done
wait 1
press D 1.35
wait 0.5
press W 1.15
wait 0.3
press Q 3.1
wait 1
print
clickobject Planter
wait 2
print
click Plant Carrots
wait 3
clickobject Planter
wait 2
print
click ×
wait 55
clickobject Planter
wait 2
click Harvest 3 vegetables
wait 3
print
click ×
wait 1
press S 0.05
wait 0.3
press Q 0.12
wait 1
print
clickobject Grill
wait 2
print
click Carrots
wait 1
print
click Cook 1 portion
wait 3
print
wait 10
print
click ×
wait 1
click Inventory
wait 1
click Food
wait 1
print
click Items
wait 1
print
click ×
wait 1
press E 0.5
wait 0.3
press W 0.6
wait 0.3
press E 3.2
wait 1
print
clickobject Collect wood [patch-wood]
wait 4
print
click Inventory
wait 1
click Items
wait 1
print
click ×
wait 1
";

        // Screens: 2 hat page with the hat, 3 after the drop, 6 hat page after the pickup.
        const string DropScript = @"press Q 1.5
press W 0.3
wait 1
clickobject Hat shelf
wait 3
click Review purchase
wait 1
click Buy for 30 coins
wait 3
print
click Close
wait 1
click Your Keeper
wait 2
print
click Hat
wait 2
print
click Drop selected item
wait 3
print
press Escape
wait 2
print
clickobject Collect armor [drop:
wait 4
print
click Your Keeper
wait 2
click Hat
wait 2
print
press Escape
wait 1
";

        static readonly string Name = "world" + Guid.NewGuid().ToString("N").Substring(0, 8);
        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() => GameRun.Play(GameRun.SignIn(Name) + GameRun.NewJosiah + TownScript + Leave, 240));
        static readonly Lazy<GameRun> Commons = new Lazy<GameRun>(() =>
        {
            string user = "drop" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return GameRun.Play("wait 1\ntype 1 " + user + "\ntype 2 secret\nclick Sign in\nclick Veldador Commons\nclick Choose town\n" + GameRun.NewJosiah + DropScript + Leave, 150);
        });

        static string[] Screens(Lazy<GameRun> game)
        {
            GameRun run = game.Value;
            Assert.DoesNotContain("Exception", run.Errors);
            Assert.DoesNotContain("Input step not possible", run.Errors);
            Assert.Equal(0, run.ExitCode);
            return run.Screens;
        }

        [Fact]
        public void GathersWoodAtThePatchIntoTheBag()
        {
            string[] screens = Screens(Town);
            // The bag's first tile is wood: 2 from the start, 3 after gathering; the rest is unchanged.
            Assert.Contains("[button] Food\n[label] 2\n[label] 3\n[label] 1\n[label] 1\n[label] 45\n[label] Coins", screens[12]);
            Assert.Contains("[button] Food\n[label] 3\n[label] 3\n[label] 1\n[label] 1\n[label] 45\n[label] Coins", screens[15]);
        }

        [Fact]
        public void PlantsAndHarvestsCarrotsAndCooksAFiletOnTheGrill()
        {
            string[] screens = Screens(Town);
            Assert.Contains("[label] Meat: 1    Coins: 45", screens[1]);
            Assert.Contains("[label] YOUR PLANTER", screens[3]);
            Assert.Contains("[label] Stage 1 of 3 · 5", screens[4]);
            Assert.Contains("[button disabled] Harvest 3 vegetables", screens[4]);
            Assert.Contains("[label] Your Keeper’s crops only · Free seeds · 3 vegetables in bag", screens[5]);
            Assert.Contains("[label] Carrots / 3 / 1 required", screens[8]);
            Assert.Contains("[label] Making Filet with carrots · 1 portions", screens[9]);
            Assert.Contains("[label] 1 of 1 Filet with carrots added to your bag.", screens[10]);
            Assert.Contains("[label] Filet\n[label] 25% health\n[label] 1 owned", screens[11]);
        }

        [Fact]
        public void DropsTheHatOnTheGroundAndPicksItUpAgain()
        {
            string[] screens = Screens(Commons);
            Assert.Contains("[label] Available hat\n[label] Tall top hat", screens[2]);
            Assert.Contains("[label] Dropped for anyone in this town to collect.", screens[3]);
            Assert.DoesNotContain("[label] Available hat", screens[3]);
            Assert.Contains("[label] Picked up and saved.", screens[6]);
            Assert.Contains("[label] Available hat\n[label] Tall top hat", screens[6]);
        }

        [Fact]
        public void SendsAChatLineAndSeesItInTheTownChat()
        {
            string[] screens = Screens(Town);
            Assert.Contains("[label] " + Name + ": Hello from the planter", screens[0]);
            Assert.Contains("[button disabled] Send", screens[0]);
        }
    }
}
