namespace X3
{
    /// <summary>
    /// Represents chess side.
    /// </summary>
    public enum FigureColour
    {
        /// <summary>
        /// Invalid value or initial state.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// White side.
        /// </summary>
        White = 1,

        /// <summary>
        /// Black side.
        /// </summary>
        Black = 2,

        /// <summary>
        /// Indicator that denotes other side.
        /// </summary>
        Opposite = 3
    }
}
