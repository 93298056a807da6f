using System;
using Xunit;

namespace Veldador.Tests
{
    // The town's world jobs as a player reaches them after Step Inside. Town run (own town): chat, buy
    // a meat from Marta, walk to the planter (10,0,-6), plant carrots, harvest them after their minute,
    // cook a filet with carrots on the grill (12,0,-6), then walk to the wood patch around (-10,0,-10)
    // and gather. Commons run (the shared town, where ground bags exist): buy the hat, drop it from the
    // Keeper's hat page a step right of the shelf (so the request book (-6,0,0) does not stand between the
    // view and the bag), click the bag to pick it up again.
    [Collection("Game")]
    public class WorldTests
    {
        const string Leave = "click Settings until [button] Quit\nclick Quit\nclick Quit Game\n";

        // Screens: 0 chat, 1 butcher trade, 2 planter, 3 planted, 4 harvested, 5-8 grill, 9 food bag,
        // 10 bag before gathering, 11 bag after gathering.
        static string TownScript(string name) => @"click Town chat
type 1 Hello from the planter until [field 1] Hello from the planter
click Send until " + name + @": Hello from the planter
print
press Escape
walkto -5.6 1.6
" + NpcTests.Marta("[button] Shop with the Butcher") + @"click Shop with the Butcher
click Buy Meat
click Choose
click Buy 1
click Confirm trade
see [label] Meat: 1    Coins: 45
print
press Escape
walkto 0 1.6
walkto 10 -7.5
clickobject Planter
see [label] YOUR PLANTER
print
click Plant Carrots
see Stage 1 of 3
wait 2
clickobject Planter
see [label] Stage 1 of 3 · 5
see [button disabled] Harvest 3 vegetables
print
click ×
clickobject Planter
see [button] Harvest 3 vegetables
click Harvest 3 vegetables
see [label] Your Keeper’s crops only · Free seeds · 3 vegetables in bag
print
click ×
walkto 12 -7.5
clickobject Grill
click Filet
see Choose vegetable
print
click Carrots
see [label] Carrots / 3 / 1 required
print
click Cook 1 portion
see [label] Making Filet with carrots · 1 portions
print
see [label] 1 of 1 Filet with carrots added to your bag.
print
click ×
click Inventory
click Food
see [label] Filet\n[label] 25% health\n[label] 1 owned
print
click Items
see [button] Food\n[label] 2\n[label] 3
print
click ×
walkto -10 -13
clickobject Collect wood [patch-wood] until +1 Wood
click Inventory
click Items
see [button] Food\n[label] 3\n[label] 3
print
click ×
";

        // Screens: 0 hat page with the hat, 1 after the drop, 2 hat page after the pickup.
        const string DropScript = @"walkto -5.6 1.6
clickobject Hat shelf
click Review purchase
click Buy for 30 coins
see [label] Black Tall top hat added to inventory.
click Close
walkto -5 1.6
click Your Keeper
click Hat
see [label] Available hat\n[label] Tall top hat
print
click Drop selected item
see [label] Dropped for anyone in this town to collect.
print
press Escape
clickobject Collect armor [drop: until +1 Tall top hat
click Your Keeper
click Hat
see [label] Picked up and saved.
see [label] Available hat\n[label] Tall top hat
print
press Escape
";

        static readonly string Name = "world" + Guid.NewGuid().ToString("N").Substring(0, 8);
        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() => GameRun.Play(GameRun.SignIn(Name) + GameRun.NewJosiah + TownScript(Name) + Leave, 1200));
        static readonly Lazy<GameRun> Commons = new Lazy<GameRun>(() =>
        {
            string user = "drop" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return GameRun.Play("type 1 " + user + "\ntype 2 secret\nclick Sign in\nclick Veldador Commons\nclick Choose town\n" + GameRun.NewJosiah + DropScript + Leave, 600);
        });

        static string[] Screens(Lazy<GameRun> game)
        {
            GameRun run = game.Value.Clean();
            return run.Screens;
        }

        [Fact]
        public void GathersWoodAtThePatchIntoTheBag()
        {
            string[] screens = Screens(Town);
            // The bag's first tile is wood: 2 from the start, 3 after gathering; the rest is unchanged.
            Assert.Contains("[button] Food\n[label] 2\n[label] 3\n[label] 2\n[label] 2\n[label] Bt\n[label] 1\n[label] Bt\n[label] 1\n[label] 45\n[label] Coins", screens[10]);
            Assert.Contains("[button] Food\n[label] 3\n[label] 3\n[label] 2\n[label] 2\n[label] Bt\n[label] 1\n[label] Bt\n[label] 1\n[label] 45\n[label] Coins", screens[11]);
        }

        [Fact]
        public void PlantsAndHarvestsCarrotsAndCooksAFiletOnTheGrill()
        {
            string[] screens = Screens(Town);
            Assert.Contains("[label] Meat: 1    Coins: 45", screens[1]);
            Assert.Contains("[label] YOUR PLANTER", screens[2]);
            Assert.Contains("[label] Stage 1 of 3 · 5", screens[3]);
            Assert.Contains("[button disabled] Harvest 3 vegetables", screens[3]);
            Assert.Contains("[label] Your Keeper’s crops only · Free seeds · 3 vegetables in bag", screens[4]);
            Assert.Contains("[label] Carrots / 3 / 1 required", screens[6]);
            Assert.Contains("[label] Making Filet with carrots · 1 portions", screens[7]);
            Assert.Contains("[label] 1 of 1 Filet with carrots added to your bag.", screens[8]);
            Assert.Contains("[label] Filet\n[label] 25% health\n[label] 1 owned", screens[9]);
        }

        [Fact]
        public void DropsTheHatOnTheGroundAndPicksItUpAgain()
        {
            string[] screens = Screens(Commons);
            Assert.Contains("[label] Available hat\n[label] Tall top hat", screens[0]);
            Assert.Contains("[label] Dropped for anyone in this town to collect.", screens[1]);
            Assert.DoesNotContain("[label] Available hat", screens[1]);
            Assert.Contains("[label] Picked up and saved.", screens[2]);
            Assert.Contains("[label] Available hat\n[label] Tall top hat", screens[2]);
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
