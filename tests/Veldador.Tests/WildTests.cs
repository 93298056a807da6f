using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // The cave entrance, the Keeper's home and the deer meadow as a player reaches them in town. One game
    // run: a new Keeper steps inside at (0,0,0) facing +z and keeps facing +z; walks west and north into the
    // cave entrance (-20,0,20); then south and east onto the home's floor facing the storage cabinet
    // (20,0,-22), restores the first home project, stores the bag in the cabinet and takes it back; then
    // north and east to the middle of the deer meadow (30,0,30), stands until both deer have fallen, steps
    // back so the fallen deer are in view, collects the loot and opens the bag.
    [Collection("Game")]
    public class WildTests
    {
        const string Script = @"click Create new character
click Male
type 1 Josiah
click Create character
click Josiah
click Step Inside
see HP 100 / 100
walkto 0 -2
walkto -20 -2
walkto -20 20
see [label] Speak to Ashton
print
walkto -20 -23.5
walkto 20 -23.5
click Restore your home
see [label] Mend the floor
see [label] 50 / 20 coins   ·   2 / 1 wood
see [label] Your home · Restoration
print
click Restore
see [label] Saved to your Keeper’s home.
see [label] Restored
print
click ×
clickobject Storage cabinet
click Select all
click Store selected
see [label] 8 / 40 cabinet spaces
see [label] Selected items transferred.
print
click Select all
click ← Withdraw selected
see [label] 0 / 40 cabinet spaces
see [label] Selected items transferred.
print
click ×
walkto 24 -23.5
walkto 30 30
see [label] 0 / 100
print
see [button] Inspect loot\n[button] Inspect loot
print
walkto 30 29
clickobject deer [deer-meadow-0]
see [button] Collect loot
print
click Collect loot
see +1 Bones
press B
see [label] Coins
print
press Escape
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("wild" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 1200));

        static string Screen(int index)
        {
            GameRun run = Town.Value;
            Assert.DoesNotContain("Exception", run.Errors);
            Assert.Equal(0, run.ExitCode);
            return run.Screens[index];
        }

        // The counts on the bag's item tiles, between the Food tab and the coin count.
        static string[] BagCounts(string screen)
        {
            string[] lines = screen.Split('\n');
            int from = Array.IndexOf(lines, "[button] Food"), to = Array.IndexOf(lines, "[label] Coins");
            Assert.True(from >= 0 && to > from, "The bag did not open.");
            return lines.Skip(from + 1).Take(to - from - 2).ToArray();
        }

        [Fact]
        public void TheCaveEntranceSendsANewKeeperToAshtonFirst()
        {
            Assert.Contains("[label] Speak to Ashton outside the ruined estate and accept his five-warden expedition first.", Screen(0));
        }

        [Fact]
        public void TheHomeRestoresItsFirstProjectAndKeepsTheBagInItsCabinet()
        {
            Assert.Contains("[label] Your home · Restoration", Screen(1));
            Assert.Contains("[label] Mend the floor", Screen(1));
            Assert.Contains("[label] 50 / 20 coins   ·   2 / 1 wood", Screen(1));
            Assert.Contains("[label] Saved to your Keeper’s home.", Screen(2));
            Assert.Contains("[label] Restored", Screen(2));
            // The floor takes 20 coins and 1 of the 2 wood, so 8 of the 9 starting materials go into the cabinet.
            Assert.Contains("[label] Your home · Storage cabinet", Screen(3));
            Assert.Contains("[label] 8 / 40 cabinet spaces · Private to this Keeper", Screen(3));
            Assert.Contains("[label] Selected items transferred.", Screen(3));
            Assert.Contains("[label] 0 / 40 cabinet spaces · Private to this Keeper", Screen(4));
            Assert.Contains("[label] Selected items transferred.", Screen(4));
        }

        [Fact]
        public void TheDeerFallToTheKeeperAndTheirLootLandsInTheBag()
        {
            // On arrival the Keeper has no experience; each deer gives 20 when it falls.
            Assert.Contains("[label] 0 / 100\n", Screen(5));
            Assert.Matches(new Regex(@"\[label\] [24]0 / 100\n"), Screen(6));
            Assert.Contains("[label] Loot\n", Screen(7));
            Assert.Contains("[button] Collect loot", Screen(7));
            // The new Keeper's four stacks (wood, scrap, pelt, fiber), the deer's meat, hide and bones, and the
            // Keeper's two boots moonshards (each its slot letter and its count).
            Assert.Equal(11, BagCounts(Screen(8)).Length);
        }
    }
}
