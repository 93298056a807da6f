// Stands in for the game's installer, Veldador-Setup-<version>.exe: takes the installer's
// /DIR= and /VELDADORPROGRESS= switches, writes progress, installs versions/<version>/ and
// installed-version.txt, and exits 0.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Setup
{
    internal static class Program
    {
        private const string Prefix = "Veldador-Setup-";

        private static int Main(string[] args)
        {
            string root = null, progress = null;
            // The runner's other switches (/VERYSILENT, /SP- and so on) are accepted and ignored.
            foreach (string argument in args)
            {
                if (argument.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) root = argument.Substring(5);
                else if (argument.StartsWith("/VELDADORPROGRESS=", StringComparison.OrdinalIgnoreCase)) progress = argument.Substring(18);
            }
            // The host serves this file as Veldador-Setup-<version>.exe, so its name carries the
            // version it installs.
            string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            if (root == null || progress == null || !name.StartsWith(Prefix))
            {
                Console.Error.WriteLine("Usage: Veldador-Setup-<version>.exe /DIR=<folder> /VELDADORPROGRESS=<file>");
                return 2;
            }
            string version = name.Substring(Prefix.Length);
            for (int percent = 10; percent < 100; percent += 10)
            {
                File.WriteAllText(progress, percent.ToString());
                Thread.Sleep(200);
            }
            Install(Path.Combine(root, "versions", version));
            File.WriteAllText(progress, "100");
            File.WriteAllText(Path.Combine(root, "installed-version.txt"), version);
            return 0;
        }

        private static void Install(string target)
        {
            string data = Path.Combine(target, "Veldador-Unity_Data");
            Directory.CreateDirectory(data);
            // VELDADOR_PLAYER_BUILD names the folder of the game's player build; without it the
            // player is an empty placeholder.
            string build = Environment.GetEnvironmentVariable("VELDADOR_PLAYER_BUILD");
            if (build != null) Copy(build, target);
            else File.WriteAllBytes(Path.Combine(target, "Veldador-Unity.exe"), new byte[0]);
            // Blank placeholders for the engine files the launcher checks for.
            foreach (string blank in new[] { Path.Combine(target, "UnityPlayer.dll"), Path.Combine(data, "globalgamemanagers") })
            {
                if (!File.Exists(blank)) File.WriteAllBytes(blank, new byte[0]);
            }
        }

        private static void Copy(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(source)) Copy(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}
