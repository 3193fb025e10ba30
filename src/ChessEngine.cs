/*
 * Reads XBoard commands one line at a time and applies them to the game state held here: the
 * Board, the side X3 plays, the clocks, and the force, book and over flags. PerformAction sorts
 * each line into a command type and hands it to Perform, which changes the state and returns the
 * text to send back, empty when there is none. When a user move or go leaves X3 to move, Reply
 * plays from the opening book or the search, and adds a result line if the game has ended. Bad
 * arguments raise FormatException, which PerformAction turns into an error line.
 */
namespace X3
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Answers the XBoard protocol one line at a time, and plays its side of the game.
    /// </summary>
    internal class ChessEngine
    {
        /// <summary>
        /// Words that name no command of their own.
        /// </summary>
        private static readonly XBoardProtocolCommandType[] Hidden =
        {
            XBoardProtocolCommandType.Noop, XBoardProtocolCommandType.Move, XBoardProtocolCommandType.Umove,
            XBoardProtocolCommandType.Unknown, XBoardProtocolCommandType.Error, XBoardProtocolCommandType.Thinking
        };

        /// <summary>
        /// The features that X3 has a command for.
        /// </summary>
        private static readonly XBoardAcceptedFeature[] Supported =
        {
            XBoardAcceptedFeature.Setboard, XBoardAcceptedFeature.Usermove, XBoardAcceptedFeature.Time, XBoardAcceptedFeature.Draw,
            XBoardAcceptedFeature.Reuse, XBoardAcceptedFeature.Colours, XBoardAcceptedFeature.Done
        };

        private readonly Settings settings;
        private readonly Dictionary<XBoardAcceptedFeature, bool> features = new Dictionary<XBoardAcceptedFeature, bool>();
        private readonly Search search = new Search();
        private Board board = new Board(Board.Start);
        /// <summary>
        /// The colour X3 plays. It is Black after new, so X3 waits for White's first move.
        /// </summary>
        private FigureColour side = FigureColour.Black;
        /// <summary>
        /// force stops Reply from moving, book allows the opening book, and over is set once a
        /// result is known.
        /// </summary>
        private bool force, book = true, over, computer;
        private string name;

        /// <summary>
        /// The moves a time control (0: the whole game), the base and the increment in centiseconds,
        /// and X3's and the opponent's clocks in centiseconds.
        /// </summary>
        private int moves = 40, increment, time = 30000, otim = 30000;

        public ChessEngine(ref Settings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Turns false on quit or on end of input.
        /// </summary>
        public bool Active { get; private set; } = true;

        /// <summary>
        /// A missing or unknown Generator setting falls back to Basic.
        /// </summary>
        private GeneratorType Generator => Enum.TryParse(settings["Generator"] as string, out GeneratorType g) ? g : GeneratorType.Basic;

        public void Info(string version)
        {
            name = settings.Name + " " + version;
        }

        public string PerformAction(string line)
        {
            if (line == null)
            {
                // A null line is taken as the end of input.
                Active = false;
                return "";
            }
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string word = words.Length > 0 ? words[0] : "", arg = words.Length > 1 ? words[1].Trim() : "";
            // The order matters. An empty word is Noop, "usermove" and "nopost" map to their own
            // types, and coordinates such as e2e4 or e7e8q are moves; only after that is the word
            // matched against the enum names. The lowercase test keeps Enum.TryParse from
            // accepting digits or comma lists, and Hidden stops words such as "move" or "error"
            // from naming a command.
            XBoardProtocolCommandType type = word == "" ? XBoardProtocolCommandType.Noop
                : word == "usermove" ? XBoardProtocolCommandType.Umove
                : word == "nopost" ? XBoardProtocolCommandType.Thinking
                : Regex.IsMatch(word, "^[a-h][1-8][a-h][1-8][qrbn]?$") ? XBoardProtocolCommandType.Move
                : word.All(char.IsLower) && Enum.TryParse(word, true, out XBoardProtocolCommandType t) && !Hidden.Contains(t) ? t
                : XBoardProtocolCommandType.Unknown;
            if (type == XBoardProtocolCommandType.Unknown)
            {
                return $"Error (unknown command): {line}\n";
            }
            try
            {
                // Board and argument parsing throw FormatException, and its message goes into the
                // error line, for example "Error (bad FEN): setboard x".
                return Perform(type, word, arg);
            }
            catch (FormatException e)
            {
                return $"Error ({e.Message}): {line}\n";
            }
        }

        private string Perform(XBoardProtocolCommandType type, string word, string arg)
        {
            switch (type)
            {
                case XBoardProtocolCommandType.Protover:
                    // The version is only checked to be a number.
                    Number(arg);
                    // Writes one name=value pair per enum member: myname gets the quoted name,
                    // variants gets "normal", Colours is spelled colors, and every other feature
                    // gets 1 or 0 depending on Supported.
                    return "feature " + string.Join(" ", Enum.GetValues<XBoardAcceptedFeature>().Select(f => (f == XBoardAcceptedFeature.Colours ? "colors" : f.ToString().ToLower()) + "="
                        + (f == XBoardAcceptedFeature.Myname ? $"\"{name}\"" : f == XBoardAcceptedFeature.Variants ? "\"normal\"" : Supported.Contains(f) ? "1" : "0"))) + "\n";
                case XBoardProtocolCommandType.Accepted:
                case XBoardProtocolCommandType.Rejected:
                    // "colors" maps back to Colours, and the letter test keeps numeric names out.
                    // An unknown name throws and so produces an error line.
                    bool known = Enum.TryParse(arg == "colors" ? "Colours" : arg, true, out XBoardAcceptedFeature feature) && arg.All(char.IsLetter);
                    features[known ? feature : throw new FormatException("unknown feature")] = type == XBoardProtocolCommandType.Accepted;
                    return "";
                // Starts from the start position with the book allowed and X3 on Black. The clock
                // resets to 40 moves in 30000 centiseconds (five minutes) with no increment.
                case XBoardProtocolCommandType.New:
                    (board, side, force, book, over) = (new Board(Board.Start), FigureColour.Black, false, true, false);
                    (moves, increment, time, otim) = (40, 0, 30000, 30000);
                    return "";
                case XBoardProtocolCommandType.Quit:
                    Active = false;
                    return "";
                case XBoardProtocolCommandType.Random:
                case XBoardProtocolCommandType.Hash:
                    // Toggles the stored flag. A missing or unreadable value counts as off, so the
                    // first toggle writes "True".
                    settings[type.ToString()] = (!On(type.ToString())).ToString();
                    return "";
                case XBoardProtocolCommandType.Post:
                case XBoardProtocolCommandType.Thinking:
                    settings["Post"] = (type == XBoardProtocolCommandType.Post).ToString();
                    return "";
                case XBoardProtocolCommandType.Hard:
                case XBoardProtocolCommandType.Easy:
                    settings["Hard"] = (type == XBoardProtocolCommandType.Hard).ToString();
                    return "";
                case XBoardProtocolCommandType.Computer:
                    computer = true;
                    return "";
                case XBoardProtocolCommandType.Force:
                    force = true;
                    return "";
                // X3 leaves force mode, takes the side to move, and moves at once through Reply.
                case XBoardProtocolCommandType.Go:
                    (force, side) = (false, board.Side);
                    return Reply();
                case XBoardProtocolCommandType.White:
                case XBoardProtocolCommandType.Black:
                    // Sets the side to move, and X3 takes the other colour, so it waits for the
                    // opponent.
                    board.SetSide(type == XBoardProtocolCommandType.White ? FigureColour.White : FigureColour.Black);
                    side = Board.Other(board.Side);
                    return Reply();
                case XBoardProtocolCommandType.Time:
                    // time and otim arrive in centiseconds.
                    time = Number(arg);
                    return "";
                case XBoardProtocolCommandType.Otim:
                    otim = Number(arg);
                    return "";
                case XBoardProtocolCommandType.Level:
                    string[] level = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Expects three fields: moves per control, the base in minutes or
                    // minutes:seconds, and the increment in seconds. "level 0 2:30 12" gives moves
                    // 0, clocks of 15000 and an increment of 1200.
                    string[] clock = level.Length == 3 ? level[1].Split(':') : throw new FormatException("bad level");
                    (moves, increment) = (Number(level[0]), Number(level[2]) * 100);
                    time = otim = Number(clock[0]) * 6000 + (clock.Length > 1 ? Number(clock[1]) * 100 : 0);
                    return "";
                case XBoardProtocolCommandType.Move:
                    return UserMove(word);
                case XBoardProtocolCommandType.Umove:
                    return UserMove(arg);
                case XBoardProtocolCommandType.Undo:
                    // Takes back one half move. With none played, it reports an error instead of
                    // letting Unmake read an empty list.
                    if (!board.Played.Any())
                    {
                        throw new FormatException("no move to undo");
                    }
                    board.Unmake();
                    return "";
                case XBoardProtocolCommandType.Draw:
                    return search.Score < 0 ? "offer draw\n" : "";
                case XBoardProtocolCommandType.Result:
                    // Set so that Reply stops moving until new or setboard clears it.
                    over = true;
                    return "";
                case XBoardProtocolCommandType.Setboard:
                    (board, book, over) = (new Board(arg), false, false);
                    return "";
                case XBoardProtocolCommandType.Print:
                    return board.ToString();
                case XBoardProtocolCommandType.Perft:
                    return board.Perft(Number(arg), Generator) + "\n";
                case XBoardProtocolCommandType.Moves:
                    return string.Join(" ", board.Moves(Generator)) + "\n";
                case XBoardProtocolCommandType.Test:
                    int depth = Number(arg);
                    // Runs perft with both generators on the same position; the two counts are
                    // expected to match.
                    long basic = board.Perft(depth, GeneratorType.Basic), incremental = board.Perft(depth, GeneratorType.Incremental);
                    return $"Basic {basic} Incremental {incremental} {(basic == incremental ? "agree" : "differ")}\n";
                case XBoardProtocolCommandType.Speed:
                    Stopwatch watch = Stopwatch.StartNew();
                    long nodes = board.Perft(Number(arg), Generator);
                    // The elapsed time is at least 1 ms, so the rate never divides by zero.
                    long ms = Math.Max(1, watch.ElapsedMilliseconds);
                    return $"{Generator} {nodes} nodes {ms} ms {nodes * 1000 / ms} nodes per second\n";
            }
            // Commands with no case here, such as noop, get no answer.
            return "";
        }

        private static int Number(string text) => int.TryParse(text, out int n) ? n : throw new FormatException("bad number");

        private bool On(string key) => bool.TryParse(settings[key] as string, out bool on) && on;

        private string UserMove(string text)
        {
            // A move is accepted only when its text matches a legal move in this position.
            Move? move = Find(text);
            if (move == null)
            {
                return $"Illegal move: {text}\n";
            }
            board.Make(move.Value);
            return Reply();
        }

        /// <summary>
        /// X3's move when it is to move: the book while the game began with new, else the search;
        /// the result line instead when the game is over, and after the move when it ends it.
        /// </summary>
        private string Reply()
        {
            // Does nothing under force, after a result, or when it is the opponent's turn.
            if (force || over || board.Side != side)
            {
                return "";
            }
            // First checks whether the opponent's last move already ended the game.
            string end = End();
            if (over)
            {
                return end;
            }
            StringBuilder post = On("Post") ? new StringBuilder() : null;
            // The book is looked up by the moves played so far, each cut to its first four
            // characters (dropping any promotion letter) and joined with no separator.
            string bookMove = book ? Openings.GetMove(string.Concat(board.Played.Select(m => m.ToString().Substring(0, 4)))) : "";
            Move? move = Find(bookMove);
            if (move == null)
            {
                // The clock's share for each move left in the control, with half of any lead over
                // the opponent and half the increment.
                int left = moves > 0 ? moves - (board.FullMoves - 1) % moves : 30;
                Stopwatch watch = Stopwatch.StartNew();
                // Centiseconds times 10 give milliseconds. With 30000 on both clocks, 40 moves
                // left and no increment, the share is 300000 / 41 = 7317. The lead term counts
                // only when X3 is ahead, and long arithmetic keeps the product from overflowing an
                // int.
                move = search.Think(board, Generator, On("Hash"), On("Random"), (time * 10L + Math.Max(0, time - otim) * 5L) / (left + 1) + increment * 5L, post);
                // Keeps X3's own clock estimate current, in centiseconds, until the next time
                // command replaces it.
                time += increment - (int)(watch.ElapsedMilliseconds / 10);
            }
            board.Make(move.Value);
            // post holds any output the search wrote, and a null builder interpolates as empty.
            // End after the move adds the result line if this move finished the game.
            return $"{post}move {move}\n{End()}";
        }

        /// <summary>
        /// Move? lets a missing match come back as null instead of a default move.
        /// </summary>
        private Move? Find(string text) => board.Moves(Generator).Select(m => (Move?)m).FirstOrDefault(m => m.ToString() == text);

        private string End()
        {
            string result = board.Result(Generator);
            // over follows Result each time, so an unfinished position clears it.
            over = result != null;
            return over ? result + "\n" : "";
        }
    }
}
