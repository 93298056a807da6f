/*
 * Checks Release's parsing and validation rules on strings alone, with no host. Json builds the
 * document by plain concatenation, so any value, valid or not, reaches Parse unescaped. Every
 * rejected field must yield the same user-facing message.
 */
using System.IO;
using CyleLia;
using Xunit;

namespace CyleLia.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// Sixty-four hex digits, the length of a SHA-256 digest written as hex.
        /// </summary>
        const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        static string Json(string version, string platform, string file, long bytes, string sha256)
        {
            return "{\"version\":\"" + version + "\",\"platform\":\"" + platform + "\",\"file\":\"" + file + "\",\"bytes\":" + bytes + ",\"sha256\":\"" + sha256 + "\"}";
        }

        [Fact]
        public void ParsesAReleaseWhoseFileIsRebuiltFromItsVersion()
        {
            Release release = Release.Parse("{\"version\":\"1.2.3\",\"platform\":\"windows-x64\",\"file\":\"Veldador-Setup-1.2.3.exe\",\"bytes\":10,\"sha256\":\"" + Hash + "\"}");
            Assert.Equal("1.2.3", release.version);
            Assert.Equal(10, release.bytes);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(34359738368)]
        public void AcceptsSizesAtTheirLimits(long bytes)
        {
            // The uppercased hash is accepted, so Parse does not require lowercase. 34359738368 is
            // 32 × 2^30, the largest accepted size, and 1 is the smallest.
            Assert.Equal(bytes, Release.Parse(Json("1.2.3", "windows-x64", "Veldador-Setup-1.2.3.exe", bytes, Hash.ToUpperInvariant())).bytes);
        }

        /// <summary>
        /// The rules broken, in order: three version groups, the windows-x64 platform, a file named
        /// from the same version, no path in the file name, a size from 1 up to 32 × 2^30, and a
        /// 64-digit hex hash.
        /// </summary>
        [Theory]
        [InlineData("1.2", "windows-x64", "Veldador-Setup-1.2.exe", 10, Hash)]
        [InlineData("1.2.3", "linux-x64", "Veldador-Setup-1.2.3.exe", 10, Hash)]
        [InlineData("1.2.3", "windows-x64", "Veldador-Setup-1.2.4.exe", 10, Hash)]
        [InlineData("1.2.3", "windows-x64", "../Veldador-Setup-1.2.3.exe", 10, Hash)]
        [InlineData("1.2.3", "windows-x64", "Veldador-Setup-1.2.3.exe", 0, Hash)]
        [InlineData("1.2.3", "windows-x64", "Veldador-Setup-1.2.3.exe", 34359738369, Hash)]
        [InlineData("1.2.3", "windows-x64", "Veldador-Setup-1.2.3.exe", 10, "0123456789abcdef")]
        [InlineData("1.2.3", "windows-x64", "Veldador-Setup-1.2.3.exe", 10, "g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
        public void RejectsAReleaseThatBreaksARule(string version, string platform, string file, long bytes, string sha256)
        {
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => Release.Parse(Json(version, platform, file, bytes, sha256)));
            Assert.Equal("The update information is invalid. Please retry later.", error.Message);
        }

        [Theory]
        [InlineData("0.0.0", true)]
        [InlineData("9999.20.3", true)]
        [InlineData("1.2", false)]
        [InlineData("1.2.3.4", false)]
        [InlineData("12345.0.0", false)]
        [InlineData("1..2", false)]
        [InlineData("../1.2", false)]
        [InlineData("1.2.3\n", false)]
        [InlineData("v1.2.3", false)]
        [InlineData(null, false)]
        public void VersionsAreThreeShortNumberGroups(string version, bool valid)
        {
            // A valid version is three dot-separated groups of one to four digits with nothing
            // around them. 9999 passes, 12345 fails, and null gives false instead of throwing.
            Assert.Equal(valid, Release.ValidVersion(version));
        }

        [Fact]
        public void AnInvalidInstalledVersionBuildsNoGamePath()
        {
            // The installed version goes through the same check, so a value such as ../../bin
            // yields this exception instead of a path.
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => Release.GamePath("/games/Veldador", "../../bin"));
            Assert.Equal("Invalid installed version.", error.Message);
        }
    }
}
