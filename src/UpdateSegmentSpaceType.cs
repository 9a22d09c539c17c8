/*
 * Defines an internal enum with two values, Increase and Decrease.
 */
namespace JustRealSync
{
    internal enum UpdateSegmentSpaceType { Increase, Decrease };
}
