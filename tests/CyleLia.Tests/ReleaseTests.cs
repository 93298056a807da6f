using System.IO;
using CyleLia;
using Xunit;

namespace CyleLia.Tests
{
    public class ReleaseTests
    {
        const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Fact]
        public void ParsesAReleaseWhoseFileIsRebuiltFromItsVersion()
        {
            Release release = Release.Parse("{\"version\":\"1.2.3\",\"platform\":\"windows-x64\",\"file\":\"Veldador-Setup-1.2.3.exe\",\"bytes\":10,\"sha256\":\"" + Hash + "\"}");
            Assert.Equal("1.2.3", release.version);
            Assert.Equal(10, release.bytes);
        }
    }
}
