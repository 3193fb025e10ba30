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

        public override string ToString()
        {
            string promotion = Type >= FigureType.Queen && Type <= FigureType.Knight ? " qrbn"[(int)Type - 1].ToString() : "";
            return Board.Name(From) + Board.Name(To) + promotion;
        }
    }
}
