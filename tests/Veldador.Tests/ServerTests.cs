using System;
using System.IO;
using Xunit;

namespace Veldador.Tests
{
    // The server stand-in's own jobs, as a signed-in Keeper sees them. One game run: a new Keeper steps
    // inside and talks to Marta (-4,0,6); while her offer shows, the server's quest file gets a new title,
    // which reaches her open offer; then an administrator queues 5 wood and a move to (-10,0,2) for the
    // Keeper, which arrive with the next grant-sync; with developer testing switched on for the account,
    // the Settings' Developer tab prepares the quest and restores the Keeper.
    [Collection("Game")]
    public class ServerTests
    {
        static readonly string Script = GameRun.NewJosiah + @"walkto -5.6 1.6
" + NpcTests.Marta("[button] The Butcher's Scale / Available") + @"see [button] The Butcher's Scale / Available
print
see [button] The Butcher's Balance / Available
print
press Escape
click Inventory
click Items
see [button] Food\n[label] 7
print
click ×
where Keeper
click Settings
click Developer
see Developer quest testing
click Load / refresh published quests
click Level 1 · The Butcher's Balance
click I understand shared world changes are not restored.
click Save original & prepare quest
see [label] Developer test active. Finish & restore removes personal test changes.
print
click Finish test & restore original Keeper
see Original Keeper restored.
print
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Run = new Lazy<GameRun>(() =>
        {
            string user = "server" + Guid.NewGuid().ToString("N").Substring(0, 8), file = GameRun.Built("GameServer", "data/quests.json"), published = File.ReadAllText(file);
            string developers = GameRun.Built("GameServer", "data/developers.txt");
            File.WriteAllText(developers, user);
            try
            {
                return GameRun.Play(GameRun.SignIn(user) + Script, 1200, line =>
                {
                    if (line == "[button] The Butcher's Scale / Available") Replace(file, published.Replace("The Butcher's Scale", "The Butcher's Balance"));
                    if (line == "[button] The Butcher's Balance / Available")
                        Replace(GameRun.Built("GameServer", "data/grants/" + user + ".json"), "{\"grant\": {\"wood\": 5}, \"relocate\": {\"x\": 310, \"y\": 62, \"unityHeight\": 0}}");
                });
            }
            finally { File.WriteAllText(file, published); File.Delete(developers); }
        });

        // Whole, as the server reads it.
        internal static void Replace(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file + ".new", text);
            if (File.Exists(file)) File.Replace(file + ".new", file, null); else File.Move(file + ".new", file);
        }

        static string[] Screens()
        {
            Assert.DoesNotContain("Exception", Run.Value.Errors);
            Assert.True(Run.Value.StepNotTaken == null, Run.Value.StepNotTaken);
            Assert.Equal(0, Run.Value.ExitCode);
            return Run.Value.Screens;
        }

        [Fact]
        public void AChangedQuestFileReachesTheSignedInKeeper()
        {
            Assert.Contains("[button] The Butcher's Scale / Available", Screens()[0]);
            Assert.Contains("[button] The Butcher's Balance / Available", Screens()[1]);
        }

        [Fact]
        public void AQueuedGrantAddsItsSuppliesAndAQueuedRelocationMovesTheKeeper()
        {
            Assert.Contains("[button] Food\n[label] 7\n[label] 3", Screens()[2]);
            Assert.Contains("Keeper at (-10.00, 0.00, 2.00)", Run.Value.Output);
        }

        [Fact]
        public void TheDeveloperTabPreparesAQuestAndRestoresTheKeeper()
        {
            Assert.Contains("[button] Testing · ACTIVE", Screens()[3]);
            Assert.Contains("[label] Developer test active. Finish & restore removes personal test changes.", Screens()[3]);
            Assert.Contains("[button] Developer", Screens()[4]);
            Assert.Contains("Original Keeper restored.", Screens()[4]);
        }
    }
}
