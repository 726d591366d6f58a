/*
 * Declares an internal class in this namespace that has no members.
 */
namespace DorlaNix.data.main
{
    internal class LaunchPadUpdateChecker
    {
    }
}
