namespace X3
{
    /// <summary>
    /// A move between two squares of the 12x12 board; Type is the promotion figure, a castle, or
    /// Unknown for any other move.
    /// </summary>
    internal struct Move
    {
        public int From;
        public int To;
        public FigureType Type;

        public Move(int from, int to, FigureType type)
        {
            From = from;
            To = to;
            Type = type;
        }

        public bool Promotes => Type >= FigureType.Queen && Type <= FigureType.Knight;

        /// <summary>
        /// Where the rook of a castle stands before it.
        /// </summary>
        public int Rook => Type == FigureType.KingSideCastle ? From + 3 : From - 4;

        public override string ToString()
        {
            string promotion = Promotes ? " qrbn"[(int)Type - 1].ToString() : "";
            return Board.Name(From) + Board.Name(To) + promotion;
        }
    }
}
