/*
 * Progress snapshot with current and total counts for points, size and items, plus the current
 * speed and item name.
 */
namespace CloudStorageService
{
    public struct ProgressStatusData
    {
        public string currentItem;
        public long pointsCurrent;
        public long pointsTotal;
        public long sizeCurrent;
        public long sizeTotal;
        public long itemsCurrent;
        public long itemsTotal;
        public double speedCurrent;
    }
}
