/*
 * Gives each protocol command kind an explicit number from 0 to 33, so values stay fixed if
 * members are reordered.
 */
namespace X3
{
    public enum XBoardProtocolCommandType
    {
        /// <summary>
        /// Noop is 0, so it is the default value.
        /// </summary>
        Noop = 0,
        Xboard = 1,
        Protover = 2,
        Accepted = 3,
        Rejected = 4,
        New = 5,
        Quit = 6,
        Random = 7,
        Hash = 8,
        Force = 9,
        Go = 10,
        White = 11,
        Black = 12,
        Time = 13,
        Otim = 14,
        Move = 15,
        Undo = 16,
        Umove = 17,
        Draw = 18,
        Result = 19,
        Setboard = 20,
        Print = 21,
        Perft = 22,
        Moves = 23,
        /// <summary>
        /// Unknown is 24, not 0 as in the other enums here.
        /// </summary>
        Unknown = 24,
        Error = 25,
        Test = 26,
        Speed = 27,
        Level = 28,
        Post = 29,
        Hard = 30,
        Easy = 31,
        Computer = 32,
        Thinking = 33
    }
}
