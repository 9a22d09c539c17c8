/*
 * Declares an empty internal class with no fields or methods.
 */
namespace JustRealSync
{
    internal class ReleaseSyncTask
    {
    }
}
