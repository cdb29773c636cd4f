/*
 * Checks how the game reads its -wtt- command-line flags by putting a fixed array into
 * CommandLine.Args, reading each parsed value and then restoring the old array.
 */
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void FlagsAndValuesAreRead()
        {
            // CommandLine.Args is static and shared by every test in the process, so the old array
            // is kept here and put back in finally, even when an assertion fails.
            string[] saved = CommandLine.Args;
            try
            {
                CommandLine.Args = new[] { "WeTank", "-wtt-practice", "4", "-wtt-join", "-wtt-code-file", "code.txt",
                                           "-wtt-quit-after", "2.5", "-wtt-name", "Ann", "-wtt-map" };
                Assert.Equal(4, CommandLine.PracticeBots);
                Assert.True(CommandLine.AutoJoin);
                // A flag whose next token is another flag is expected to have no value, here null.
                Assert.Null(CommandLine.JoinCode);            // followed by another flag
                Assert.Equal("code.txt", CommandLine.CodeFile);
                Assert.Equal(2.5f, CommandLine.QuitAfter);
                Assert.Equal("Ann", CommandLine.Name);
                // A value flag in last place, with nothing after it, gives the same -1 as an
                // absent one.
                Assert.Equal(-1, CommandLine.MapIndex);       // last, with no value
                Assert.Equal(-1, CommandLine.CameraView);     // absent
                Assert.False(CommandLine.AutoHost);
                Assert.Null(CommandLine.ScreenshotDir);
            }
            finally
            {
                CommandLine.Args = saved;
            }
        }
    }
}
