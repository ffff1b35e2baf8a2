/*
 * Lists four movement kinds: none, in only, out only, and both.
 */
namespace TeltaVio.Instruction
{
    public enum eMovement
    {
        NoMovement = 0,
        InOnly = 1,
        OutOnly = 2,
        InAndOut = 3,
    }
}
