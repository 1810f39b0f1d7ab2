/*
 * Lists four chip modes, numbered 0 to 3 in declaration order.
 */
namespace DorsaTo.Types
{
    public enum ChipMode
    {
        TELVILIO014,
        TELVILIO071,
        TELVILIO057,
        TELVILIO079
    }
}
