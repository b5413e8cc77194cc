/*
 * Lists the two restore strategies that a restorer configuration can select: Recover or Clone.
 */
namespace altetro
{
    public enum RestoreStrategy
    {
        Recover,
        Clone
    }

}
