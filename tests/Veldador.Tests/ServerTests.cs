using System;
using System.IO;
using Xunit;

namespace Veldador.Tests
{
    // The server stand-in's own jobs, as a signed-in Keeper sees them. One game run: a new Keeper steps
    // inside and talks to Marta (-4,0,6); while her offer shows, the server's quest file gets a new title,
    // which reaches her open offer.
    [Collection("Game")]
    public class ServerTests
    {
        const string Script = GameRun.NewJosiah + @"walkto -5.6 1.6
clickobject Marta [butcher-marta]
see [button] The Butcher's Scale / Available
print
see [button] The Butcher's Balance / Available
print
press Escape
click Settings
click Quit
click Quit Game
";

        static readonly Lazy<GameRun> Run = new Lazy<GameRun>(() =>
        {
            string file = GameRun.Built("GameServer", "data/quests.json"), published = File.ReadAllText(file);
            try
            {
                return GameRun.Play(GameRun.SignIn("server" + Guid.NewGuid().ToString("N").Substring(0, 8)) + Script, 300, line =>
                {
                    if (line != "[button] The Butcher's Scale / Available") return;
                    File.WriteAllText(file + ".new", published.Replace("The Butcher's Scale", "The Butcher's Balance"));
                    File.Replace(file + ".new", file, null);
                });
            }
            finally { File.WriteAllText(file, published); }
        });

        static string[] Screens()
        {
            Assert.DoesNotContain("Exception", Run.Value.Errors);
            Assert.DoesNotContain("Input step not possible", Run.Value.Errors);
            Assert.Equal(0, Run.Value.ExitCode);
            return Run.Value.Screens;
        }

        [Fact]
        public void AChangedQuestFileReachesTheSignedInKeeper()
        {
            Assert.Contains("[button] The Butcher's Scale / Available", Screens()[0]);
            Assert.Contains("[button] The Butcher's Balance / Available", Screens()[1]);
        }
    }
}
