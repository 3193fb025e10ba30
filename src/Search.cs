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
        public const int Mate = 30000;
        private const int Infinity = 32000, Exact = 0, Lower = 1, Upper = 2, Size = 1 << 20;

        private readonly (ulong Key, int Depth, int Score, int Bound)[] table = new (ulong, int, int, int)[Size];
        private Board board;
        private GeneratorType generator;
        private bool hash, random, aborted;
        private long budget, nodes;
        private Stopwatch clock;

        /// <summary>
        /// The score of the last finished depth, for the side that moved.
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
            // Mate scores are kept relative to the position, and read back relative to the root.
            int stored = Math.Abs(entry.Score) > Mate - 100 ? entry.Score - Math.Sign(entry.Score) * ply : entry.Score;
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
                int kept = Math.Abs(best) > Mate - 100 ? best + Math.Sign(best) * ply : best;
                table[board.Hash % Size] = (board.Hash, depth, kept, best <= start ? Upper : best >= beta ? Lower : Exact);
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
        /// Counts a node; true once the budget is spent.
        /// </summary>
        private bool Count()
        {
            aborted |= ++nodes % 1024 == 0 && clock.ElapsedMilliseconds > budget;
            return aborted;
        }
    }
}
