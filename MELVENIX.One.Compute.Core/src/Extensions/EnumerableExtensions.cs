using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELVENIX.One.Compute.Core.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs action on each item, with at most degreeOfParallelism calls in flight.
        /// </summary>
        public static Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> action, int degreeOfParallelism)
        {
            return Parallel.ForEachAsync(source, new ParallelOptions { MaxDegreeOfParallelism = degreeOfParallelism },
                async (item, _) => await action(item));
        }
    }
}
