using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // The quests, shops and services the villagers' dialogs key on, as a new Keeper reaches them in
    // town. One game run: the Keeper walks up to Rowan (3,0,5), accepts both his quests at once, joins
    // the Lycans but stays human (which gives him the direwolf ride), answers the lantern quest's choice
    // and continues it to its end, opens Rowan's armour recovery; then at the hat shelf (-6,0,3) looks at
    // the hat's rows, buys a meal and a spicy meal from Marta (-4,0,6), eats the spicy meal and sees its timer, gets a Hot
    // Pot from the gardener for two bones (queued for him as a grant), buys,
    // wears and restyles the hat, rides and ends the ride, and walks through the sealed gate (-14,0,14)
    // that breaking its seal at Rowan opened; then at his home (20,0,-20) takes the home story, watches
    // Pip's reveal, and at the founder's keepsake placed in its courtyard weighs leaving against staying and stays,
    // which turns him; with a meal put on its slot after the butcher, steps into Greta's ground (14,0,10), lets
    // her hurt him while the bag is open (he strikes no blow then), eats a meal and asks for a second inside
    // the shared cooldown; last, as a bat he climbs the cliff (-30,0,20), lands on it, flies up, dives back
    // and walks on. In a second run another new Keeper takes the founder's offer beside the founder
    // (18,0,-18) at his home and stays human, which gives him the cloak's glide; outside the house he glides
    // and ends the glide.
    [Collection("Game")]
    public class VillagerTests
    {
        // A click on Rowan is taken again until what it opens shows, as NpcTests.Marta is.
        internal static string Rowan(string shows) => "clickobject Rowan [villager-rowan] until " + shows + "\n";

        static readonly string Script = GameRun.NewJosiah + @"walkto 2 2
" + Rowan("[button] Accept All (3)") + @"see [button] Accept All (3)
print
click Accept All
see [label] Accepted 3 of 3 quests.
print
click A Choice of Nature / In progress
see [button] Accept the transformation
print
click Stay human
see [label] Ride
print
click What the Hollow Keeps / In progress
click Untrack
click Rowan's Lost Lantern / In progress
click By the mill
see [label] Hear where it was
click Rowan's Lost Lantern / In progress
see [button] Continue
print
click Continue
see [label] 20 / 100
print
click What the Hollow Keeps / In progress
click Track
click Speak the word
see [label] Tell Rowan what the hollow keeps
press Escape
" + Rowan("[button] Recover armor & moonshards") + @"click Recover armor & moonshards
see [label] Rowan’s Armor Recovery
print
press Escape
walkto -5.6 2.4
clickobject Hat shelf
see [label] Fabric
print
press Escape
" + NpcTests.Marta("[button] Shop with the Butcher") + @"click Shop with the Butcher
click Buy Meat
click Choose
click Buy 1
click Confirm trade
see [label] Meat: 1
click Buy 1
click Confirm trade
see [label] Meat: 2
click Buy 1
click Confirm trade
see [label] Meat: 3
click Buy 1
click Confirm trade
see [label] Meat: 4
click Meat for food
click Choose
click Exchange 1
click Confirm trade
see [label] Carrying 1 / 10
click Exchange 1
click Confirm trade
see [label] Carrying 2 / 10
print
click Spicy meals
click Choose Spicy filet
click Prepare 1
click Confirm trade
see [label] Carrying 1 / 5
print
press Escape
press Digit7
see [label] Spicy meals
press Digit7
see [label] Spicy meal eaten.
click Inventory
click Food
rightclick Filet
leftclick Equip - slot
see [label] Equipped Filet to slot 2.
press Escape
" + NpcTests.Marta("[button] Shop with the Gardener") + @"click Shop with the Gardener
see [label] Hot Pot
leftclick Choose #2
click Buy 1
click Confirm trade
see [label] Carrying 1 / 10
print
press Escape
clickobject Hat shelf
click Review purchase
click Buy for 30 coins
see [label] Black Tall top hat added
press Escape
click Your Keeper
click Equipment
click Equip selected hat
see Equipped. Previous armor
click Character
see [label] Hat style
click ›
click Apply hat style
see [button] ›\n[button disabled] Apply hat style
print
press Escape
leftclick wolven-insignia #3
see [label] End Ride
print
leftclick wolven-insignia #3
see [label] Travel ended.
print
walkto -3 1.6
walkto -3 -1
walkto -14 -1
walkto -14 10
walkto -14 17
where Keeper
walkto -14 -1
walkto 20 -1
walkto 20 -16.5
clickobject Quest objective: Meet Pip
click Accept quest
see Quest accepted.
where Founder mist
clickobject Quest objective: Watch Pip
click Stay and watch
see Progress saved.
where Founder mist
clickobject Quest objective: Choose at the founder's keepsake until [button] Leave with the pack
click Leave with the pack
see [button] Confirm lycan allegiance and lose bat
print
click Keep talking
click Stay with the founder
click Confirm vampire allegiance
see [label] Form\n
print
walkto 20 -1
walkto 12 -1
walkto 12 1.6
walkto 13 10
face 90
press B
see [label] HP 70 / 100
press Escape
press Digit2
see Food used. Health and cooldown updated.
press Digit2
see Healing foods share this cooldown.
print
walkto 12 1.6
walkto 12 -1
walkto -22 -1
walkto -22 17
walkto -30 17
walkto -30 18.6
face 0
press W 1
press W+Space 1
press W 1 until [button] Fly
print
click Fly
press Space 2
where Keeper
press LeftCtrl 4
see [button] Walk
click Walk
walkto -32 19.6
where Keeper
print
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() =>
        {
            string user = "villager" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Two bones for the gardener's Hot Pot, queued as an administrator's grant that the Keeper takes on entering.
            ServerTests.Replace(GameRun.Built("GameServer", "data/grants/" + user + ".json"), "{\"grant\": {\"bones\": 2}}");
            return GameRun.Play(GameRun.SignIn(user) + Script, 1200);
        });

        static readonly Lazy<GameRun> Founder = new Lazy<GameRun>(() => GameRun.Play(GameRun.SignIn("founder" + Guid.NewGuid().ToString("N").Substring(0, 8)) +
            GameRun.NewJosiah + @"walkto 20 -1
walkto 20 -16.5
clickobject Quest objective: Hear the founder's offer until [button] Accept quest
click Accept quest
see Quest accepted.
clickobject Quest objective: Choose the founder's nature until [button] Stay human
print
click Stay human
see [label] Glide\n
press Escape
walkto 20 -12
leftclick bat-form #3
see [label] End Glide
print
leftclick bat-form #3
see [label] Travel ended.
print
click Settings
click Quit
click Quit Game
", 600));

        static string Screen(int index)
        {
            GameRun run = Town.Value.Clean();
            return run.Screens[index];
        }

        [Fact]
        public void AcceptsAllOfRowansQuestsAtOnce()
        {
            Assert.Contains("[button] Rowan's Lost Lantern / Available", Screen(0));
            Assert.Contains("[label] Accepted 3 of 3 quests.", Screen(1));
            Assert.Contains("[button] A Choice of Nature / In progress", Screen(1));
        }

        [Fact]
        public void StayingHumanWithThePackGivesTheRide()
        {
            Assert.Contains("[label] Your Lycan coat", Screen(2));
            Assert.DoesNotContain("[label] Ride\n", Screen(2));
            Assert.Contains("[label] Ride\n", Screen(3));
        }

        [Fact]
        public void RideAndEndRideChangeTheTravelForm()
        {
            Assert.Contains("[label] End Ride\n", Screen(12));
            Assert.Contains("[label] Ride\n", Screen(13));
        }

        [Fact]
        public void StayingHumanWithTheFounderGivesTheGlide()
        {
            string[] screens = Founder.Value.Clean().Screens;
            Assert.Contains("[button] Accept the transformation\n[button] Stay human", screens[0]);
            Assert.Contains("[label] End Glide\n", screens[1]);
            Assert.Contains("[label] Glide\n", screens[2]);
        }

        [Fact]
        public void AnswersAChoiceAndContinuesToTheEnd()
        {
            Assert.Contains("[label] It was in my coat all along. Thank you for looking.", Screen(4));
            Assert.DoesNotContain("Rowan's Lost Lantern", Screen(5));
        }
    

        [Fact]
        public void RowanRecoversArmorAndMoonshards() => Assert.Contains("[label] Recover materials and raw moonshards from spare armor.", Screen(6));

        [Fact]
        public void TheHatShowsCutTrimAndFabricRows()
        {
            Assert.Contains("[label] Cut\n[button] Classic crown\n[button] Tall crown\n", Screen(7));
            Assert.Contains("[label] Trim\n[button] Match main colour\n[button] Gold\n[button] Silver\n", Screen(7));
            Assert.Contains("[label] Fabric\n[button] Plain\n[button] Baroque\n", Screen(7));
        }

        [Fact]
        public void TheButcherSellsAMealAndASpicyMeal()
        {
            Assert.Contains("[label] Filet\n[label] Pay 1 meat each\n[label] Carrying 2 / 10", Screen(8));
            Assert.Contains("[label] Meat: 2    Coins: 35", Screen(8));
            Assert.Contains("[label] Meat: 0    Coins: 35", Screen(9));
            Assert.Contains("[label] Spicy filet", Screen(9));
        }

        [Fact]
        public void TheGardenerExchangesBonesForAHotPotThatTheFoodBarHolds()
        {
            Assert.Contains("[label] Stir Fry\n[label] Pay 2 bones each\n", Screen(10));
            Assert.Contains("[label] Hot Pot\n[label] Pay 2 bones each\n[label] Carrying 1 / 10", Screen(10));
            // The food bar's third slot, the Hot Pot's (key 3), holds the one bought.
            Assert.Contains("[label] 3\n[label] 1\n", Screen(10));
        }

        [Fact]
        public void AnEatenSpicyMealShowsItsTimer() => Assert.Matches(@"\n\[label\] [0-5]:[0-5]\d\n", Screen(10));

        [Fact]
        public void TheSealedGateOpensOnceItsSealIsBroken()
        {
            Screen(0);
            Assert.Matches(new Regex(@"Keeper at \(-1[345]\.\d+, [-\d.]+, 1[67]\.\d+\)"), Town.Value.Output);
        }
    

        [Fact]
        public void TheHomeStoryRevealPlays()
        {
            Screen(0);
            Assert.Contains("Founder mist nowhere", Town.Value.Output);
            Assert.Contains("Founder mist at (20.00, 1.00, -18.00)", Town.Value.Output);
        }

        [Fact]
        public void ThePlacedKeepsakeAsksToConfirmTheBatsDeparture()
        {
            Assert.Contains("[label] Pip will leave you for good, and the pack will call you its own.\n[button] Keep talking — go back\n[button] Confirm lycan allegiance and lose bat", Screen(14));
            Assert.DoesNotContain("[label] Form\n", Screen(14));
            Assert.Contains("[label] Form\n", Screen(15));
        }

        [Fact]
        public void TheBatLandsAtopTheCliffThenFliesAndWalks()
        {
            Assert.Contains("[button] Fly\n[button] Walk\n[label] Choose how to travel", Screen(17));
            Assert.Matches(new Regex(@"Keeper at \(-[23]\d\.\d\d, 1[3-9]\.\d\d, 19\.\d\d\)"), Town.Value.Output);
            Assert.Matches(new Regex(@"Keeper at \(-3[1-3]\.\d\d, 10\.00, 19\.\d\d\)"), Town.Value.Output);
            Assert.DoesNotContain("Choose how to travel", Screen(18));
        }

        [Fact]
        public void ASecondMealInsideTheCooldownIsRefused()
        {
            // The meal healed him, still below full: only the shared cooldown refuses the second.
            Assert.Matches(new Regex(@"\[label\] Food is ready in \d+s\. Healing foods share this cooldown\.\n"), Screen(16));
        }

        [Fact]
        public void AHatStyleAppliesToTheWornHat() => Assert.Contains("[label] Feathered top hat\n[button] ‹\n[button] ›\n[button disabled] Apply hat style", Screen(11));
    }
}
