/*
 * Names protocol features with implicit values numbered from Ping at 0 in declaration order.
 */
namespace X3
{
    public enum XBoardAcceptedFeature
    {
        Ping,
        Setboard,
        Playother,
        San,
        Usermove,
        Time,
        Draw,
        Sigint,
        Sigterm,
        Reuse,
        Analyze,
        Myname,
        Variants,
        Colours,
        Ics,
        Name,
        Pause,
        /// <summary>
        /// Done is last, so its value 17 is the highest.
        /// </summary>
        Done
    }
}
