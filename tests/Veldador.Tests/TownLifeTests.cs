using System;
using Xunit;

namespace Veldador.Tests
{
    // Town life with a new Keeper's companions: chosen on the HUD, Pip the bat and then (once Your Keeper shows
    // the choice saved) Slinky the dog travel with him; Slinky follows, Moth the cat and Pip rest at their
    // houses (26,0,-24) and (26,0,-14), whose signs south of them carry their names;
    // Moth's escort, accepted at her basket (12,0,-8), follows him south; the grill's note (15,0,-8) sends him
    // for the kindling (15,0,-11), whose pickup completes its quest; Slinky strikes beside him in the
    // deer meadow (30,0,30); back in his home (20,0,-20) he accepts Marta's reading chair. Rain is published over the town square (x and z from -15 to 15); at night the
    // lamp post (16,0,-13) and the home's window (23,1.2,-20) light up. One game run.
    [Collection("Game")]
    public class TownLifeTests
    {
        const string Script = GameRun.NewJosiah + @"click Pip · Travel with me
press C
click Companions
see [label] Keeper updated.
press Escape
click Slinky · Travel with me
seeobject Travelling dog
walkto 0 -2
walkto 8 -2
walkto 8 -9
walkto 11 -9
clickobject Quest objective: Find Moth
click Accept quest
see [label] Quest accepted.
print
where Light rain (camera local)
where Warm fixture light
where Warm window spill
walkto 14 -9
clickobject Quest objective: Read the grill
click Accept quest
see [label] Tracked quests (2/5)
print
walkto 14 -11
clickobject Collect wood [quest:wood]
see [label] +1 Wood
print
walkto 8 -11
walkto 8 -32
walkto 20 -32
face 0
see [text] Slinky’s House
print
where Keeper
where Travelling dog
where Travelling cat
where Resting cat
where Resting bat
walkto 34 -32
walkto 34 30
walkto 30 30
see (companion)
print
walkto 34 30
walkto 34 -22.5
walkto 20 -22.5
where chair
click Restore your home
see [button] Accept furniture offer
print
click Accept furniture offer
see [label] Saved to your Keeper’s home.
where chair
click ×
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Town = new Lazy<GameRun>(() =>
            GameRun.Play(GameRun.SignIn("life" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 1200));

        static GameRun Run()
        {
            GameRun run = Town.Value;
            Assert.DoesNotContain("Exception", run.Errors);
            Assert.Equal(0, run.ExitCode);
            return run;
        }

        [Fact]
        public void CompanionsRestAtTheirRenamedHousesWhileSlinkyFollows()
        {
            string[] screens = Run().Screens;
            Assert.Contains("[text] Slinky’s House\n[text] Moth’s House\n[text] Pip’s Roost", screens[3]);
            Assert.Contains("Resting cat at (26.00, 0.12, -24.00)", Run().Output);
            Assert.Contains("Resting bat at (26.00, -0.12, -14.00)", Run().Output);
            float[] keeper = Run().At("Keeper"), dog = Run().At("Travelling dog");
            Assert.InRange(Math.Abs(dog[0] - keeper[0]) + Math.Abs(dog[2] - keeper[2]), 0f, 3f);
        }

        [Fact]
        public void MothFollowsTheKeeperOnHerEscort()
        {
            Assert.Contains("[button] A Warm Place to Land\n[label] ?\n[button] ×\n[label] Walk Moth home", Run().Screens[0]);
            float[] keeper = Run().At("Keeper"), moth = Run().At("Travelling cat");
            Assert.InRange(Math.Abs(moth[0] - keeper[0]) + Math.Abs(moth[2] - keeper[2]), 0f, 4f);
        }

        [Fact]
        public void TheKindlingPickupCompletesItsQuest()
        {
            Assert.Contains("[label] Tracked quests (2/5)", Run().Screens[1]);
            Assert.Contains("[label] Tracked quests (1/5)", Run().Screens[2]);
            Assert.Contains("[label] +1 Wood", Run().Screens[2]);
        }

        [Fact]
        public void RainFallsOverTheTownSquare() => Assert.Matches(@"Light rain \(camera local\) at \(\d", Run().Output);

        [Fact]
        public void TheLampPostAndTheHomeWindowLightTheNight()
        {
            Assert.Contains("Log: Town night lighting: 1 fixtures, 1 window surfaces, 2 authored lights;", Run().Output);
            Assert.Contains("Warm fixture light at (16.00, 2.82, -13.00)", Run().Output);
            Assert.Contains("Warm window spill at (23.00, 1.20, -20.00)", Run().Output);
        }

        [Fact]
        public void TheOfferedChairIsPlacedInTheHome()
        {
            Assert.Contains("[label] Marta has no room for her late husband's reading chair and offers it to you.", Run().Screens[5]);
            Assert.Matches(@"chair hidden at \([-\d., ]+\)\n(.*\n)*chair at \(", Run().Output);
        }

        [Fact]
        public void SlinkyStrikesBesideTheKeeper() => Assert.Contains("[label] -5 (companion)", Run().Screens[4]);
    }
}
