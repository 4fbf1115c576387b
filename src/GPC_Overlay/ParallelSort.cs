/*
 * Sorts polygons in place by Bounds.left with a Hoare-style quicksort. Once a range holds 2048 or
 * more elements, its two halves run at once through Parallel.Invoke. For descending order every
 * key is multiplied by -1, so the same comparisons serve both directions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GPC_Overlay
{
    public static class ParallelSort
    {
        // Ranges smaller than this are sorted on the current thread.
        private const int sequentialThreshold = 2048;

        // Sorts the polygons in place by their bounding box's lowest x, ascending or descending.
        public static void QuicksortParallel(List<Polygon> list, bool ascending)
        {
            quicksort(list, 0, list.Count - 1, ascending ? 1 : -1);
        }

        private static void quicksort(List<Polygon> list, int left, int right, int sign)
        {
            if (left >= right)
                return;
            // The middle element is the pivot, taken with the same sign as every key it is
            // compared with.
            double pivot = sign * list[left + (right - left) / 2].Bounds.left;
            int i = left, j = right;
            while (i <= j)
            {
                while (sign * list[i].Bounds.left < pivot) i++;
                while (sign * list[j].Bounds.left > pivot) j--;
                if (i <= j)
                {
                    Polygon swap = list[i];
                    list[i++] = list[j];
                    list[j--] = swap;
                }
            }
            // After partitioning, left..j and i..right don't overlap, so both halves can be sorted
            // at the same time in the same list.
            if (right - left < sequentialThreshold)
            {
                quicksort(list, left, j, sign);
                quicksort(list, i, right, sign);
            }
            else
            {
                Parallel.Invoke(() => quicksort(list, left, j, sign), () => quicksort(list, i, right, sign));
            }
        }
    }
}
