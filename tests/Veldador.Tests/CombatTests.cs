using System;
using Xunit;

namespace Veldador.Tests
{
    // Combat as a player meets it in town. One game run: a new Keeper buys a Warden cane at the cane rack
    // (-10,0,3) and a Bleeding knife at the knife rack (-12,0,3), equips both and raises Guard; steps into
    // Greta's ground (14,0,10), where she fights him until she falls, and collects her loot; then walks round
    // the start area to Ashfang's hollow (-40,0,-30), cuts the wolf with the knife's ability, fights him until
    // a strike misses, then leaves the fight (Escape, which also opens Settings) and stands until the wolf brings
    // him down (a Keeper who fights on may kill him first), and rises again beside the resurrection stone (3,0,-3).
    [Collection("Game")]
    public class CombatTests
    {
        const string Script = GameRun.NewJosiah + @"walkto -10 1.6
face 0
clickobject Cane rack until [button] Review purchase
click Review purchase
click Buy for 10 coins
see [label] Black Warden cane added to inventory.
click Close
walkto -12 1.6
face 0
clickobject Knife rack until [button] Review purchase
click Review purchase
click Buy for 10 coins
see [label] Black Bleeding knife added to inventory.
click Close
click Inventory
click Items
see Drag an item
rightclick 1 #4
leftclick Equip
see [label] Equipped Bleeding knife.
rightclick 1 #3
leftclick Equip
see [label] Equipped Warden cane.
click ×
press Digit5
see [label] Brace active
print
walkto 12 1.6
walkto 13 10
face 90
see [label] 30 / 40
print
see Greta is defeated. Click them to collect your loot.
click Inspect loot
click Collect loot
see Loot collected.
print
walkto 12 1.6
walkto 0 -2
walkto -20 -2
walkto -20 -23.5
walkto -34 -23.5
walkto -38 -28
see [label] -10
print
press Digit4
see [label] -3 Bleed
print
see [label] YOU MISSED|[label] Ashfang DODGED
print
press Escape
click Done
see [label] HP 0 / 100
see [label] HP 100 / 100
see [text] 1
print
where Keeper
wait 5
press Escape
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Run = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("fight" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 1200));

        static string Screen(int index) => Run.Value.Clean().Screens[index];

        [Fact]
        public void GuardWithTheCaneShowsItsName() => Assert.Contains("[label] Brace active\n", Screen(0));

        [Fact]
        public void GretaShowsHerHealthFallsAndYieldsHerLoot()
        {
            Assert.Contains("[label] 30 / 40\n", Screen(1));
            Assert.Contains("Loot collected.", Screen(2));
        }

        [Fact]
        public void StrikesShowTheirDamageAndMisses()
        {
            Assert.Contains("[label] -10\n", Screen(3));
            // A strike that misses shows YOU MISSED or, at random, that the wolf dodged.
            Assert.Matches(@"\[label\] (YOU MISSED|Ashfang DODGED)\n", Screen(5));
        }

        [Fact]
        public void TheKnifeAbilityBleedsTheWolf() => Assert.Contains("[label] -3 Bleed\n", Screen(4));

        [Fact]
        public void TheFallenKeeperRisesAtTheStoneWhichCountsIt()
        {
            Assert.Contains("[label] HP 100 / 100\n", Screen(6));
            Assert.Contains("[text] 1\n", Screen(6));
            Assert.Contains("Keeper at (0.00, 0.00, 0.00)", Run.Value.Output);
        }
    }
}
