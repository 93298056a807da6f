using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Veldador.Tests
{
    // Two accounts in Veldador Commons, the public shared town, at once. Ada steps inside (public-town-enter)
    // and walks to (18,0,20) facing +z; Bram waits at the town list until it counts her online, steps inside
    // and walks to (18,0,26), facing her. Each sees the other's nameplate and where the shared deer stands;
    // Bram tells Ada in the town chat, both quit (public-town-leave) and Bram's town list counts none online
    // and is the towns' own list again.
    [Collection("Game")]
    public class SharedTownTests
    {
        static string Enter(string user) => "type 1 " + user + "\ntype 2 secret\nclick Sign in\nclick Veldador Commons\n";

        static string Keeper(string name, string x, string z) => "click Choose town\nclick Create new character\nclick Male\ntype 1 " + name +
            "\nclick Create character\nclick " + name + "\nclick Step Inside\nsee HP 100 / 100\nwalkto 0 -2\nwalkto 18 -2\nwalkto " + x + " " + z + "\n";

        static readonly string Ada = "ada" + Guid.NewGuid().ToString("N").Substring(0, 8), Bram = "bram" + Guid.NewGuid().ToString("N").Substring(0, 8);

        static readonly Lazy<GameRun[]> Runs = new Lazy<GameRun[]>(() =>
        {
            var ada = Task.Run(() => GameRun.Play(Enter(Ada) + Keeper("Ada", "18", "20") + "see [label] Bram\nprint\nwhere deer [deer-meadow-0]\n" +
                "click Town chat\nsee " + Bram + ": I see Ada\nprint\npress Escape\nclick Settings\nclick Quit\nclick Quit Game\n", 1200));
            var bram = Task.Run(() => GameRun.Play(Enter(Bram) + "click Refresh list until [label] 1 / 10 online\nprint\n" + Keeper("Bram", "18", "26") +
                "face 180\nsee [label] Ada\nprint\nwhere deer [deer-meadow-0]\nclick Town chat\ntype 1 I see Ada until [field 1] I see Ada\n" +
                "click Send until " + Bram + ": I see Ada\npress Escape\nclick Settings\nclick Quit\nclick Change town\n" +
                "click Refresh list until [label] 0 / 10 online\nprint\nclick Back to sign in\nclick Quit Game\n", 1200));
            return new[] { ada.Result, bram.Result };
        });

        // An owner creates a shared town and invites a second account, which joins with the code and chooses the town.
        static readonly Lazy<GameRun[]> Invitation = new Lazy<GameRun[]>(() =>
        {
            string owner = "owner" + Guid.NewGuid().ToString("N").Substring(0, 8), guest = "guest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string start = "type 2 secret\nclick Sign in\nclick Town invitations\nclick Refresh membership\nsee Join a friend's town\n";
            GameRun invited = GameRun.Play("type 1 " + owner + "\n" + start + "type 2 Hall " + owner + " until ] Hall " + owner + "\nclick Create shared town\nsee Friend's registered player tag\n" +
                Type(guest) + "click Create invitation\nsee Invitation for " + guest + "\nprint\nclick Back to sign in\nclick Quit Game\n");
            return new[] { invited, GameRun.Play("type 1 " + guest + "\n" + start + Type(Regex.Match(invited.Output, "[0-9a-f]{64}").Value) +
                "click Join invited town\nsee Membership confirmed\nprint\nclick ×\nclick Hall " + owner + "\nclick Choose town\nsee Create new character\nprint\nclick Quit Game\n") };
        });

        static string Type(string text) => "type 1 " + text + " until ] " + text + "\n";

        static GameRun Run(int which, Lazy<GameRun[]> runs = null)
        {
            GameRun run = (runs ?? Runs).Value[which].Clean();
            return run;
        }

        [Fact]
        public void TheCommonsCountsTheKeepersWhoEnteredUntilTheyLeave()
        {
            Assert.Contains("[label] 1 / 10 online", Run(1).Screens[0]);
            Assert.Contains("[label] 0 / 10 online", Run(1).Screens[2]);
            // Read again once he left his Keeper, the list is the towns' own, with Town invitations.
            Assert.Contains("[label] Choose your town", Run(1).Screens[2]);
            Assert.Contains("[button] Town invitations", Run(1).Screens[2]);
        }

        [Fact]
        public void ASecondAccountJoinsATownByItsInvitationCode()
        {
            Run(0, Invitation);
            Assert.Matches(@"\[label disabled\] Hall owner\w+ · 2 / 10 members", Run(1, Invitation).Screens[0]);
            Assert.Matches(@"\[label\] Choose your Keeper\n\[label\] Hall owner\w+\n", Run(1, Invitation).Screens[1]);
        }

        [Fact]
        public void EachKeeperSeesTheOthersNameplate()
        {
            Assert.Contains("[label] Bram", Run(0).Screens[0]);
            Assert.Contains("[label] Ada", Run(1).Screens[1]);
            Assert.Contains(Bram + ": I see Ada", Run(0).Screens[1]);
        }

        [Fact]
        public void BothSeeTheSameDeer()
        {
            float[][] deer = Enumerable.Range(0, 2).Select(i => Regex.Match(Run(i).Output, @"deer \[deer-meadow-0\] at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)"))
                .Select(m => new[] { float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) }).ToArray();
            Assert.InRange(Math.Abs(deer[0][0] - deer[1][0]) + Math.Abs(deer[0][1] - deer[1][1]), 0f, 3f);
        }
    }
}
