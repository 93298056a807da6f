using System;
using System.IO;

namespace CyleLia
{
    // Temporary VeldadorUpdate-* folders: the download, the runner copy and the install hand-off.
    internal static class UpdateWorkspaces
    {
        internal const string Prefix = "VeldadorUpdate-";
        // A workspace that never completed is left alone for a day, so a download that has just
        // created its folder is not removed before it holds it.
        internal static readonly TimeSpan Abandoned = TimeSpan.FromDays(1);

        // The lock file stays open without sharing while the workspace is in use, so the
        // non-sharing preview in CleanupFiles.TryDelete fails and the deletion is deferred.
        internal static FileStream Hold(string workspace)
        {
            return new FileStream(Path.Combine(workspace, "workspace.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        // Removes workspaces that finished their update, or were abandoned, and that no held lock
        // or running process still uses.
        internal static void Clean(string tempFolder, DateTime utcNow, Func<string, bool> running, Action<string> log)
        {
            if (!Directory.Exists(tempFolder) || !CleanupFiles.IsPlainPath(tempFolder)) return;
            foreach (string workspace in Directory.GetDirectories(tempFolder, Prefix + "*"))
            {
                bool complete = File.Exists(Path.Combine(workspace, "update-complete.txt"));
                if (!complete && utcNow - Directory.GetLastWriteTimeUtc(workspace) < Abandoned) continue;
                if (running(workspace)) { log("Deferred running update " + workspace); continue; }
                CleanupFiles.TryDelete(tempFolder, workspace, Path.Combine(workspace, "UpdateRunner.exe"), log);
            }
        }
    }
}
