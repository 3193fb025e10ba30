namespace X3
{
    /// <summary>
    /// Directions used to calculate offsets between
    /// different positions on the game board.
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// Offsets imply a row stride of 12, e.g. NorthEast = 12 + 1 = 13.
        /// </summary>
        All = 0,
        North = 12,
        /// <summary>
        /// Knight steps: NorthNorthEast = 2 * 12 + 1 = 25.
        /// </summary>
        NorthNorthEast = 25,
        NorthEast = 13,
        EastNorthEast = 14,
        East = 1,
        EastSouthEast = -10,
        SouthEast = -11,
        SouthSouthEast = -23,
        South = -12,
        SouthSouthWest = -25,
        SouthWest = -13,
        WestSouthWest = -14,
        West = -1,
        WestNorthWest = 10,
        NorthWest = 11,
        NorthNorthWest = 23
    }
}
