namespace X3
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Iterative deepening alpha-beta with quiescence on captures and a transposition table, which
    /// stops when the time budget is spent.
    /// </summary>
    internal class Search
    {
        private const int Mate = 30000, Infinity = 32000, Exact = 0, Lower = 1, Upper = 2, Size = 1 << 20;

        private readonly (ulong Key, int Depth, int Score, int Bound)[] table = new (ulong, int, int, int)[Size];
        private Board board;
        private GeneratorType generator;
        private bool hash, random, aborted;
        private long budget, nodes;
        private Stopwatch clock;

        /// <summary>
        /// The score of the last search, for the side to move at its root.
        /// </summary>
        public int Score { get; private set; }

        /// <summary>
        /// The best move of the side to move, found within budget milliseconds; with post, a line
        /// a finished depth: DEPTH SCORE TIME NODES PV.
        /// </summary>
        public Move Think(Board board, GeneratorType generator, bool hash, bool random, long budget, StringBuilder post)
        {
            (this.board, this.generator, this.hash, this.random, this.budget) = (board, generator, hash, random, budget);
            (aborted, nodes, clock) = (false, 0, Stopwatch.StartNew());
            Move[] moves = board.Moves(generator).ToArray();
            Move best = moves[0];
            for (int depth = 1; depth < 64 && !aborted; depth++)
            {
                int alpha = -Infinity;
                foreach (Move m in moves.OrderBy(m => m.Equals(best) ? 0 : 1).ToArray())
                {
                    board.Make(m);
                    int score = -AlphaBeta(depth - 1, -Infinity, -alpha, 1);
                    board.Unmake();
                    if (score > alpha && !aborted)
                    {
                        (alpha, best) = (score, m);
                    }
                }
                Score = alpha > -Infinity ? alpha : Score;
                post?.Append(aborted ? "" : $"{depth} {alpha} {clock.ElapsedMilliseconds / 10} {nodes} {best}\n");
                aborted |= clock.ElapsedMilliseconds * 2 > budget || Math.Abs(alpha) > Mate - 100;
            }
            return best;
        }

        private int AlphaBeta(int depth, int alpha, int beta, int ply)
        {
            if (board.HalfMoves >= 100 || board.Repetitions() > 0)
            {
                return 0;
            }
            bool check = board.InCheck(board.Side);
            if (depth + (check ? 1 : 0) <= 0)
            {
                return Quiesce(alpha, beta);
            }
            if (Count())
            {
                return 0;
            }
            var entry = table[board.Hash % Size];
            int stored = Shift(entry.Score, -ply);
            if (hash && entry.Key == board.Hash && entry.Depth >= depth
                && (entry.Bound == Exact || (entry.Bound == Lower && stored >= beta) || (entry.Bound == Upper && stored <= alpha)))
            {
                return stored;
            }
            int start = alpha, best = -Infinity;
            foreach (Move m in board.Moves(generator))
            {
                board.Make(m);
                int score = -AlphaBeta(depth - 1 + (check ? 1 : 0), -beta, -alpha, ply + 1);
                board.Unmake();
                best = Math.Max(best, score);
                alpha = Math.Max(alpha, score);
                if (alpha >= beta)
                {
                    break;
                }
            }
            if (best == -Infinity)
            {
                return check ? -Mate + ply : 0;
            }
            if (hash && !aborted)
            {
                table[board.Hash % Size] = (board.Hash, depth, Shift(best, ply), best <= start ? Upper : best >= beta ? Lower : Exact);
            }
            return best;
        }

        private int Quiesce(int alpha, int beta)
        {
            int best = Evaluation.Evaluate(board, random);
            if (Count() || best >= beta)
            {
                return best;
            }
            alpha = Math.Max(alpha, best);
            foreach (Move m in board.Moves(generator).TakeWhile(m => board.Order(m) > 0))
            {
                board.Make(m);
                int score = -Quiesce(-beta, -alpha);
                board.Unmake();
                best = Math.Max(best, score);
                alpha = Math.Max(alpha, score);
                if (alpha >= beta)
                {
                    break;
                }
            }
            return best;
        }

        /// <summary>
        /// Mate scores are kept in the table relative to the position and read back relative to
        /// the root: a mate score grows by ply when stored and shrinks by it when read.
        /// </summary>
        private static int Shift(int score, int ply) => Math.Abs(score) > Mate - 100 ? score + Math.Sign(score) * ply : score;

        /// <summary>
        /// Counts a node; true once the budget is spent.
        /// </summary>
        private bool Count()
        {
            aborted |= ++nodes % 1024 == 0 && clock.ElapsedMilliseconds > budget;
            return aborted;
        }
    }
}
