/*
 * Starts real copies of the game as separate processes and checks their printed output. PlayerRuns
 * is an xUnit class fixture whose constructor starts every run at once, so the runs play side by
 * side while each test awaits the Task holding one run's stdout and stderr. Each run has its own
 * prefs file in a fresh temp folder and quits by itself after -wtt-quit-after seconds, or is
 * killed 30 s later. The tests match log lines for hosting and joining by code, refused codes, a
 * map choice carried into a later run, music loading, PNG screenshots and a bomb drop. Dispose
 * waits for the runs and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WeTank.Tests
{
    /// <summary>
    /// Copies of the game started as separate player processes, as a player starts them, all at once when the
    /// first ProcessTests test runs. Each has its own settings file and ends by itself (-wtt-quit-after).
    /// </summary>
    public sealed class PlayerRuns : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each fixture's folder separate, and every run uses it as its
        /// working directory.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wetank-proc-" + Guid.NewGuid().ToString("N"));
        public readonly string CodeFile, ShotDir;
        public readonly Task<string> Host, Joiner, UnknownCode, ShortCode, MapSaved, MapRead, Music, Shots, Bombs;

        public PlayerRuns()
        {
            Directory.CreateDirectory(Dir);
            CodeFile = Path.Combine(Dir, "code.txt");
            ShotDir = Path.Combine(Dir, "shots");
            // The host and the joiner share CodeFile: the host writes its join code there and the
            // joiner finds it through the file. The host quits at 15 s and the joiner at 12, so
            // the joiner leaves first.
            Host = Run("host", "-wtt-host", "-wtt-code-file", CodeFile, "-wtt-name", "Alpha", "-wtt-autopilot",
                       "-wtt-start-tanks", "2", "-wtt-trace", "-wtt-trace-hz", "4", "-wtt-quit-after", "15");
            Joiner = Run("join", "-wtt-join", "-wtt-code-file", CodeFile, "-wtt-name", "Bravo", "-wtt-ready",
                         "-wtt-autopilot", "-wtt-trace", "-wtt-trace-hz", "4", "-wtt-quit-after", "12");
            // Both runs are expected to be refused: 'ZZZZ99' has the full six characters but
            // matches no game, while 'AB' is too short.
            UnknownCode = Run("unknown", "-wtt-join", "ZZZZ99", "-wtt-trace", "-wtt-quit-after", "3.5");
            ShortCode = Run("short", "-wtt-join", "AB", "-wtt-trace", "-wtt-quit-after", "3.5");
            // MapSaved and MapRead share the 'map' prefs name, so the second run reads what the
            // first saved.
            MapSaved = Run("map", "-wtt-practice", "1", "-wtt-map-cycle", "-wtt-quit-after", "8.5");
            // ContinueWith starts the second run only after the first ends, and Unwrap turns the
            // nested task into a plain Task<string>.
            MapRead = MapSaved.ContinueWith(_ => Run("map", "-wtt-practice", "1", "-wtt-quit-after", "2.5")).Unwrap();
            Music = Run("music", "-wtt-musictest", "-wtt-quit-after", "2.5");
            // -batchmode (a Unity player flag) renders shots from the camera at -wtt-shot-size.
            Shots = Run("shots", "-batchmode", "-wtt-shots", ShotDir, "-wtt-shot-interval", "1",
                        "-wtt-shot-size", "320x200", "-wtt-quit-after", "2.5");
            Bombs = Run("bombs", "-wtt-practice", "1", "-wtt-start-tanks", "2", "-wtt-bombtest", "-wtt-trace", "-wtt-quit-after", "20");
        }

        /// <summary>The player built with the tests: stubs/Player/bin/CONFIG/TFM/Player.dll, CONFIG/TFM as this test's.</summary>
        static string PlayerDll()
        {
            // The base directory ends in CONFIG/TFM/, and trimming the final separator makes
            // DirectoryInfo name TFM, with CONFIG as its parent.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Walks up from the test's own folder, trying the same relative path at each level
            // until the dll exists.
            for (DirectoryInfo d = bin; d != null; d = d.Parent)
            {
                string dll = Path.Combine(d.FullName, "stubs", "Player", "bin", bin.Parent.Name, bin.Name, "Player.dll");
                if (File.Exists(dll)) return dll;
            }
            throw new FileNotFoundException("Player.dll not found above " + bin.FullName);
        }

        /// <summary>Runs one copy to its end and returns its output; kills it if it overruns its quit-after by 30 s.</summary>
        async Task<string> Run(string prefs, params string[] args)
        {
            // DOTNET_HOST_PATH, when set, names the dotnet host to launch; otherwise 'dotnet' is
            // looked up on the PATH.
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Dir,
            };
            info.ArgumentList.Add(PlayerDll());
            foreach (string a in args) info.ArgumentList.Add(a);
            // Each run's settings file is named after its prefs argument and sits in the shared
            // folder.
            info.Environment["WETANK_PREFS"] = Path.Combine(Dir, prefs + ".prefs");
            // Reads the token after -wtt-quit-after, which every Run call here passes; invariant
            // culture parses '2.5' the same in any locale.
            float quitAfter = float.Parse(args[Array.IndexOf(args, "-wtt-quit-after") + 1], CultureInfo.InvariantCulture);

            using Process process = Process.Start(info);
            try
            {
                // Both streams start draining before the wait, so a full output pipe cannot stall
                // the child process.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> errors = process.StandardError.ReadToEndAsync();
                // The deadline is quit-after plus 30 s, for example 15 + 30 = 45 s for the host.
                using var overrun = new CancellationTokenSource(TimeSpan.FromSeconds(quitAfter + 30));
                try
                {
                    await process.WaitForExitAsync(overrun.Token);
                }
                catch (OperationCanceledException)
                {
                    // The cancellation becomes a TimeoutException that names the run's arguments.
                    throw new TimeoutException("The player did not quit by itself: " + string.Join(" ", args));
                }
                // The result is stdout followed directly by stderr, with nothing between them.
                return await output + await errors;
            }
            finally
            {
                // This runs on every exit path, the timeout included, and kills the whole process
                // tree of a player still running.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
        }

        public void Dispose()
        {
            // MapSaved is not listed, but MapRead starts only after it ends, so waiting for
            // MapRead covers it too; failures are ignored here because each test sees its run's
            // result through its own await.
            try { Task.WaitAll(Host, Joiner, UnknownCode, ShortCode, MapRead, Music, Shots, Bombs); }
            catch (AggregateException) { }
            // A folder that cannot be deleted because of an IOException is left in place.
            try { Directory.Delete(Dir, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit builds one PlayerRuns for all the tests in this class and disposes of it after them,
    /// so the players start only once.
    /// </summary>
    public class ProcessTests : IClassFixture<PlayerRuns>
    {
        readonly PlayerRuns m_Runs;

        public ProcessTests(PlayerRuns runs)
        {
            m_Runs = runs;
        }

        /// <summary>
        /// Splits on '\n' and trims any '\r', so both CRLF and LF line ends match.
        /// </summary>
        static string[] Lines(string output, string containing) =>
            output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains(containing)).ToArray();

        [Fact]
        public async Task HostedGameIsJoinedByCodeEachCopySeesTheOtherTankMoveAndALeaverEndsTheMatch()
        {
            string host = await m_Runs.Host, joiner = await m_Runs.Joiner;
            // Multiline mode makes $ match at each line end, and \r? allows a CR before it; the
            // code is six capital letters or digits.
            Match hosting = Regex.Match(host, @"\[WeTank:Auto\] Hosting with join code ([A-Z0-9]{6})\r?$", RegexOptions.Multiline);
            Assert.True(hosting.Success, host);
            string code = hosting.Groups[1].Value;
            // The code file must hold the same code the host logged.
            Assert.Equal(code, File.ReadAllText(m_Runs.CodeFile).Trim());
            Assert.Contains("[WeTank:Auto] Auto-joining " + code, joiner);
            Assert.Contains("[WeTank:Auto] Joined.", joiner);
            Assert.Matches(@"\[WeTank:Auto\] NOTICE <color=#[0-9A-F]{6}>Bravo</color> joined", host);
            // The joiner quits first: the host's match, down to one tank, goes back to the lobby.
            Assert.Contains("[WeTank:Auto] NOTICE Not enough tanks left - back to the lobby.", host);
            Assert.Contains("[WeTank:Auto] PHASE Playing -> Lobby", host);

            foreach (string output in new[] { host, joiner })
            {
                // Only TRACE lines taken while playing count, and at least one must list both
                // Alpha and Bravo with their kills.
                string[] playing = Lines(output, "[WeTank:Auto] TRACE").Where(l => l.Contains("phase=Playing")).ToArray();
                Assert.Contains(playing, l => l.Contains("| Alpha k") && l.Contains("| Bravo k"));
                // The other copy's tank is the player tank this copy has no authority over (no '*').
                string[] seen = playing.Select(l => Regex.Match(l, @"\| \d+:Player \(([-\d.]+,[-\d.]+)\)").Groups[1].Value)
                                       .Where(p => p.Length > 0).Distinct().ToArray();
                Assert.True(seen.Length > 1, "the other tank never moved:\n" + output);
            }
        }

        [Fact]
        public async Task JoinWithAnUnknownOrTooShortCodeFailsWithItsMessage()
        {
            string unknown = await m_Runs.UnknownCode, tooShort = await m_Runs.ShortCode;
            const string NotFound = "No game found with that code. Check the code and make sure the host is still in the lobby.";
            Assert.Contains("[WeTank:Auto] FAILED " + NotFound, unknown);
            Assert.Contains("[WeTank:Auto] Auto-join failed: " + NotFound, unknown);
            // An unknown code gets as far as a connection attempt, then the flow falls back to the
            // main menu.
            Assert.Contains("[WeTank] Flow Connecting -> MainMenu", unknown);

            const string TooShort = "Enter the join code the host sees in their lobby.";
            Assert.Contains("[WeTank:Auto] FAILED " + TooShort, tooShort);
            Assert.Contains("[WeTank:Auto] Auto-join failed: " + TooShort, tooShort);
            Assert.DoesNotContain("-> Connecting", tooShort);   // refused before any connection attempt
        }

        [Fact]
        public async Task MapSwitchedInOneRunIsTheLobbyArenaOfTheNext()
        {
            string first = await m_Runs.MapSaved, second = await m_Runs.MapRead;
            Match switched = Regex.Match(first, @"\[WeTank:Auto\] MAP host switches to \d+ \((.+?)\)");
            Assert.True(switched.Success, first);
            // The arena the second run's practice lobby stands on: the last one built before it is in session.
            int inSession = second.IndexOf("[WeTank] Flow Connecting -> InSession", StringComparison.Ordinal);
            Assert.True(inSession > 0, second);
            string arena = Lines(second.Substring(0, inSession), "[WeTank] Arena: ").Last();
            // The arena line must start with the map name the first run switched to, followed by '
            // ('.
            Assert.StartsWith("[WeTank] Arena: " + switched.Groups[1].Value + " (", arena);
        }

        [Fact]
        public async Task MusicTestReportsBothClips()
        {
            string run = await m_Runs.Music;
            foreach (string role in new[] { "jingle", "loop" })
                Assert.Matches(@"\[WeTank:Auto\] MUSICTEST " + role + @" name='[^']+' state=Loaded .* samples=[1-9]\d* .* getData=True", run);
            Assert.Contains("[WeTank:Auto] MUSICTEST done", run);
        }

        [Fact]
        public async Task ScreenshotsArePngFilesOfTheAskedSize()
        {
            await m_Runs.Shots;
            string[] files = Directory.GetFiles(m_Runs.ShotDir, "*.png");
            Assert.NotEmpty(files);
            foreach (string file in files)
            {
                byte[] png = File.ReadAllBytes(file);
                // Every PNG file begins with the signature 0x89 'P' 'N' 'G'.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
                // PNG stores width and height as big-endian 32-bit integers at bytes 16–19 and
                // 20–23, in the IHDR chunk right after the 8-byte signature.
                int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
                int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
                Assert.Equal((320, 200), (width, height));
            }
        }

        [Fact]
        public async Task BombTestDropsABombAndItsOwnerSurvives()
        {
            string run = await m_Runs.Bombs;
            // Expects the start line, a drop by actor 0, and an end line showing the owner alive,
            // no deaths and none of its own bombs left.
            Assert.Contains("[WeTank:Auto] BOMBTEST start near=False", run);
            Assert.Contains("[WeTank:Auto] BOMB drop actor=0 ", run);
            Assert.Contains("[WeTank:Auto] BOMBTEST done alive=True deaths=0 ownBombsLeft=0", run);
        }
    }
}
