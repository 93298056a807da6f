/*
 * Removes older installed game versions and stale update workspaces, and records what it did in a
 * size-capped log under the install root. Run holds a named mutex so only one cleanup proceeds at
 * a time, and it logs any exception as deferred instead of letting it escape. CleanVersions keeps
 * the active version and the newest complete version below it. It deletes only older complete
 * versions that no related process is running from. IsRunningWithin serves as the running check
 * for both version and workspace cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyleLia
{
    internal static class UpdateHousekeeping
    {
        internal static void Run(string root)
        {
            bool owner;
            Mutex cleanup = null;
            try
            {
                cleanup = new Mutex(true, "Local\\VeldadorHousekeeping", out owner);
                // A mutex that already exists makes owner false, and this run then skips all
                // cleanup.
                if (!owner || !CleanupFiles.IsPlainPath(root)) return;
                Action<string> log = message => Log(root, message);
                CleanVersions(root, IsRunningWithin, log);
                UpdateWorkspaces.Clean(Path.GetTempPath(), DateTime.UtcNow, IsRunningWithin, log);
            }
            catch (Exception error) { Log(root, "Cleanup deferred: " + error.Message); }
            finally { if (cleanup != null) cleanup.Dispose(); }
        }
        internal static void CleanVersions(string root, Func<string, bool> running, Action<string> log)
        {
            string marker = Path.Combine(root, "installed-version.txt");
            string versions = Path.Combine(root, "versions");
            if (!CleanupFiles.IsPlainPath(root) || !CleanupFiles.IsPlainPath(marker) || !File.Exists(Path.Combine(root, "CyleLia.exe")) || !File.Exists(marker) || !Directory.Exists(versions) || !CleanupFiles.IsPlainPath(versions)) return;
            string active = File.ReadAllText(marker).Trim();
            if (!Release.ValidVersion(active) || !Complete(Path.Combine(versions, active))) return;
            // Example with active 2.0.0 and folders 1.0.0, 1.5.0, 1.9.0, 2.0.0 and 3.0.0: the list
            // is 1.9.0, 1.5.0, 1.0.0. Skip(1) keeps 1.9.0, so only 1.5.0 and 1.0.0 are deleted.
            // System.Version ordering puts 1.10.0 above 1.9.0. Incomplete folders are never
            // listed, so they are never deleted.
            string[] installed = Directory.GetDirectories(versions).Where(path => Release.ValidVersion(Path.GetFileName(path)) && Complete(path)).Where(path => new Version(Path.GetFileName(path)) < new Version(active)).OrderByDescending(path => new Version(Path.GetFileName(path))).ToArray();
            foreach (string path in installed.Skip(1))
            {
                // The marker is re-read before each deletion, so a version switch during cleanup
                // stops the loop.
                if (File.ReadAllText(marker).Trim() != active) return;
                if (running(path)) { log("Deferred running version " + path); continue; }
                CleanupFiles.TryDelete(versions, path, Path.Combine(path, "Veldador-Unity.exe"), log);
            }
        }
        private static bool Complete(string directory)
        {
            // A version folder counts as complete only when all three files exist as plain paths.
            string[] required = { "Veldador-Unity.exe", "UnityPlayer.dll", "Veldador-Unity_Data\\globalgamemanagers" };
            return CleanupFiles.IsPlainPath(directory) && required.All(name => File.Exists(Path.Combine(directory, name)) && CleanupFiles.IsPlainPath(Path.Combine(directory, name)));
        }
        internal static bool IsRunningWithin(string directory)
        {
            // A process that exits during inspection raises InvalidOperationException and is
            // ignored. Any other failure counts as running, so that folder is left alone.
            foreach (Process process in Process.GetProcesses()) using (process) try
            {
                string name = process.ProcessName;
                if (!name.Equals("Veldador-Unity", StringComparison.OrdinalIgnoreCase) && !name.Equals("UnityCrashHandler64", StringComparison.OrdinalIgnoreCase) && !name.Equals("UpdateRunner", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("Veldador-Setup-", StringComparison.OrdinalIgnoreCase)) continue;
                // If the executable path cannot be read, a matching process that is still alive is
                // still treated as running inside the directory.
                try { if (CleanupFiles.IsInside(directory, process.MainModule.FileName)) return true; }
                catch { if (!process.HasExited) return true; }
            }
            catch (InvalidOperationException) { }
            catch { return true; }
            return false;
        }
        private static void Log(string root, string message)
        {
            try
            {
                string log = Path.Combine(root, "housekeeping.log");
                if (!Directory.Exists(root) || !CleanupFiles.IsPlainPath(log)) return;
                // A log past 65536 bytes is emptied before appending, so it never grows far beyond
                // that size.
                if (File.Exists(log) && new FileInfo(log).Length > 65536) File.WriteAllText(log, "");
                File.AppendAllText(log, DateTime.UtcNow.ToString("u") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
