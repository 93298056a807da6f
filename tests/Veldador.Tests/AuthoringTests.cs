/*
 * Runs the built Authoring example as a child process under mono and checks its printed output
 * section by section. The example must already be built for GameRun.Configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Veldador.Tests
{
    // The authoring example as the README runs it: mono Authoring.exe in its build folder.
    public class AuthoringTests
    {
        [Fact]
        public void ExamplePrintsTheExportsTheirImportsAndOneRefusalOfEachKind()
        {
            var info = new ProcessStartInfo("mono", "Authoring.exe")
            {
                WorkingDirectory = Path.Combine(GameRun.Root, "examples", "Authoring", "bin", GameRun.Configuration, "net48"),
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            string output, errors;
            using (Process example = Process.Start(info))
            {
                // Standard output is read in the background while standard error is read to its
                // end, so neither pipe can fill and stall the child.
                var read = example.StandardOutput.ReadToEndAsync();
                errors = example.StandardError.ReadToEnd();
                output = read.Result;
                Assert.True(example.WaitForExit(60000));
                Assert.Equal(0, example.ExitCode);
            }
            Assert.Equal("", errors);

            // Splitting on the four headings gives parts[1] the NPC JSON, parts[2] the zone
            // section, parts[3] the import lines and parts[4] the refusals. The headings end in a
            // bare newline, so Unix line endings are expected.
            string[] parts = output.Split(new[] { "AuthoredNpc.Export:\n", "Combat zone (", "Imported into new components:\n", "Refused:\n" }, StringSplitOptions.None);
            JObject npc = JObject.Parse(parts[1]);
            Assert.Equal(42, (int)npc["npcNumber"]);
            // The rest of the zone heading comes before its JSON, so parsing starts at the first
            // brace.
            JObject zone = JObject.Parse(parts[2].Substring(parts[2].IndexOf('{')));
            Assert.Equal("Tannery lycans", (string)zone["npcTemplate"]["name"]);
            Assert.Contains("AuthoredNpc.ImportIdentity: id 42, number 42", parts[3]);
            Assert.Equal(5, parts[3].Split('\n').Count(line => line.EndsWith(": exports the same JSON")));

            string[] refusals = parts[4].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).ToArray();
            // Each bad input meets a different check of the components' code.
            Assert.Equal(42, refusals.Distinct().Count());
            Assert.DoesNotContain("not refused", refusals);
            Assert.Contains("Give every NPC a name of 1–100 characters.", refusals);
            Assert.Contains("Draw 3–64 encounter boundary corners.", refusals);
            Assert.Contains("Assign an NPC template to Tannery lycans.", refusals);
        }
    }
}
