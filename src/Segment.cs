/*
 * Holds a segment id and its remaining byte budget as read from the segments table.
 */
namespace JustRealSync
{
    internal class Segment
    {
        public Segment(long index, long remainingSpace)
        {
            Index = index;
            RemainingSpace = remainingSpace;
        }

        public long Index { get; set; }
        public long RemainingSpace { get; set; }
    }
}
