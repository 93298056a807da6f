using System.IO;
using Xunit;

namespace Veldador.Tests
{
    // The game's own review runs, started from the command line: each builds its test objects,
    // writes its files and quits by itself (0 when its checks pass, 2 when one fails). Checks that
    // read rendered pixels cannot pass, because the Unity stand-in draws nothing.
    [Collection("Game")]
    public class ReviewTests
    {
        [Theory]
        [InlineData("-mob-staging-review", "MobStagingReview/result.txt")]
        [InlineData("-bat-map-review", "BatMapReview/result.txt")]
        [InlineData("-filtered-map-review", "FilteredMapReview/result.txt")]
        [InlineData("-veldador-render-check", "RenderingCheck/coat.png")]
        [InlineData("-veldador-render-check -tree-render-check", "RenderingCheck-tree/coat.png")]
        public void ReviewRunsToItsEndAndQuits(string flag, string file)
        {
            GameRun run = GameRun.Play("", 300, flag);
            Assert.Contains(run.ExitCode, new[] { 0, 2 });
            Assert.True(File.Exists(Path.Combine(run.Data, file)), run.Errors);
        }
    }
}
