namespace X3
{
    /// <summary>
    /// Represents different chess figures.
    /// </summary>
    public enum FigureType
    {
        /// <summary>
        /// Invalid value or initial state.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Values are explicit, so reordering members keeps each member's number.
        /// </summary>
        King = 1,
        Queen = 2,
        Rook = 3,
        Bishop = 4,
        Knight = 5,
        Pawn = 6,
        /// <summary>
        /// Head and the castles follow Pawn, keeping piece kinds at 1 to 6.
        /// </summary>
        Head = 7,
        KingSideCastle = 8,
        QueenSideCastle = 9
    }
}
