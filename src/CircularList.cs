/*
 * A fixed-capacity ring buffer: once BufferedPoints items are stored, each Add overwrites the
 * oldest one and moves the logical start iFirst forward. Logical index 0 is the oldest kept item,
 * mapped to storage by (idx + iFirst) % BufferedPoints, and negative indices count back from the
 * newest. SetOffsetForGet shifts the window read by OffsetGet and the ScreenLastData pair, so a
 * display can scroll through the stored points.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace BranoNia
{
    public class CircularList<T>
    {
        /// <summary>
        /// Static, so one capacity is shared by every CircularList&lt;T&gt; of the same T, and each
        /// constructor call resets it.
        /// </summary>
        public static int BufferedPoints;

        public int iFirst;
        public int iLast;
        public int iOffset;
        public List<T> Data;

        public CircularList(int bufPoints)
        {
            BufferedPoints = bufPoints;
            Data = new List<T>();
            iFirst = 0;
            iLast = -1;
        }

        public void Clear()
        {
            Data.Clear();
            iFirst = 0;
            iLast = -1;
            iOffset = 0;
        }
   
        public void Add(T Value)
        {
            iLast++;
            // With capacity 3 holding 1,2,3, adding 4 wraps: iLast=0, iFirst=1, storage [4,2,3]
            // reads back as 2,3,4; adding 5 then writes slot 1 and sets iFirst=2.
            if (iLast == BufferedPoints) //Switch to beginning of queue
            {  //Queue full--override first value
                iFirst = 1;
                iLast = 0;
                Data[iLast] = Value;
            }
            else
            {
                if (Data.Count < BufferedPoints)
                    Data.Add(Value); //Create new element.
                else
                {
                    Data[iLast] = Value;
                    iFirst++;
                    if (iFirst == BufferedPoints)
                        iFirst = 0;
                }
            }
        }

        public T Get(int idx)
        {
            // Negative indices count from the end: with Count 3, Get(-1) maps to 2, the newest
            // item.
            if (idx < 0)
                idx = Count + (idx % BufferedPoints);
            if (idx >= Count)
            {
                MessageBox.Show($"取第({idx})个数据，但总共只有{Count}个. 越界了.");
                throw new Exception($"Get({idx}): index exceeded.");
            }

            return Data[(idx + iFirst) % BufferedPoints];
        }

        public int Count
        {
            get
            {
                // Until storage has grown to capacity the item count is iLast+1; after that the
                // buffer reports itself full.
                if (Data.Count < CircularList<T>.BufferedPoints)
                    return iLast + 1;
                else
                    return CircularList<T>.BufferedPoints;
            }
        }

        //When displaying charts, we still want to add all value to the chart since
        //the charts buffered points = 1000k, but we want to show only 1000 points 
        //at most, so we just want to increase the display index.
        public void SetOffsetForGet(int _iOffset)
        {
            if (_iOffset < 0) return;
            if (_iOffset > BufferedPoints)
                throw new Exception("CircularList offset exceeds maximum");
            iOffset = _iOffset;
        }

        public T OffsetGet(int idx)
        {
            if (idx < 0)
                idx = Count + (idx % BufferedPoints);
            idx += iOffset;
            // The offset is added before the range check, so idx plus iOffset must stay below
            // Count.
            if (idx >= Count)
            {
                throw new Exception($"offsetGet({idx}): index exceeded.");
            }
            return Data[(idx + iFirst) % BufferedPoints];
        }

        public T ScreenLastData(int _XMaxPoints, double _XScale)
        {
            // Takes the smaller of the last index reachable past the offset and XMaxPoints*XScale:
            // Count 500, offset 100, 1000 points at scale 0.5 give min(399, 500) = 399.
            var idx = Math.Min(Count - iOffset - 1, (int)(_XMaxPoints * _XScale));
            return OffsetGet(idx);
        }

        public int ScreenLastDataOffsetIndex(int _XMaxPoints, double _XScale)
        {
            var idx = Math.Min(Count - iOffset - 1, (int)(_XMaxPoints * _XScale));
            return idx;
        }

        public List<T> GetList()
        {
            var lst = new List<T>();
            if (this.iLast < 0)
                return lst;

            // Walks from iFirst, wrapping, until it has added the slot at iLast, so the list runs
            // oldest to newest.
            int i = this.iFirst;
            do
            {
                lst.Add(Data[i % CircularList<T>.BufferedPoints]);
            } while ((i++ % CircularList<T>.BufferedPoints) != this.iLast);

            return lst;
        }
        //Return: n of elements in [start,end)
        public List<T> Slice(int jStart, int jEnd)
        {
            var lst = new List<T>();
            if (jEnd > BufferedPoints)
                jEnd = BufferedPoints;
            if (jStart < 0)
                jStart = BufferedPoints + (jStart % BufferedPoints);
            if (jEnd < 0)
                jEnd = BufferedPoints + (jEnd % BufferedPoints);

            // Gives an empty result when the start lies beyond capacity, or when both bounds are
            // non-zero and the start comes after the end.
            if (jStart > BufferedPoints || ((jStart * jEnd > 0) && (jStart > jEnd)))
                return lst;

            int iEnd = iFirst + jEnd;
            for (int i = iFirst + jStart; i < iEnd; i++)
            {
                lst.Add(Data[i % BufferedPoints]);
                // Stops after the newest item, so a range reaching past the stored data is cut
                // short: capacity 5 with 3 items gives Slice(1,5) two elements.
                if ((i % BufferedPoints) == this.iLast)
                    break;
            }
            return lst;
        }
    }
}
