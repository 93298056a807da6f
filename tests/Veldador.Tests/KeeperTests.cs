/*
 * Plays one scripted session through GameRun and lets each fact check one printed screen of it.
 * The Lazy runs the game on the first Screen call and shares the result, so every fact reads the
 * same run. The Game collection keeps these tests from running alongside the other members of that
 * collection. Screens are numbered in the order of the script's print lines.
 */
using System;
using Xunit;

namespace Veldador.Tests
{
    // One run: a new female Keeper is created, steps inside, opens each HUD window and the settings,
    // then leaves; each job is checked on its own printed screen.
    [Collection("Game")]
    public class KeeperTests
    {
        /// <summary>
        /// The account name gets eight hex digits of a new Guid, so each run uses a new name.
        /// Counting the prints gives the screen numbers: 0 after typing the name, 1 at character
        /// choice, 2 the town HUD, 3 map, 4 bag, 5 gem bag, 6 Keeper, 7 journal, 8 settings and 9
        /// after Quit.
        /// </summary>
        static readonly Lazy<GameRun> Run = new Lazy<GameRun>(() => GameRun.Play(GameRun.SignIn("keeper" + Guid.NewGuid().ToString("N").Substring(0, 8)) + @"click Create new character
click Female
type 1 Bea
see [field 1] Bea
print
click Create character
click Bea
see [button] Bea
see [button] Step Inside
print
click Step Inside
see [label] HP 100 / 100
see [label] Tracked quests (0/5)
see [button] Parasol
see [button] Inventory
print
press M
see [label] Town map
see [button] The Keeper's Home
print
press Escape
press B
see [label] Coins
see [label] 50
print
press Escape
press G
see [label] Moonshards
print
press Escape
press C
see [label] Skirt style
see [button] Corset
print
press Escape
press J
see [label] No active quests
print
press Escape
click Settings
see Walk (hold)
print
click Quit
see [label] Choose your Keeper
print
click Quit Game
", 1200));

        /// <summary>
        /// A Lazy built from a function alone is thread-safe in execution-and-publication mode, so
        /// facts asking at the same time still start only one game.
        /// </summary>
        static string Screen(int index) => Run.Value.Screens[index];

        [Fact]
        public void CreatesAKeeper()
        {
            Assert.Contains("[field 1] Bea", Screen(0));
            Assert.Contains("[button] Bea", Screen(1));
            Assert.Contains("[button] Step Inside", Screen(1));
        }

        [Fact]
        public void StepsInsideToTheTownHud()
        {
            Assert.Contains("[label] HP 100 / 100", Screen(2));
            Assert.Contains("[button] Inventory", Screen(2));
            Assert.Contains("[button] Parasol", Screen(2));
            Assert.Contains("[label] Tracked quests (0/5)", Screen(2));
        }

        [Fact]
        public void OpensTheTownMap()
        {
            Assert.Contains("[label] Town map", Screen(3));
            Assert.Contains("[button] The Keeper's Home", Screen(3));
        }

        [Fact]
        public void OpensTheBagWithItsItemsAndCoins()
        {
            Assert.Contains("[label] Inventory", Screen(4));
            Assert.Contains("[label] Coins", Screen(4));
            Assert.Contains("[label] 50", Screen(4));
        }

        [Fact]
        public void OpensTheGemBag() => Assert.Contains("[label] Moonshards", Screen(5));

        [Fact]
        public void OpensYourKeeper()
        {
            Assert.Contains("[label] Your Keeper", Screen(6));
            Assert.Contains("[button] Corset", Screen(6));
            Assert.Contains("[label] Skirt style", Screen(6));
        }

        [Fact]
        public void OpensTheStoryJournal() => Assert.Contains("[label] No active quests. Speak with a quest giver to accept one.", Screen(7));

        [Fact]
        public void SettingsShowTheDefaultKeys()
        {
            string settings = Screen(8);
            // The label and hidden markers are stripped so each entry matches an action's name
            // followed by its button line. A appears both for Turn left and for Jump.
            foreach (string binding in new[] { "Forward\n[button] W", "Turn left\n[button] A", "Walk (hold)\n[button] L Shift", "Dive (hold)\n[button] LeftCtrl",
                "Map\n[button] M", "Stir Fry\n[button] 1", "Filet\n[button] 2", "Knife\n[button] 4", "Guard\n[button] 5", "Gem bag\n[button] G",
                "Jump / swim up / cursor click\n[button] A" })
                Assert.Contains(binding, settings.Replace("[label] ", "").Replace("[label hidden] ", "").Replace("[button hidden]", "[button]"));
        }

        [Fact]
        public void LeavesTheTownAndQuits()
        {
            Assert.Contains("[label] Choose your Keeper", Screen(9));
            // The exit code and error output are checked once the whole run has finished.
            Assert.Equal(0, Run.Value.ExitCode);
            Assert.DoesNotContain("Exception", Run.Value.Errors);
        }
    }
}
