/*
 * Holds a chess position and does what the engine needs with it: reading FEN, generating legal
 * moves, playing and taking them back, testing for check, and judging whether the game is over.
 * Pseudo produces candidate moves sorted by Order, and Legal filters them by playing each with
 * Make, testing the mover's king and restoring the position with Unmake. Make pushes one undo
 * record and Unmake pops one, so the two calls must stay paired in last-in-first-out order. Hash
 * is kept in step by XORing random keys on every change, and Repetitions compares it with the
 * hashes saved in the undo records.
 */
namespace X3
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// A position on a 12x12 mailbox: two border squares around the 8x8 board catch every step
    /// that leaves it. A square holds 0 when empty, Border off the board, else colour * 8 + figure.
    /// </summary>
    internal class Board
    {
        public const string Start = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
        /// <summary>
        /// Border is negative, so one sign test tells an off-board cell; empty is 0 and every piece
        /// value is positive.
        /// </summary>
        private const int Border = -1;
        /// <summary>
        /// A letter's index here is its FigureType value: k 1, q 2, r 3, b 4, n 5, p 6. Index 0 is
        /// no figure, which is why parsing accepts only indexes above 0.
        /// </summary>
        private const string Figures = " kqrbnp";

        private static readonly int[] KnightSteps = Steps(Direction.NorthNorthEast, Direction.EastNorthEast, Direction.EastSouthEast, Direction.SouthSouthEast, Direction.SouthSouthWest, Direction.WestSouthWest, Direction.WestNorthWest, Direction.NorthNorthWest);
        private static readonly int[] RookSteps = Steps(Direction.North, Direction.East, Direction.South, Direction.West);
        private static readonly int[] BishopSteps = Steps(Direction.NorthEast, Direction.SouthEast, Direction.SouthWest, Direction.NorthWest);
        /// <summary>
        /// Queens and kings both use this list, and Attacked tells a straight ray from a diagonal
        /// one by looking the step up in RookSteps.
        /// </summary>
        private static readonly int[] KingSteps = RookSteps.Concat(BishopSteps).ToArray();
        /// <summary>
        /// A fixed seed makes the key tables the same from run to run. It must be declared above
        /// the key fields, because static initialisers run in text order and those fields draw from
        /// it.
        /// </summary>
        private static readonly Random Seed = new Random(316);
        /// <summary>
        /// There is one key per piece value and square, with 23 rows of 144 for values 0 to 22; row
        /// 0 keys an empty square. CastleKeys covers all 16 combinations of rights, and PassantKeys
        /// covers every square index, with 0 meaning none.
        /// </summary>
        private static readonly ulong[] PieceKeys = Keys(23 * 144), CastleKeys = Keys(16), PassantKeys = Keys(144);
        private static readonly ulong SideKey = Keys(1)[0];

        /// <summary>
        /// The array is indexed by At(file, rank). Off-board cells stay Border, two deep, so even a
        /// knight's jump from an edge square lands on a negative value inside the array.
        /// </summary>
        public readonly int[] Squares = new int[144];
        /// <summary>
        /// Holds each colour's king square, indexed by (int)colour. Make and Unmake keep it
        /// current, so check tests need no search for the king.
        /// </summary>
        private readonly int[] kings = new int[3];
        /// <summary>
        /// One entry per played move, holding what Unmake cannot work out on its own: the old
        /// content of the target, the old rights, the en passant square, the half-move count and
        /// the hash.
        /// </summary>
        private readonly List<(Move Move, int Captured, int Castling, int EnPassant, int HalfMoves, ulong Hash)> undos = new List<(Move, int, int, int, int, ulong)>();

        /// <summary>
        /// Reads a position in FEN; throws FormatException when it is not one.
        /// </summary>
        public Board(string fen)
        {
            string[] f = fen.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // With fewer than four fields there are no ranks, which fails the test below before
            // f[1] is read, so short input throws FormatException instead of going out of range.
            string[] ranks = f.Length < 4 ? new string[0] : f[0].Split('/');
            if (ranks.Length != 8 || (f[1] != "w" && f[1] != "b"))
            {
                throw new FormatException("bad FEN");
            }
            // Every cell starts as Border; the loop at the end of each rank turns the board
            // squares that hold no piece into 0.
            Array.Fill(Squares, Border);
            for (int rank = 0; rank < 8; rank++)
            {
                int file = 0;
                // FEN lists rank 8 first, so text rank 0 is rank index 7.
                foreach (char c in ranks[7 - rank])
                {
                    int type = Figures.IndexOf(char.ToLower(c));
                    if (c >= '1' && c <= '8')
                    {
                        // A digit skips that many files: "4P3" puts a pawn on file 4 and ends at
                        // file 8.
                        file += c - '0';
                    }
                    else if (type > 0)
                    {
                        // A figure past the eighth file of a rank is passed over.
                        if (file < 8)
                        {
                            Squares[At(file, rank)] = Piece(char.IsUpper(c) ? FigureColour.White : FigureColour.Black, (FigureType)type);
                        }
                        file++;
                    }
                    else
                    {
                        throw new FormatException("bad FEN");
                    }
                }
                // Only a short rank is rejected here; figures beyond the eighth file were passed
                // over above.
                if (file < 8)
                {
                    throw new FormatException("bad FEN");
                }
                for (file = 0; file < 8; file++)
                {
                    Squares[At(file, rank)] = Math.Max(0, Squares[At(file, rank)]);
                }
            }
            Side = f[1] == "w" ? FigureColour.White : FigureColour.Black;
            // Letters OR in the bits K 1, Q 2, k 4, q 8. The "-" is removed first, so "-" alone
            // leaves 0, and a repeated letter only sets its bit again. Any other character throws.
            foreach (char c in f[2].Replace("-", ""))
            {
                Castling |= "KQkq".IndexOf(c) < 0 ? throw new FormatException("bad FEN") : 1 << "KQkq".IndexOf(c);
            }
            // Scans squares 26 to 117 for an empty square whose name matches the field. Border
            // cells never match, and finding none gives 0, which is checked below.
            EnPassant = Enumerable.Range(26, 92).FirstOrDefault(s => Squares[s] == 0 && Name(s) == f[3]);
            // Missing or unreadable counters fall back to 0 half moves and move 1.
            HalfMoves = f.Length > 4 && int.TryParse(f[4], out int half) ? half : 0;
            FullMoves = f.Length > 5 && int.TryParse(f[5], out int full) ? full : 1;
            foreach (FigureColour colour in new[] { FigureColour.White, FigureColour.Black })
            {
                kings[(int)colour] = Array.IndexOf(Squares, Piece(colour, FigureType.King));
                // Each side needs exactly one king, so the index found above is its only square.
                if (Squares.Count(p => p == Piece(colour, FigureType.King)) != 1)
                {
                    throw new FormatException("bad FEN");
                }
            }
            if (EnPassant == 0 && f[3] != "-")
            {
                throw new FormatException("bad FEN");
            }
            // The side, castling and en passant keys go in first. The loop then adds a key for
            // every board square, empty ones included, which matches what Put later XORs out and
            // in.
            Hash = (Side == FigureColour.Black ? SideKey : 0) ^ CastleKeys[Castling] ^ PassantKeys[EnPassant];
            for (int s = 26; s < 118; s++)
            {
                Hash ^= Squares[s] < 0 ? 0 : PieceKeys[Squares[s] * 144 + s];
            }
        }

        public FigureColour Side { get; private set; }

        /// <summary>
        /// Bits 1, 2, 4, 8: White's king side and queen side, then Black's.
        /// </summary>
        private int Castling { get; set; }

        /// <summary>
        /// The square that the last double pawn step passed, else 0.
        /// </summary>
        private int EnPassant { get; set; }

        public int HalfMoves { get; private set; }

        public int FullMoves { get; private set; }

        public ulong Hash { get; private set; }

        /// <summary>
        /// Lists the moves in the order they were played, oldest first.
        /// </summary>
        public IEnumerable<Move> Played => undos.Select(u => u.Move);

        public static FigureColour Other(FigureColour colour) => (FigureColour)(FigureColour.Opposite - colour);

        /// <summary>
        /// The figure takes the low three bits and the colour sits above them, so p &gt;&gt; 3 and
        /// p &amp; 7 split a value back apart.
        /// </summary>
        public static int Piece(FigureColour colour, FigureType type) => (int)colour * 8 + (int)type;

        /// <summary>
        /// For example, 26 gives 26 % 12 - 2 = 0, which is 'a', and 26 / 12 - 2 = 0, which is '1',
        /// so the name is "a1".
        /// </summary>
        public static string Name(int square) => $"{(char)('a' + square % 12 - 2)}{(char)('1' + square / 12 - 2)}";

        /// <summary>
        /// The step of a pawn of the colour.
        /// </summary>
        public static int Forward(FigureColour colour) => colour == FigureColour.White ? (int)Direction.North : (int)Direction.South;

        /// <summary>
        /// Two border rows and columns come first, so a1 is 2 * 12 + 2 = 26 and h8 is 9 * 12 + 9 =
        /// 117. Board loops run from 26 to 117 and skip the Border cells in between.
        /// </summary>
        private static int At(int file, int rank) => (rank + 2) * 12 + file + 2;

        private static int[] Steps(params Direction[] directions) => directions.Select(d => (int)d).ToArray();

        private static ulong[] Keys(int count) => Enumerable.Range(0, count).Select(i => (ulong)Seed.NextInt64()).ToArray();

        /// <summary>
        /// The castling rights that a move from or to the square takes away.
        /// </summary>
        private static int Rights(int square) => square switch { 26 => 2, 30 => 3, 33 => 1, 110 => 8, 114 => 12, 117 => 4, _ => 0 };

        /// <summary>
        /// The legal moves, captures first: Basic makes them all at once in a list, Incremental
        /// hands them out lazily, the captures before the quiet moves are even generated.
        /// </summary>
        public IEnumerable<Move> Moves(GeneratorType type)
        {
            // Basic builds every legal move before returning. Incremental generates each stage
            // only when the caller asks for its first move, so Any or FirstOrDefault can stop
            // after the captures. With Incremental, the caller must restore the position before
            // drawing the next move, because Legal and the later stage read the board at that
            // moment.
            return type == GeneratorType.Basic ? Pseudo(true, true).Where(Legal).ToList() : Staged();
        }

        private IEnumerable<Move> Staged()
        {
            // The capture stage runs first and the quiet stage second. Castling falls in the quiet
            // stage, because Pseudo adds it only when quiets is set.
            foreach (bool captures in new[] { true, false })
            {
                foreach (Move m in Pseudo(captures, !captures).Where(Legal))
                {
                    yield return m;
                }
            }
        }

        /// <summary>
        /// Captures rank by the most valuable victim, then the least valuable attacker; a quiet
        /// move ranks 0.
        /// </summary>
        public int Order(Move m)
        {
            // An en passant capture lands on an empty square, so it is recognised by its target
            // square and a pawn mover, and counted as taking a pawn.
            int victim = Squares[m.To] > 0 ? Squares[m.To] & 7 : m.To == EnPassant && (Squares[m.From] & 7) == (int)FigureType.Pawn ? (int)FigureType.Pawn : 0;
            // With king 1 through pawn 6, a smaller victim number scores higher. Pawn takes queen
            // scores (8 - 2) * 8 + 6 = 54, and queen takes pawn scores (8 - 6) * 8 + 2 = 18. Every
            // capture scores above 0, so captures sort ahead of quiet moves.
            return victim == 0 ? 0 : (8 - victim) * 8 + (Squares[m.From] & 7);
        }

        /// <summary>
        /// Produces moves for the side to move: captures when captures is set, non-captures when
        /// quiets is set, sorted by Order. These moves may still leave the own king in check.
        /// </summary>
        private List<Move> Pseudo(bool captures, bool quiets)
        {
            List<Move> moves = new List<Move>();
            int forward = Forward(Side);
            for (int from = 26; from < 118; from++)
            {
                int p = Squares[from];
                // Skips empty and Border cells (p <= 0) and the opponent's pieces.
                if (p <= 0 || p >> 3 != (int)Side)
                {
                    continue;
                }
                FigureType type = (FigureType)(p & 7);
                if (type == FigureType.Pawn)
                {
                    foreach (int to in new[] { from + forward - 1, from + forward + 1 })
                    {
                        // A diagonal counts when it holds an enemy piece (positive, so not Border)
                        // or is the en passant square.
                        if (captures && ((Squares[to] > 0 && Squares[to] >> 3 != (int)Side) || to == EnPassant))
                        {
                            AddPawn(moves, from, to);
                        }
                    }
                    // rank runs 0 to 7 from White's side. The double step starts only from rank 1
                    // for White or rank 6 for Black, and needs the single-step square empty as
                    // well.
                    int rank = from / 12 - 2;
                    if (quiets && Squares[from + forward] == 0)
                    {
                        AddPawn(moves, from, from + forward);
                        if (rank == (Side == FigureColour.White ? 1 : 6) && Squares[from + 2 * forward] == 0)
                        {
                            moves.Add(new Move(from, from + 2 * forward, FigureType.Unknown));
                        }
                    }
                    continue;
                }
                bool slides = type == FigureType.Queen || type == FigureType.Rook || type == FigureType.Bishop;
                // Queen and king both get KingSteps; only the slides flag separates the queen's
                // rays from the king's single steps.
                int[] steps = type == FigureType.Knight ? KnightSteps : type == FigureType.Rook ? RookSteps : type == FigureType.Bishop ? BishopSteps : KingSteps;
                foreach (int step in steps)
                {
                    // A ray ends at the first Border cell.
                    for (int to = from + step; Squares[to] >= 0; to += step)
                    {
                        // An empty target is added only when quiets is set, and an occupied one
                        // only when captures is set and the piece belongs to the opponent.
                        if (Squares[to] == 0 ? quiets : captures && Squares[to] >> 3 != (int)Side)
                        {
                            moves.Add(new Move(from, to, FigureType.Unknown));
                        }
                        if (Squares[to] != 0 || !slides)
                        {
                            break;
                        }
                    }
                }
            }
            int king = kings[(int)Side], shift = Side == FigureColour.White ? 0 : 2, rook = Piece(Side, FigureType.Rook);
            FigureColour enemy = Other(Side);
            // Castling needs the king on e1 (30) or e8 (114). Clearing quiets here affects only
            // castling, because the piece loop has already finished.
            quiets &= king == (Side == FigureColour.White ? 30 : 114);
            // On the king side, f and g must be empty, the own rook must stand on h, and none of
            // e, f and g may be attacked. This way the king neither castles out of check nor
            // passes through it.
            if (quiets && (Castling >> shift & 1) != 0 && Squares[king + 1] == 0 && Squares[king + 2] == 0 && Squares[king + 3] == rook
                && !Attacked(king, enemy) && !Attacked(king + 1, enemy) && !Attacked(king + 2, enemy))
            {
                moves.Add(new Move(king, king + 2, FigureType.KingSideCastle));
            }
            // On the queen side, b, c and d must be empty, but attacks are tested only on e, d and
            // c, because the king never crosses b.
            if (quiets && (Castling >> shift & 2) != 0 && Squares[king - 1] == 0 && Squares[king - 2] == 0 && Squares[king - 3] == 0 && Squares[king - 4] == rook
                && !Attacked(king, enemy) && !Attacked(king - 1, enemy) && !Attacked(king - 2, enemy))
            {
                moves.Add(new Move(king, king - 2, FigureType.QueenSideCastle));
            }
            return moves.OrderByDescending(Order).ToList();
        }

        private static void AddPawn(List<Move> moves, int from, int to)
        {
            // to / 12 is 2 on rank 1 and 9 on rank 8. A pawn reaching either rank gets four moves,
            // one for each promotion figure.
            if (to / 12 == 2 || to / 12 == 9)
            {
                moves.AddRange(new[] { FigureType.Queen, FigureType.Rook, FigureType.Bishop, FigureType.Knight }.Select(t => new Move(from, to, t)));
            }
            else
            {
                moves.Add(new Move(from, to, FigureType.Unknown));
            }
        }

        private bool Legal(Move m)
        {
            Make(m);
            // Make has already passed the turn, so Other(Side) is the colour that moved. The move
            // is illegal if that colour's king stands attacked.
            bool legal = !InCheck(Other(Side));
            Unmake();
            return legal;
        }

        public bool InCheck(FigureColour colour) => Attacked(kings[(int)colour], Other(colour));

        private bool Attacked(int square, FigureColour by)
        {
            // An enemy pawn attacks from one step behind the square, judged by its own marching
            // direction, one file to either side.
            int pawn = Piece(by, FigureType.Pawn), back = -Forward(by);
            if (Squares[square + back - 1] == pawn || Squares[square + back + 1] == pawn || KnightSteps.Any(s => Squares[square + s] == Piece(by, FigureType.Knight)))
            {
                return true;
            }
            foreach (int step in KingSteps)
            {
                int to = square + step;
                if (Squares[to] == Piece(by, FigureType.King))
                {
                    return true;
                }
                // Walks through empty cells. The ray stops on a piece or on Border, and Border
                // matches no piece.
                while (Squares[to] == 0)
                {
                    to += step;
                }
                // A straight ray may end on an attacking queen or rook; a diagonal one may end on
                // a queen or bishop.
                if (Squares[to] == Piece(by, FigureType.Queen) || Squares[to] == Piece(by, RookSteps.Contains(step) ? FigureType.Rook : FigureType.Bishop))
                {
                    return true;
                }
            }
            return false;
        }

        public void Make(Move m)
        {
            int p = Squares[m.From], forward = Forward(Side);
            bool pawn = (p & 7) == (int)FigureType.Pawn;
            // The record is pushed before anything changes. Its Captured value is 0 for en
            // passant, because Unmake restores the taken pawn separately.
            undos.Add((m, Squares[m.To], Castling, EnPassant, HalfMoves, Hash));
            // A pawn move or a capture resets the 50-move counter. The target is read here before
            // it is overwritten.
            HalfMoves = pawn || Squares[m.To] != 0 ? 0 : HalfMoves + 1;
            // Every board write goes through Put so that Hash follows. A promotion places the
            // chosen figure in the mover's colour instead of the pawn.
            Put(m.To, m.Promotes ? Piece(Side, m.Type) : p);
            Put(m.From, 0);
            if (pawn && m.To == EnPassant)
            {
                // The pawn taken en passant stands one step behind the target, on the mover's side
                // of it.
                Put(m.To - forward, 0);
            }
            if (m.Type == FigureType.KingSideCastle || m.Type == FigureType.QueenSideCastle)
            {
                // The rook lands halfway between the king's start and end squares. From e1 (30) to
                // g1 (32) it goes to 31, which is f1; to c1 (28) it goes to 29, which is d1.
                Put((m.From + m.To) / 2, Squares[m.Rook]);
                Put(m.Rook, 0);
            }
            if ((p & 7) == (int)FigureType.King)
            {
                // The king square must follow the king, so that Legal's InCheck looks at the new
                // square.
                kings[(int)Side] = m.To;
            }
            // The old castling and en passant keys come out and the side key flips here; the keys
            // for the new values go in two lines below.
            Hash ^= CastleKeys[Castling] ^ PassantKeys[EnPassant] ^ SideKey;
            // Squares a1, h1 and e1 (26, 33, 30) clear White's queen side, king side or both
            // rights; a8, h8 and e8 (110, 117, 114) do the same for Black. Testing both ends means
            // a rook captured on its home square also ends that right.
            Castling &= ~(Rights(m.From) | Rights(m.To));
            // A two-rank step spans 24 cells; the square passed is recorded, otherwise 0.
            EnPassant = pawn && Math.Abs(m.To - m.From) == 24 ? m.From + forward : 0;
            Hash ^= CastleKeys[Castling] ^ PassantKeys[EnPassant];
            FullMoves += Side == FigureColour.Black ? 1 : 0;
            // Side flips last, because every step above reads it as the mover's colour.
            Side = Other(Side);
        }

        /// <summary>
        /// Takes back the last move made.
        /// </summary>
        public void Unmake()
        {
            var u = undos[undos.Count - 1];
            Move m = u.Move;
            undos.RemoveAt(undos.Count - 1);
            // Side is flipped back first, so the code below sees the mover again.
            Side = Other(Side);
            FullMoves -= Side == FigureColour.Black ? 1 : 0;
            // A promoted piece turns back into the mover's pawn.
            int p = m.Promotes ? Piece(Side, FigureType.Pawn) : Squares[m.To];
            // Squares are written directly rather than through Put, because Hash is restored whole
            // from the record at the end.
            Squares[m.From] = p;
            Squares[m.To] = u.Captured;
            // u.EnPassant is the value from before the move, which is the square an en passant
            // capture used.
            if ((p & 7) == (int)FigureType.Pawn && m.To == u.EnPassant)
            {
                Squares[m.To - Forward(Side)] = Piece(Other(Side), FigureType.Pawn);
            }
            if (m.Type == FigureType.KingSideCastle || m.Type == FigureType.QueenSideCastle)
            {
                Squares[m.Rook] = Squares[(m.From + m.To) / 2];
                Squares[(m.From + m.To) / 2] = 0;
            }
            if ((p & 7) == (int)FigureType.King)
            {
                kings[(int)Side] = m.From;
            }
            (Castling, EnPassant, HalfMoves, Hash) = (u.Castling, u.EnPassant, u.HalfMoves, u.Hash);
        }

        private void Put(int square, int p)
        {
            // The key for the old content goes out and the key for the new value comes in. Empty
            // is value 0 with its own keys, so both placing and clearing a piece work.
            Hash ^= PieceKeys[Squares[square] * 144 + square] ^ PieceKeys[p * 144 + square];
            Squares[square] = p;
        }

        public void SetSide(FigureColour side)
        {
            // Flips the side key only when the side actually changes, so Hash stays equal to what
            // the constructor would compute.
            Hash ^= side == Side ? 0 : SideKey;
            Side = side;
        }

        /// <summary>
        /// How often the position stood before, since the last capture or pawn move.
        /// </summary>
        public int Repetitions()
        {
            int count = 0;
            // Walks back over the last HalfMoves records, each holding the hash from before its
            // move. This covers only positions since the last capture or pawn move, capped at the
            // records this board holds. From the start, Nf3 Nf6 Ng1 Ng8 gives HalfMoves 4, and the
            // oldest of those four records matches, so the count is 1.
            for (int i = undos.Count - 1; i >= Math.Max(0, undos.Count - HalfMoves); i--)
            {
                count += undos[i].Hash == Hash ? 1 : 0;
            }
            return count;
        }

        public long Perft(int depth, GeneratorType type)
        {
            if (depth <= 1)
            {
                // Depth 1 counts the legal moves without playing them; depth 0 or below counts the
                // position itself.
                return depth < 1 ? 1 : Moves(type).Count();
            }
            long count = 0;
            foreach (Move m in Moves(type))
            {
                Make(m);
                count += Perft(depth - 1, type);
                Unmake();
            }
            return count;
        }

        /// <summary>
        /// The result line when the game is over by the rules, else null.
        /// </summary>
        public string Result(GeneratorType type)
        {
            if (!Moves(type).Any())
            {
                // With no legal move, a king not in check means stalemate. Otherwise the side to
                // move is mated, so Black to move means White has won.
                return !InCheck(Side) ? "1/2-1/2 {Stalemate}" : Side == FigureColour.Black ? "1-0 {White mates}" : "0-1 {Black mates}";
            }
            // 100 half moves without a pawn move or a capture.
            if (HalfMoves >= 100)
            {
                return "1/2-1/2 {50 move rule}";
            }
            // Two earlier occurrences make the current position the third.
            if (Repetitions() >= 2)
            {
                return "1/2-1/2 {3-fold repetition}";
            }
            int[] figures = Squares.Where(p => p > 0).Select(p => p & 7).ToArray();
            // The count includes kings, so with no pawn, rook or queen, three figures or fewer
            // means bare kings or kings plus one minor piece.
            bool insufficient = !figures.Any(t => t == (int)FigureType.Pawn || t == (int)FigureType.Rook || t == (int)FigureType.Queen) && figures.Length <= 3;
            return insufficient ? "1/2-1/2 {Insufficient material}" : null;
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            for (int rank = 7; rank >= 0; rank--)
            {
                for (int file = 0; file < 8; file++)
                {
                    int p = Squares[At(file, rank)];
                    text.Append(p == 0 ? '.' : p >> 3 == (int)FigureColour.White ? char.ToUpper(Figures[p & 7]) : Figures[p & 7]);
                }
                text.Append('\n');
            }
            return text.Append(Side).Append('\n').ToString();
        }
    }
}
