/*
 * Finds the element of a given rank in a float array by repeated partitioning, reordering the
 * array in place.
 */
namespace IxriVia.Data.Sorting
{
    public static class SortUtils
    {     
        /// <summary>
        /// max is read as an index, so it is the last index, not a count; wanted is a 1-based rank.
        /// Values greater than the pivot move left, so wanted = 1 counts from the largest.
        /// </summary>
        public unsafe static float QuickSelect(float* list, int max, int wanted)
        {
            int first = 0;
            for (; first < max; )
            {
                float barrier = list[first];
                int left = first;
                int right = max;
                while (true)
                {
                    while (list[left] > barrier) ++left;
                    while (list[right] < barrier) --right;
                    if (left >= right) break;
#region swap list[left], list[right];
                    {
                        float temp = list[left];
                        list[left] = list[right];
                        list[right] = temp;
                    }
#endregion
                    ++left;
                    --right;
                }
                // Everything in first..j is now no smaller than the pivot; the search stays in
                // that part, or skips it and lowers the rank by its size.
                int j = right;
                int numHere = j - first + 1;
                if (wanted <= numHere)
                    max = j;
                else
                {
                    first = j + 1;
                    wanted -= numHere;
                }
            }            
            return list[first];
        }
    }
}
