using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // Villagers, conversation, quests and shops as a player reaches them in town. One game run: a new
    // Keeper steps inside at (0,0,0) facing +z (the view stays facing +z), strafes west into the request
    // book (-6,0,0) and walks up to the hat shelf (-6,0,3), where Marta (-4,0,6) is also in reach; buys
    // the hat, talks to Marta (quest, butcher, gardener, old gear), opens the journal; then walks back
    // into the town bell (0,0,-12), round to its south side, rings it, sets the home parish and recalls.
    [Collection("Game")]
    public class NpcTests
    {
        const string Marta = "clickobject Marta [butcher-marta]\nwait 3\n";

        const string Script = @"wait 3
click Create new character
wait 2
click Female
wait 2
type 1 Ada
wait 1
click Create character
wait 3
click Ada
wait 2
click Step Inside
wait 8
click Parish
wait 1
print
wait 2
press Q 1.5
press W 0.3
wait 1
clickobject Hat shelf
wait 0.1
print
wait 3
click Review purchase
wait 1
click Buy for 30 coins
wait 3
print
click Close
wait 1
" + Marta + @"print
click The Butcher's Scale
wait 1
print
click Accept quest
wait 3
print
" + Marta + @"print
click Shop with the Butcher
wait 2
click Buy Meat
wait 1
click Choose
wait 1
click Buy 1
wait 1
print
click Confirm trade
wait 2
print
click Sell Meat
wait 1
click Choose
wait 1
click Sell 1
wait 1
click Confirm trade
wait 2
print
press Escape
wait 1
" + Marta + @"click Shop with the Gardener
wait 2
print
press Escape
wait 1
" + Marta + @"click Trade old gear
wait 2
click Tall top hat
wait 1
click Sell for
wait 1
print
click Confirm trade
wait 2
print
press Escape
wait 1
press J
wait 2
print
press Escape
wait 1
press S 0.3
press E 1
press S 3
press E 0.3
press S 0.15
press Q 1
press S 0.3
wait 1
clickobject Town bell
wait 3
print
click Set home parish
wait 3
print
press Escape
wait 1
click Parish
wait 1
print
wait 8
print
click Settings
click Quit
wait 4
click Quit Game
";

        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("npc" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 240));

        static string Screen(int index)
        {
            GameRun run = Town.Value;
            Assert.DoesNotContain("Exception", run.Errors);
            Assert.Equal(0, run.ExitCode);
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
            Assert.Contains("[label] Checking the price…", Screen(1));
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
            // After the 6-second channel the button counts down its cooldown (the server's 300 s).
            Assert.Matches(new Regex(@"\[label\] [45]:\d\d\n"), Screen(17));
            Assert.DoesNotContain("Returning to", Screen(17));
        }
    }
}
