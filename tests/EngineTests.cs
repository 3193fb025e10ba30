/*
 * Drives the engine with protocol commands, either in-process through PerformAction or as a
 * started dotnet process fed on standard input. Each test then checks the text it answers. All
 * settings files go to one temporary folder, made once per test run. The spawned process gets its
 * own subfolder, so its file never mixes with the in-process ones.
 */
namespace X3
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// The jobs of X3, run through its protocol as a GUI runs them; settings live in a folder of
    /// the tests' own.
    /// </summary>
    public class EngineTests
    {
        private const string Kiwipete = "setboard r3k2r/p1ppqpb1/bn2pnp1/3PN3/1p2P3/2N2Q1pP/PPPBBPPP/R3K2R w KQkq - 0 1";
        /// <summary>
        /// The print layout: rank 8 first, '.' for an empty square, then the side to move.
        /// </summary>
        private const string Start = "rnbqkbnr\npppppppp\n........\n........\n........\n........\nPPPPPPPP\nRNBQKBNR\nWhite\n";
        private static readonly string Folder = Directory.CreateTempSubdirectory("x3").FullName;

        static EngineTests()
        {
            // Set in the static constructor so it takes effect before any Settings is built;
            // ApplicationData follows XDG_CONFIG_HOME on platforms that use it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        private static Settings Load(Hashtable table) => new Settings("X3", table, Action.Load);

        private static string Play(Settings settings, params string[] lines)
        {
            ChessEngine engine = new ChessEngine(ref settings);
            // The version given here appears in the myname feature that the started program
            // reports.
            engine.Info("3.16 (draw claims)");
            // Answers are concatenated with nothing between them, so each expected string carries
            // the engine's own newlines.
            return string.Concat(lines.Select(engine.PerformAction));
        }

        private static string Play(params string[] lines) => Play(Load(new Hashtable()), lines);

        private static string Run(string args, string input)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{typeof(ChessEngine).Assembly.Location}\" {args}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // A separate config folder keeps the spawned program's X3.ini apart from files written
            // by in-process tests.
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(Folder, "process");
            using Process process = Process.Start(start);
            process.StandardInput.Write(input);
            // Closing input marks end of input to the program; all output is read before
            // WaitForExit so a full pipe cannot block it.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void StartedProgramAnswersSavesInstallsAndUninstalls()
        {
            string file = Path.Combine(Folder, "process", "X3.ini");
            string output = Run("", "xboard\nprotover 2\npost\nfoo\nquit\n");
            Assert.Contains("feature ping=0 setboard=1 playother=0 san=0 usermove=1 time=1 draw=1 sigint=0 sigterm=0 reuse=1 analyze=0 myname=\"X3 3.16 (draw claims)\" variants=\"normal\" colors=1 ics=0 name=0 pause=0 done=1\n", output);
            Assert.Contains("Error (unknown command): foo\n", output);
            // Post was switched on by the post command and was still in the file after quit.
            Assert.Contains("Post=True", File.ReadAllLines(file));
            Run("u", "");
            Assert.False(File.Exists(file));
            Run("-i", "");
            // Reinstalling writes the defaults sorted by key, showing the uninstall left nothing
            // behind.
            Assert.Equal(new[] { "Generator=Basic", "Hard=False", "Hash=True", "Post=False", "Random=False" }, File.ReadAllLines(file));
        }

        [Fact]
        public void SettingsOverlayTheFileAndFailOnOneThatCannotBeRead()
        {
            new Settings("Round", new Hashtable { ["Post"] = "True" }, Action.Install);
            Settings loaded = new Settings("Round", new Hashtable { ["Post"] = "False", ["Hash"] = "True" }, Action.Load);
            // Post comes out True although the defaults said False, because the installed file
            // wins.
            Assert.Equal(("True", "True", Status.Successful), (loaded["Post"], loaded["Hash"], loaded.Status));
            new Settings("Round", new Hashtable(), Action.Uninstall);
            Assert.False(File.Exists(Path.Combine(Folder, "Round.ini")));
            // A directory in place of the file makes reading fail, which gives Failure.
            Directory.CreateDirectory(Path.Combine(Folder, "Bad.ini"));
            Assert.Equal(Status.Failure, new Settings("Bad", new Hashtable(), Action.Load).Status);
        }

        [Fact]
        public void OptionsChangeTheSettings()
        {
            Settings table = Load(new Hashtable { ["Hash"] = "True" });
            // hash turns the loaded True into False and nopost cancels post, so order matters.
            Play(table, "random", "hash", "post", "nopost", "hard", "computer");
            Assert.Equal(("True", "False", "False", "True"), (table["Random"], table["Hash"], table["Post"], table["Hard"]));
        }

        [Fact]
        public void PerftCountsAgreeForBothGenerators()
        {
            // Perft from the start gives 20 at depth 1 and 8902 at depth 3; test 3 compares both
            // generators on Kiwipete.
            Assert.Equal("20\n8902\nBasic 97862 Incremental 97862 agree\n", Play("perft 1", "perft 3", Kiwipete, "test 3"));
            Assert.Equal("Basic 9467 Incremental 9467 agree\n", Play("setboard r3k2r/Pppp1ppp/1b3nbN/nP6/BBP1P3/q4N2/Pp1P2PP/R2Q1RK1 w kq - 0 1", "test 3"));
            Assert.StartsWith("Incremental 8902 nodes", Play(Load(new Hashtable { ["Generator"] = "Incremental" }), "speed 3"));
        }

        [Fact]
        public void MovesAreListedMadeAndTakenBack()
        {
            Assert.Equal(20, Play("moves").Split(' ').Length);
            Assert.Equal(Start, Play("force", "e2e4", "undo", "print"));
            // The usermove prefix is accepted; force keeps the engine from replying.
            Assert.EndsWith("....P...\n........\nPPPP.PPP\nRNBQKBNR\nBlack\n", Play("force", "usermove e2e4", "print"));
        }

        [Fact]
        public void ErrorsLeaveThePositionAsItWas()
        {
            // Every error prints one line and the final print still shows the start position.
            Assert.Equal("Illegal move: e2e5\nError (bad FEN): setboard nonsense\nError (bad FEN): setboard 8/8/8/8/8/8/8/8 w - - 0 1\n"
                + "Error (bad number): perft x\nError (no move to undo): undo\nError (unknown command): foo 1\n" + Start,
                Play("e2e5", "setboard nonsense", "setboard 8/8/8/8/8/8/8/8 w - - 0 1", "perft x", "undo", "foo 1", "print"));
        }

        [Fact]
        public void BookAnswersGamesFromTheStart()
        {
            Assert.Equal("move e7e5\n", Play("new", "e2e4"));
            Assert.Equal("move d2d4\n", Play("new", "go"));
        }

        [Fact]
        public void WhiteAndBlackSetTheSideToMoveAndX3TheOther()
        {
            Assert.EndsWith("\nWhite\n", Play("new", "white", "print"));
            Assert.StartsWith("move ", Play("new", "time 100", "black", "e7e5"));
        }

        [Theory]
        [InlineData("Basic")]
        [InlineData("Incremental")]
        public void SearchMatesInOneAndSaysSo(string generator)
        {
            Settings table = Load(new Hashtable { ["Generator"] = generator, ["Hash"] = "True" });
            // The rook's a1a8 mates on the back rank, and the result line follows the move.
            Assert.Equal("move a1a8\n1-0 {White mates}\n", Play(table, "new", "setboard 6k1/5ppp/8/8/8/8/8/R5K1 w - - 0 1", "go"));
        }

        [Theory]
        [InlineData("True")]
        [InlineData("False")]
        public void ShortClockSearchPostsAndAnswersALegalMove(string hash)
        {
            string position = "setboard r1bqkbnr/pppp1ppp/2n5/4p3/4P3/5N2/PPPP1PPP/RNBQKB1R w KQkq - 2 3";
            Stopwatch watch = Stopwatch.StartNew();
            // In the xboard protocol, time and otim are in centiseconds, so each side has 5
            // seconds.
            string[] lines = Play(Load(new Hashtable { ["Hash"] = hash }), "new", "force", position, "time 500", "otim 500", "post", "go").Split('\n');
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
            Assert.StartsWith("1 ", lines[0]);
            // Output ends with a newline, so lines[^2] is the last real line, the move, which must
            // be among the legal moves.
            Assert.Contains(lines[^2].Replace("move ", ""), Play(position, "moves").Trim().Split(' '));
        }

        [Theory]
        [InlineData("6k1/5ppp/8/8/8/8/8/R5K1 w - - 0 1", "a1a8", "1-0 {White mates}\n")]
        [InlineData("7k/8/6K1/8/8/8/5Q2/8 w - - 0 1", "f2f7", "1/2-1/2 {Stalemate}\n")]
        [InlineData("8/8/8/4k3/8/8/3nK3/7N w - - 0 1", "e2d2", "1/2-1/2 {Insufficient material}\n")]
        [InlineData("8/8/8/4k3/8/8/4K3/R7 w - - 99 80", "a1a2", "1/2-1/2 {50 move rule}\n")]
        [InlineData("8/8/8/4k3/8/8/4K3/R7 w - - 98 80", "a1a2", "move ")]
        public void GameEndsByTheRules(string fen, string move, string expected)
        {
            Assert.StartsWith(expected, Play("new", "time 100", "setboard " + fen, move));
        }

        [Fact]
        public void RepetitionAndResultStopPlay()
        {
            // The knights return to the start position a third time; the second go adds nothing
            // once the game is over.
            Assert.Equal("1/2-1/2 {3-fold repetition}\n", Play("new", "force", "g1f3", "g8f6", "f3g1", "f6g8", "g1f3", "g8f6", "f3g1", "f6g8", "go", "go"));
            Assert.Equal("", Play("new", "result 1-0 {White resigns}", "e2e4"));
        }

        [Fact]
        public void DrawIsOfferedOnlyWhenBehind()
        {
            // With Black to move against three queens the engine is lost and accepts the
            // opponent's draw; as White it declines.
            Assert.EndsWith("offer draw\n", Play("new", "force", "setboard 4k3/8/8/8/8/8/8/QQQ1K3 b - - 0 1", "time 100", "go", "draw"));
            Assert.DoesNotContain("offer draw", Play("new", "force", "setboard 4k3/8/8/8/8/8/8/QQQ1K3 w - - 0 1", "time 100", "go", "draw"));
        }
    }
}
