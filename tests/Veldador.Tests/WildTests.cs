using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // The cave entrance, the Keeper's home and the deer meadow as a player reaches them in town. One game
    // run: a new Keeper steps inside at (0,0,0) facing +z and lets the view follow behind; walks west and
    // north into the cave entrance (-20,0,20); then east and south onto the home's floor facing the storage
    // cabinet (20,0,-22), restores the first home project, stores the bag in the cabinet and takes it back;
    // then east and north to the middle of the deer meadow (30,0,30), stands while the deer fight, steps
    // back so the fallen deer are in view, collects the loot and opens the bag.
    [Collection("Game")]
    public class WildTests
    {
        const string Script = @"wait 3
click Create new character
wait 2
click Male
wait 2
type 1 Josiah
wait 1
click Create character
wait 3
click Josiah
wait 2
click Step Inside
wait 10
click Settings
wait 1
click Camera
wait 1
click Off · Automatically follow
wait 1
click Done
wait 1
press S 0.28
press Q 3.788
press W 4.068
wait 3
print
press S 4.068
press E 7.860
press S 4.076
press Q 0.284
wait 2
click Restore your home
wait 3
print
click Restore
wait 3
print
click ×
wait 1
clickobject Storage cabinet
wait 3
click Select all
wait 1
click Store selected
wait 3
print
click Select all
wait 1
click ← Withdraw selected
wait 3
print
click ×
wait 1
press E 1.894
press W 10.038
wait 1
print
wait 45
print
press S 0.5
wait 1
clickobject deer [deer-meadow-0]
wait 1
print
click Collect loot
wait 5
print
press B
wait 2
print
press Escape
wait 1
click Settings
click Quit
wait 4
click Quit Game
";

        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("wild" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 300));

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
            // The floor takes 20 coins and 1 of the 2 wood, so 6 of the 7 starting items go into the cabinet.
            Assert.Contains("[label] Your home · Storage cabinet", Screen(3));
            Assert.Contains("[label] 6 / 40 cabinet spaces · Private to this Keeper", Screen(3));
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
            // The new Keeper's four stacks (wood, scrap, pelt, fiber) and the deer's meat, hide and bones.
            Assert.Equal(7, BagCounts(Screen(9)).Length);
        }
    }
}
