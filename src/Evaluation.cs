/*
 * Gives a static score for a board from the point of view of the side to move. Phase sorts the
 * position into a game phase by non-pawn material and the move number. Evaluate then adds each
 * piece's value plus placement bonuses chosen by that phase, counting the side to move's pieces as
 * positive and the other side's as negative.
 */
namespace X3
{
    using System;

    /// <summary>
    /// Scores a position in centipawns for the side to move: material, and placement weighted by
    /// the game phase.
    /// </summary>
    internal static class Evaluation
    {
        /// <summary>
        /// Indexed by FigureType; the king is never traded, so it counts nothing.
        /// </summary>
        private static readonly int[] Values = { 0, 0, 900, 500, 330, 320, 100 };
        /// <summary>
        /// Unseeded, so the random term varies from run to run.
        /// </summary>
        private static readonly Random Noise = new Random();

        /// <summary>
        /// Worked out from the pieces left beside the pawns, and the move number.
        /// </summary>
        public static GamePhase Phase(Board board)
        {
            int material = 0;
            foreach (int p in board.Squares)
            {
                // Kings count 0 and border cells are negative, so only queens, rooks and minor
                // pieces add up. The start position gives 2 * (900 + 1000 + 660 + 640) = 6400.
                material += p > 0 && (p & 7) != (int)FigureType.Pawn ? Values[p & 7] : 0;
            }
            if (material > 4000)
            {
                // Above 4000, the first ten moves are the opening and later ones the middlegame.
                return board.FullMoves <= 10 ? GamePhase.Oppening : GamePhase.Middlegame;
            }
            // If each side has a rook and a bishop, the total is 1660, an endgame. A single rook
            // each makes exactly 1000, which is the late endgame.
            return material > 2600 ? GamePhase.LateMiddlegame : material > 1000 ? GamePhase.Endgame : GamePhase.LateEndGame;
        }

        public static int Evaluate(Board board, bool random)
        {
            GamePhase phase = Phase(board);
            bool early = phase <= GamePhase.Middlegame, late = phase >= GamePhase.Endgame;
            // Adds up to 10 centipawns either way; the upper bound 11 of Next is exclusive.
            int score = random ? Noise.Next(-10, 11) : 0;
            for (int square = 26; square < 118; square++)
            {
                int p = board.Squares[square];
                if (p <= 0)
                {
                    continue;
                }
                FigureType type = (FigureType)(p & 7);
                bool white = p >> 3 == (int)FigureColour.White;
                // rank counts from the piece's own back rank, 0 to 7, so Black's eighth rank is 0.
                // forward is that colour's pawn direction.
                int file = square % 12 - 2, rank = white ? square / 12 - 2 : 9 - square / 12, forward = Board.Forward((FigureColour)(p >> 3));
                // 0 in a corner up to 6 on the four central squares.
                int centre = 7 - (Math.Abs(2 * file - 7) + Math.Abs(2 * rank - 7)) / 2;
                int value = Values[(int)type];
                switch (type)
                {
                    case FigureType.Knight:
                    case FigureType.Bishop:
                        // Knights and bishops gain 4 per centre step, plus 15 in the early phases
                        // once they leave the back rank. A white knight on f3 has centre 4 and
                        // gains 16 + 15.
                        value += centre * 4 + (early && rank > 0 ? 15 : 0);
                        break;
                    case FigureType.Queen:
                        value += centre * 2;
                        break;
                    case FigureType.Pawn:
                        // In the late phases, advance pays quadratically: a pawn on rank index 6
                        // gains 36 * 2 = 72, or 144 in LateEndGame. Earlier, d and e pawns gain 5
                        // per rank and all other pawns 1.
                        value += late ? rank * rank * (phase == GamePhase.LateEndGame ? 4 : 2) : (file == 3 || file == 4 ? rank * 5 : rank);
                        break;
                    case FigureType.King:
                        if (early)
                        {
                            int shelter = 0;
                            for (int step = -1; step <= 1; step++)
                            {
                                // Adds 12 for each own pawn on the three squares ahead of the
                                // king, straight or diagonal.
                                shelter += board.Squares[square + forward + step] == Board.Piece((FigureColour)(p >> 3), FigureType.Pawn) ? 12 : 0;
                            }
                            // Adds 20 on the back rank away from the d and e files, and subtracts
                            // 20 for each rank the king has advanced.
                            value += shelter + (rank == 0 && file != 3 && file != 4 ? 20 : 0) - rank * 20;
                        }
                        value += late ? centre * 10 : 0;
                        break;
                }
                // Own pieces add and the opponent's subtract, so the score belongs to the side to
                // move.
                score += white == (board.Side == FigureColour.White) ? value : -value;
            }
            return score;
        }
    }
}
