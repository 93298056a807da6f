/*
 * Removes one directory tree that lies under a boundary folder and refuses to touch anything
 * reached through a reparse point. TryDelete checks the target against the boundary. Inspect then
 * collects every file and subdirectory depth-first, and each file is opened exclusively. Deletion
 * runs in order: the executable, then the files, then subdirectories deepest first, then the
 * directory itself. A failed check returns false, and any exception is logged as deferred and also
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyleLia
{
    // Deletion helper for cleanup after launcher replacement.
    internal static class CleanupFiles
    {
        // Every existing component must be an ordinary file/directory;
        // linked components are never followed by deletion.
        internal static bool IsPlainPath(string path)
        {
            // Walks from the full path up through every ancestor until Parent becomes null at the
            // drive root, so a link anywhere above the target also rejects it.
            for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
            {
                // Components that do not exist are skipped, so a path that is missing entirely
                // still counts as plain.
                if ((File.Exists(current.FullName) || Directory.Exists(current.FullName)) &&
                    (File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool IsInside(string root, string path)
        {
            // The trailing separator stops a sibling such as C:\a\bc matching root C:\a\b. It also
            // means the root itself is not inside itself, since "C:\a\b" does not start with
            // "C:\a\b\". Case is ignored.
            var boundary = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(boundary, StringComparison.OrdinalIgnoreCase);
        }

        // Deletes one stale updater directory, including the given executable,
        // and nothing outside it.
        internal static bool TryDelete(
            string boundary,
            string directory,
            string executable,
            Action<string> log)
        {
            try
            {
                if (!IsInside(boundary, directory) || !IsPlainPath(directory))
                {
                    return false;
                }
                var files = new List<string>();
                var directories = new List<string>();
                Inspect(directory, files, directories);
                // Opening with FileShare.None throws if another process holds the file, so a
                // locked file ends the attempt before anything is deleted.
                foreach (var file in files)
                {
                    // Writable non-sharing preview; mutation remains after it.
                    using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                }
                // The executable may be null or already gone; if present, it must still lie inside
                // the directory being removed.
                if (executable != null && File.Exists(executable))
                {
                    if (!IsInside(directory, executable) || !IsPlainPath(executable))
                    {
                        return false;
                    }
                    File.Delete(executable);
                }
                foreach (var file in files)
                {
                    if (!IsInside(directory, file) || !IsPlainPath(file))
                    {
                        return false;
                    }
                    File.Delete(file);
                }
                // Non-recursive deletes work only because files are already gone and Inspect lists
                // each child before its parent.
                foreach (var subdirectory in directories)
                {
                    if (!IsInside(directory, subdirectory) || !IsPlainPath(subdirectory))
                    {
                        return false;
                    }
                    Directory.Delete(subdirectory, false);
                }
                Directory.Delete(directory, false);
                log("Removed " + directory);
                return true;
            }
            catch (Exception exception)
            {
                // Exceptions, including those thrown by Inspect for linked entries, reach the
                // caller only as false plus this log line.
                log("Deferred " + directory + ": " + exception.Message);
                return false;
            }
        }

        // Every component's linked/ordinary kind is classified before deletion.
        private static void Inspect(string directory, List<string> files, List<string> directories)
        {
            if (!IsPlainPath(directory))
            {
                // Throwing rather than returning false lets TryDelete's catch log the reason.
                throw new IOException("Linked directories are not cleaned.");
            }
            foreach (var file in Directory.GetFiles(directory))
            {
                if (!IsPlainPath(file))
                {
                    throw new IOException("Linked files are not cleaned.");
                }
                files.Add(file);
            }
            foreach (var subdirectory in Directory.GetDirectories(directory))
            {
                Inspect(subdirectory, files, directories);
                // Added after the recursive call so deeper directories precede their parent in the
                // list.
                directories.Add(subdirectory);
            }
        }
    }
}
