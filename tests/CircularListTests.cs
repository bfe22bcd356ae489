/*
 * Checks CircularList<long> as a ring buffer. After more adds than its capacity, only the newest
 * items remain, in insertion order. OffsetGet reads from a movable offset and throws past the
 * stored items. ScreenLastData stops at the last stored index.
 */
using System;
using System.Linq;
using BranoNia;
using Xunit;

// CircularList<long>.BufferedPoints is static, so every test that uses CircularList<long> stays
// in this class, where xunit runs them one after another.
public class CircularListTests
{
    /// <summary>
    /// Each value equals its insertion number, 0 to count-1, so the expected values show which
    /// items were kept.
    /// </summary>
    private static CircularList<long> Filled(int capacity, int count)
    {
        var list = new CircularList<long>(capacity);
        for (long i = 0; i < count; i++)
        {
            list.Add(i);
        }
        return list;
    }

    [Fact]
    public void KeepsNewestItemsInOrderAfterWrapping()
    {
        var list = Filled(5, 13);

        Assert.Equal(5, list.Count);
        Assert.Equal(new long[] { 8, 9, 10, 11, 12 }, list.GetList());
        Assert.Equal(8, list.OffsetGet(0));
        Assert.Equal(12, list.OffsetGet(4));
        // A negative position counts back from the newest item.
        Assert.Equal(12, list.OffsetGet(-1));
    }

    [Fact]
    public void BeforeFillingCountsOnlyStoredItems()
    {
        var list = Filled(5, 3);

        Assert.Equal(3, list.Count);
        Assert.Equal(new long[] { 0, 1, 2 }, list.GetList());
        Assert.Equal(2, list.OffsetGet(-1));
        Assert.Empty(new CircularList<long>(5).GetList());
    }

    [Fact]
    public void OffsetShiftsReadsAndBoundsAreEnforced()
    {
        var list = Filled(10, 12);

        list.SetOffsetForGet(3);
        // With capacity 10 and 12 adds, the list holds 2 to 11, so offset 3 makes position 0 read
        // 5 and position 6 read 11.
        Assert.Equal(5, list.OffsetGet(0));
        Assert.Equal(11, list.OffsetGet(6));
        Assert.Throws<Exception>(() => list.OffsetGet(7));

        // A negative offset is expected to leave the offset at 3 without throwing.
        list.SetOffsetForGet(-1);
        Assert.Equal(3, list.iOffset);
        Assert.Throws<Exception>(() => list.SetOffsetForGet(11));
    }

    [Fact]
    public void ScreenLastDataStopsAtLastStoredItem()
    {
        var list = Filled(100, 30);

        Assert.Equal(20, list.ScreenLastData(10, 2.0));
        list.SetOffsetForGet(10);
        // With offset 10 and factor 2.5 the result is 29, the index of the last of the 30 stored
        // items.
        Assert.Equal(29, list.ScreenLastData(10, 2.5));
    }
}
