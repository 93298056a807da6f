/*
 * Deserializes the update manifest from JSON and accepts it only if every field passes strict
 * checks, so later code can use its version and file name to build paths and URLs. It also
 * provides the shared version-format test and the path to an installed version's game executable.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CyleLia
{
    public sealed class Release
    {
        public string version { get; set; }
        public string platform { get; set; }
        public string file { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }
        public static Release Parse(string json)
        {
            Release parsed = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Release>(json);
            // The file name must match the version exactly: version "1.2.3" requires
            // "Veldador-Setup-1.2.3.exe". The size must lie between 1 and 34359738368 bytes (32
            // GiB). A missing sha256 counts as empty and fails the 64-hex-character test.
            if (parsed == null || !ValidVersion(parsed.version) || parsed.platform != "windows-x64" || parsed.file != "Veldador-Setup-" + parsed.version + ".exe" || parsed.bytes < 1 || parsed.bytes > 34359738368L || !Regex.IsMatch(parsed.sha256 ?? "", @"\A[a-fA-F0-9]{64}\z"))
                throw new InvalidDataException("The update information is invalid. Please retry later.");
            return parsed;
        }
        /// <summary>
        /// Null gives false. The \A and \z anchors reject a trailing newline, so "1.2.3" passes
        /// while "1.2" and "1.2.3\n" fail.
        /// </summary>
        public static bool ValidVersion(string value) { return Regex.IsMatch(value ?? "", @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z"); }
        public static string GamePath(string root, string version)
        {
            if (!ValidVersion(version)) throw new InvalidDataException("Invalid installed version.");
            return Path.Combine(root, "versions", version, "Veldador-Unity.exe");
        }
    }
}
