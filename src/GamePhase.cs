namespace X3
{
    /// <summary>
    /// Represents different game phases.
    /// </summary>
    public enum GamePhase
    {
        /// <summary>
        /// Opening game phase.
        /// </summary>
        Oppening,

        /// <summary>
        /// Middle game phase.
        /// </summary>
        Middlegame,

        /// <summary>
        /// Late middle game phase.
        /// </summary>
        LateMiddlegame,

        /// <summary>
        /// End game phase.
        /// </summary>
        Endgame,

        /// <summary>
        /// Late end game phase.
        /// </summary>
        LateEndGame
    }
}
