using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Veldador.Tests
{
    // The game as a player runs it: Veldador-Unity.exe with an input script, against the game server
    // stand-in, each run with its own data folder.
    internal sealed class GameRun
    {
        internal string Output, Errors, Data;
        internal int ExitCode;

        // The printed screens, in order.
        internal string[] Screens => Output.Split(new[] { "--- screen ---" }, StringSplitOptions.None).Skip(1).Select(s => s.Split(new[] { "--- end ---" }, StringSplitOptions.None)[0]).ToArray();

        internal static readonly string Root = FindRoot();
        internal static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

        static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Veldador.sln"))) folder = folder.Parent;
            return folder.FullName;
        }

        internal static string Built(string project, string file) => Path.Combine(Root, "stubs", project, "bin", Configuration, "net48", file);

        internal static GameRun Play(string script, int seconds = 300, params string[] arguments) => Play(script, seconds, null, arguments);

        // watch sees each line of the output as the game prints it.
        internal static GameRun Play(string script, int seconds, Action<string> watch, params string[] arguments) =>
            Play(Path.Combine(Path.GetTempPath(), "veldador-test-" + Guid.NewGuid().ToString("N")), script, seconds, watch, arguments);

        // With a given data folder: the game started again on the same computer.
        internal static GameRun Play(string data, string script, int seconds, Action<string> watch = null, params string[] arguments)
        {
            var run = new GameRun { Data = data };
            string input = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(input, script);
            var info = new ProcessStartInfo("mono", "\"" + Built("Player", "Veldador-Unity.exe") + "\" -veldador-private-npc-test --input \"" + input + "\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.EnvironmentVariables["VELDADOR_DATA"] = run.Data;
            using (Process game = Process.Start(info))
            {
                var output = new System.Text.StringBuilder();
                game.OutputDataReceived += (sender, line) => { if (line.Data == null) return; lock (output) output.Append(line.Data).Append('\n'); watch?.Invoke(line.Data); };
                game.BeginOutputReadLine();
                var errors = game.StandardError.ReadToEndAsync();
                if (!game.WaitForExit(seconds * 1000)) game.Kill();
                game.WaitForExit();
                lock (output) run.Output = output.ToString();
                run.Errors = errors.Result;
                run.ExitCode = game.HasExited ? game.ExitCode : -1;
            }
            File.Delete(input);
            return run;
        }

        // The run ended as a player's run ends: no exception logged, every step taken (a step not taken shows
        // the screen it met), exit code 0.
        internal GameRun Clean()
        {
            Assert.DoesNotContain("Exception", Errors);
            Assert.True(StepNotTaken == null, StepNotTaken);
            Assert.Equal(0, ExitCode);
            return this;
        }

        // Where the run's first where step for the named object found it shown: x, y and z.
        internal float[] At(string name)
        {
            Match at = Regex.Match(Output, Regex.Escape(name) + @" at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            Assert.True(at.Success, name + " was not shown");
            return new[] { 1, 2, 3 }.Select(g => float.Parse(at.Groups[g].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        // The first step not taken, with the screen it met; null when every step was taken.
        internal string StepNotTaken
        {
            get
            {
                int at = Errors.IndexOf("Input step not possible", StringComparison.Ordinal);
                return at < 0 ? null : Errors.Substring(at, Math.Min(4000, Errors.Length - at));
            }
        }

        // Signs in as a new account and picks its own town.
        // Creates a male Keeper named Josiah on the character screen and steps inside with him.
        internal const string NewJosiah = "click Create new character\nclick Male\ntype 1 Josiah\n" +
            "click Create character\nclick Josiah\nclick Step Inside\nsee [label] HP 100 / 100\n";

        internal static string SignIn(string user) =>
            "type 1 " + user + "\ntype 2 secret\nclick Sign in\nclick " + user + "'s town\nclick Choose town\n";
    }

    // One game server stand-in for every game test; one already listening on its port is used as it is.
    public sealed class GameServer : IDisposable
    {
        readonly Process server;

        public GameServer()
        {
            try { using (new TcpClient("127.0.0.1", 33923)) return; } catch (SocketException) { }
            server = Process.Start(new ProcessStartInfo("mono", "\"" + GameRun.Built("GameServer", "GameServer.exe") + "\" 1") { UseShellExecute = false });
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", 33923)) return; } catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
        }

        public void Dispose() { if (server != null && !server.HasExited) server.Kill(); }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameServer> { }
}
