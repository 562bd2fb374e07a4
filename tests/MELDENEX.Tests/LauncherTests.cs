/*
 * Checks how the launcher reads its arguments and which manifests it refuses. Each test builds
 * Options or calls Manifest.Parse on literal input, then compares fields or the thrown message.
 */
using MELDENEX.Launcher;
using Xunit;

namespace MELDENEX.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void AnswersAreSplitTrimmedAndLowercased()
        {
            // Splitting ' Update, ,Play Solo' on commas gives three pieces; the blank one is
            // dropped, and -solo ends up in GameArgs.
            var o = new Options(new[] { "-answer", " Update, ,Play Solo", "-solo" });
            Assert.Equal(new[] { "update", "play solo" }, o.Answers);
            Assert.Equal(new[] { "-solo" }, o.GameArgs);
        }

        [Fact]
        public void AFlagGivenLastGoesToTheGame()
        {
            // -manifest takes its value. -answer is last with nothing after it, so Answers stays
            // empty and -answer joins -connect and 'a b' in GameArgs.
            var o = new Options(new[] { "-manifest", "http://127.0.0.1:1/m.json", "-connect", "a b", "-answer" });
            Assert.Equal("http://127.0.0.1:1/m.json", o.ManifestUrl);
            Assert.Empty(o.Answers);
            Assert.Equal(new[] { "-connect", "a b", "-answer" }, o.GameArgs);
        }

        // Job 6: a bad manifest is refused with its message.
        [Theory]
        [InlineData("{'version':'1','base':'b','files':[{'path':'a\\\\..\\\\x'}]}", "manifest lists a bad path: a/../x")]
        [InlineData("{'version':'1','base':'b','files':[{'path':'/etc/x'}]}", "manifest lists a bad path: /etc/x")]
        [InlineData("{'base':'b','files':[{'path':'a'}]}", "manifest has no version")]
        [InlineData("{'version':'1','base':'b','files':[]}", "manifest lists no files")]
        [InlineData("{'version':'1','files':[{'path':'a'}]}", "manifest has no base URL")]
        public void BadManifestIsRefusedWithItsMessage(string json, string message)
        {
            // Single quotes become double quotes before parsing. In the first case the message
            // shows the backslash path with '/' separators.
            Assert.Equal(message, Assert.ThrowsAny<System.Exception>(() => Manifest.Parse(json.Replace('\'', '"'))).Message);
        }
    }
}
