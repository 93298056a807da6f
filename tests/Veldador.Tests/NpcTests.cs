using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // Villagers, conversation, quests and shops as a player reaches them in town. One game run: a new
    // Keeper steps inside at (0,0,0) facing +z (the view stays facing +z), walks up to the hat shelf
    // (-6,0,3), where Marta (-4,0,6) is also in reach; buys the hat, talks to Marta (quest, butcher,
    // gardener, old gear), opens the journal; then walks round to the south side of the town bell
    // (0,0,-12), rings it, sets the home parish and recalls.
    [Collection("Game")]
    public class NpcTests
    {
        // The game lets a click on Marta go while a request of its own is on its way (the hold on the villager
        // just released, say), so the click is taken again until what it opens shows.
        internal static string Marta(string shows) => "clickobject Marta [butcher-marta] until " + shows + "\n";

        // By day the request book's quest objective (-6,0,0) stands between the view and the hat shelf seen from
        // (-5.6,0,1.6), so the Keeper clicks the shelf from closer.
        static readonly string Script = @"click Create new character
click Female
type 1 Ada
click Create character
click Ada
click Step Inside
see [label] HP 100 / 100
click Parish
see [label] Visit a church bell
print
walkto -5.6 2.4
clickobject Hat shelf until [button] Review purchase
print
click Review purchase
click Buy for 30 coins
see [label] Black Tall top hat added to inventory.
print
click Close
" + Marta("[label] Fresh cuts, fair weights. Mostly.") + @"see [label] Fresh cuts, fair weights. Mostly.
see [button] The Butcher's Scale / Available
see [button] Shop with the Butcher
print
click The Butcher's Scale
see [label] My scale weighs
see [button] Accept quest
print
click Accept quest
see [label] Mend the butcher's scale
see [label] Tracked quests (1/5)
print
" + Marta("[label] There are no available tasks") + @"see [label] There are no available tasks
print
click Shop with the Butcher
click Buy Meat
click Choose
click Buy 1
see [label] Buy / exchange for 1 × Buy meat / Pay 5 coins
print
click Confirm trade
see [label] Meat: 1    Coins: 15
see [label] Trade complete. Progress saved.
print
click Sell Meat
click Choose
click Sell 1
click Confirm trade
see [label] Meat: 0    Coins: 18
print
press Escape
" + Marta("[button] Shop with the Gardener") + @"click Shop with the Gardener
see [label] Bones in your bag
see [label] Marta · Gardener
print
press Escape
" + Marta("[button] Trade old gear") + @"click Trade old gear
click Tall top hat
click Sell for
see [label] Sell 1 × Tall top hat / Receive 5 coins
print
click Confirm trade
see [label] Sold Tall top hat
see [label] No unequipped armor to trade.
print
press Escape
press J
see [label] Story journal
see [button] The Butcher's Scale / In progress
print
press Escape
walkto 1.5 1.6
walkto 0 -14
clickobject Town bell
see [label] Bell Roads
see [button] Set home parish
print
click Set home parish
see [label] Town Square is now your primary parish.
see [button disabled] Home parish set
print
press Escape
click Parish
see [label] Returning to Town Square bell
print
see [label] 9:5
print
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("npc" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 1200));

        static string Screen(int index)
        {
            GameRun run = Town.Value.Clean();
            return run.Screens[index];
        }

        [Fact]
        public void MartaStandsInTownUnderHerNameplate()
        {
            // No dialog is open on the last screen: the label is her nameplate, seen from the bell.
            Assert.Contains("[label] Marta\n", Screen(17));
            Assert.DoesNotContain("Fresh cuts", Screen(17));
        }

        [Fact]
        public void ClickingMartaOpensHerConversation()
        {
            Assert.Contains("[label] Fresh cuts, fair weights. Mostly.", Screen(3));
            Assert.Contains("[button] Shop with the Butcher", Screen(3));
            Assert.Contains("[button] The Butcher's Scale / Available", Screen(3));
        }

        [Fact]
        public void AcceptsTheQuestAndTracksIt()
        {
            Assert.Contains("[label] My scale weighs every cut wrong since the frame cracked.", Screen(4));
            Assert.Contains("[button] Accept quest", Screen(4));
            Assert.Contains("[label] Tracked quests (1/5)", Screen(5));
            Assert.Contains("[label] Mend the butcher's scale", Screen(5));
            Assert.Contains("[label] There are no available tasks to discuss right now.", Screen(6));
        }

        [Fact]
        public void TheStoryJournalListsTheQuest()
        {
            Assert.Contains("[label] Story journal", Screen(13));
            Assert.Contains("[button] The Butcher's Scale / In progress", Screen(13));
        }

        [Fact]
        public void TradesMeatWithTheButcher()
        {
            Assert.Contains("[label] Buy / exchange for 1 × Buy meat / Pay 5 coins", Screen(7));
            Assert.Contains("[label] Meat: 1    Coins: 15", Screen(8));
            Assert.Contains("[label] Trade complete. Progress saved.", Screen(8));
            Assert.Contains("[label] Meat: 0    Coins: 18", Screen(9));
        }

        [Fact]
        public void OpensTheGardenersShop()
        {
            Assert.Contains("[label] Marta · Gardener", Screen(10));
            Assert.Contains("[label] Bones in your bag: 0", Screen(10));
        }

        [Fact]
        public void SellsOldGearToSilas()
        {
            Assert.Contains("[label] Sell 1 × Tall top hat / Receive 5 coins", Screen(11));
            Assert.Contains("[label] Sold Tall top hat. Received 5 coins.", Screen(12));
            Assert.Contains("[label] No unequipped armor to trade.", Screen(12));
        }

        [Fact]
        public void BuysTheHatAtTheApparelShelf()
        {
            Assert.Contains("[button] Review purchase", Screen(1));
            Assert.Contains("[label] Black Tall top hat added to inventory. Right-click to equip.", Screen(2));
        }

        [Fact]
        public void RingsTheTownBellAndSetsTheHomeParish()
        {
            Assert.Contains("[label] Bell Roads", Screen(14));
            Assert.Contains("[button] Set home parish", Screen(14));
            Assert.Contains("[label] Town Square is now your primary parish.", Screen(15));
            Assert.Contains("[button disabled] Home parish set", Screen(15));
        }

        [Fact]
        public void TheParishCrystalRecallsToTheHomeBell()
        {
            Assert.Contains("[label] Visit a church bell to choose your primary parish.", Screen(0));
            Assert.Contains("[label] Returning to Town Square bell…", Screen(16));
            // After the 6-second channel the button counts down its cooldown (the client's 10 minutes).
            Assert.Matches(new Regex(@"\[label\] [89]:\d\d\n"), Screen(17));
            Assert.DoesNotContain("Returning to", Screen(17));
        }
    }
}
