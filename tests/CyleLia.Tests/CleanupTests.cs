/*
 * Exercises the cleanup rules of CleanupFiles, UpdateHousekeeping and UpdateWorkspaces against
 * real folders built under a fresh temporary folder. xUnit creates a new instance for each test,
 * so the constructor makes that folder and Dispose removes it with whatever the test left. Create,
 * Install and Link build the layouts, and Names reads back which subfolders survived. Every call
 * under test gets log.Add as its message sink, so the tests can assert exactly which deferrals
 * were reported. Link runs ln -s, so the link test needs a system that has it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CyleLia;
using Xunit;

namespace CyleLia.Tests
{
    public class CleanupTests : IDisposable
    {
        /// <summary>
        /// The Guid in N format has no hyphens and gives a name unique to this instance, so two
        /// tests never share a folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "CyleLiaTests-" + Guid.NewGuid().ToString("N"));
        readonly List<string> log = new List<string>();

        public CleanupTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { Directory.Delete(folder, true); }

        string Create(params string[] parts)
        {
            // Path.Combine(parts) joins the pieces first, so Create("install", "versions",
            // "1.0.0") makes folder/install/versions/1.0.0 with every parent. CreateDirectory does
            // nothing for an existing folder, so Install can call Create("install") once per
            // version.
            string path = Path.Combine(folder, Path.Combine(parts));
            Directory.CreateDirectory(path);
            return path;
        }

        static string[] Names(string directory)
        {
            // Only subfolders count and files are ignored. The ordinal sort fixes the order:
            // "1.10.0" comes before "1.9.0" because '1' sorts before '9', which is why the
            // expected arrays list versions that way.
            return Directory.GetDirectories(directory).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        static void Link(string target, string link)
        {
            using (Process ln = Process.Start(new ProcessStartInfo("ln", "-s " + target + " " + link) { UseShellExecute = false }))
            {
                // Waits for ln so the link exists before the test goes on.
                ln.WaitForExit();
            }
        }

        // An install folder with the launcher, the active version marker and complete versions.
        string Install(string active, params string[] versions)
        {
            string root = Create("install");
            File.WriteAllText(Path.Combine(root, "CyleLia.exe"), "");
            File.WriteAllText(Path.Combine(root, "installed-version.txt"), active + "\n");
            foreach (string version in versions)
            {
                // path ends in the data folder, so Path.GetDirectoryName(path) is the version
                // folder itself, and the three game files go there. The tests make incomplete
                // versions by creating folders without these files.
                string path = Create("install", "versions", version, "Veldador-Unity_Data");
                // Written under the launcher's own Windows names, so they are found the same way
                // with or without MONO_IOMAP.
                foreach (string name in new[] { "Veldador-Unity.exe", "UnityPlayer.dll", "Veldador-Unity_Data\\globalgamemanagers" })
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), name), "");
            }
            return root;
        }

        [Theory]
        [InlineData("root/old", true)]
        [InlineData("root", false)]
        [InlineData("root2/old", false)]
        [InlineData("root/../elsewhere", false)]
        public void OnlyPathsBelowTheBoundaryAreInside(string path, bool inside)
        {
            // The cases require three things: the boundary itself is not inside; root2/old shares
            // the text prefix "root" yet lies outside; and root/../elsewhere has to be resolved
            // before it is compared.
            Assert.Equal(inside, CleanupFiles.IsInside(Path.Combine(folder, "root"), Path.Combine(folder, path)));
        }

        [Fact]
        public void DeletionRefusesLinksAndPathsOutsideItsBoundary()
        {
            // The layout keeps target/inner/keep.txt outside the boundary. root/linked links to
            // the target folder, root/holding holds a link to keep.txt, and root/plain is an
            // ordinary empty folder.
            string target = Create("target", "inner");
            string keep = Path.Combine(target, "keep.txt");
            File.WriteAllText(keep, "");
            string root = Create("root");
            Link(Path.GetDirectoryName(target), Path.Combine(root, "linked"));
            string holding = Create("root", "holding");
            Link(keep, Path.Combine(holding, "link"));
            string plain = Create("root", "plain");

            // Each call must return false: for the link itself, a path reached through it, a
            // folder holding a link, a folder outside root, and plain once a fourth argument is
            // given.
            Assert.False(CleanupFiles.TryDelete(root, Path.Combine(root, "linked"), null, log.Add));
            Assert.False(CleanupFiles.TryDelete(root, Path.Combine(root, "linked", "inner"), null, log.Add));
            Assert.False(CleanupFiles.TryDelete(root, holding, null, log.Add));
            Assert.False(CleanupFiles.TryDelete(root, Create("outside"), null, log.Add));
            Assert.False(CleanupFiles.TryDelete(root, plain, keep, log.Add));
            // Nothing was removed on either side of the links. Only the folder holding a link
            // writes a line; the other refusals log nothing.
            Assert.True(File.Exists(keep));
            Assert.Equal(new[] { "holding", "linked", "plain" }, Names(root));
            Assert.Equal(new[] { "Deferred " + holding + ": Linked files are not cleaned." }, log);
        }

        [Fact]
        public void HousekeepingKeepsTheNewestOlderVersionAsFallback()
        {
            // The active version is 2.0.0 and 1.1.0 reports as running. Among the older versions,
            // 1.10.0 is the newest by number, not by text, so it stays as fallback. 1.1.0 stays
            // and is logged as deferred, and 3.0.0 is newer than the active version and stays.
            // That leaves 1.9.0 and 1.0.0 to be deleted.
            string root = Install("2.0.0", "2.0.0", "1.10.0", "1.9.0", "1.1.0", "1.0.0", "3.0.0");
            string running = Path.Combine(root, "versions", "1.1.0");
            // 0.9.0 gets only the executable, so it is incomplete and survives although it is
            // older.
            File.WriteAllText(Path.Combine(Create("install", "versions", "0.9.0"), "Veldador-Unity.exe"), "");

            UpdateHousekeeping.CleanVersions(root, path => path == running, log.Add);

            Assert.Equal(new[] { "0.9.0", "1.1.0", "1.10.0", "2.0.0", "3.0.0" }, Names(Path.Combine(root, "versions")));
            Assert.Contains("Deferred running version " + running, log);
        }

        [Theory]
        [InlineData("1.3.0")]
        [InlineData("../versions/1.2.0")]
        public void HousekeepingDeletesNothingWithoutAValidCompleteActiveVersion(string active)
        {
            // With "1.3.0" the active folder exists but lacks the game files; with
            // "../versions/1.2.0" the marker is not a valid version. Either way all four folders,
            // 1.3.0 included, must remain.
            string root = Install(active, "1.2.0", "1.1.0", "1.0.0");
            Create("install", "versions", "1.3.0");

            UpdateHousekeeping.CleanVersions(root, path => false, log.Add);

            Assert.Equal(4, Names(Path.Combine(root, "versions")).Length);
        }

        [Fact]
        public void WorkspacesAreCleanedOnceFinishedOrAbandonedAndNotHeld()
        {
            string temp = Create("temp");
            // Every workspace but fresh gets the finished marker. Other-finished lacks the
            // VeldadorUpdate- prefix, so Clean must leave it although it is finished.
            foreach (string name in new[] { "VeldadorUpdate-finished", "VeldadorUpdate-held", "VeldadorUpdate-running", "Other-finished" })
                File.WriteAllText(Path.Combine(Create("temp", name), "update-complete.txt"), "1.2.0");
            Create("temp", "VeldadorUpdate-fresh");
            string running = Path.Combine(temp, "VeldadorUpdate-running");

            using (UpdateWorkspaces.Hold(Path.Combine(temp, "VeldadorUpdate-held")))
            {
                // At the current time only VeldadorUpdate-finished may go. held is open through
                // Hold, running is reported running, and fresh has no marker and is not yet old.
                UpdateWorkspaces.Clean(temp, DateTime.UtcNow, path => path == running, log.Add);
            }

            Assert.Equal(new[] { "Other-finished", "VeldadorUpdate-fresh", "VeldadorUpdate-held", "VeldadorUpdate-running" }, Names(temp));
            Assert.Contains("Deferred running update " + running, log);

            // A day later the unfinished workspace counts as abandoned; the released one goes too.
            UpdateWorkspaces.Clean(temp, DateTime.UtcNow + UpdateWorkspaces.Abandoned, path => false, log.Add);
            // Running goes as well once the callback stops reporting it, leaving only the folder
            // without the prefix.
            Assert.Equal(new[] { "Other-finished" }, Names(temp));
        }
    }
}
