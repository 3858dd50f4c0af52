using System;
using System.Collections.Generic;
using System.Linq;

namespace Encore.Utilities
{
    /// <summary>General helpers.</summary>
    public static class Utility
    {
        /// <summary>Sorts the list in place, keeping equal items in their original order.</summary>
        public static void StableSort<T>(this List<T> list)
            where T : IComparable<T>
        {
            // OrderBy is a stable sort, unlike List.Sort.
            var sorted = list.OrderBy(item => item).ToList();
            list.Clear();
            list.AddRange(sorted);
        }
    }
}
