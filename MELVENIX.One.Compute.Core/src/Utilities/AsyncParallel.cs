/*
 * Runs an async action for every integer in a half-open range. The lazily produced numbers go to a
 * ForEachAsync extension with a degree of parallelism, 10 by default.
 */
using MELVENIX.One.Compute.Core.Extensions;

namespace MELVENIX.One.Compute.Core.Utilities;

public static class AsyncParallel
{
	public static async Task ForAsync(int fromIncluded, int toExcluded, Func<int, Task> action, int degreeOfParallelism = 10)
	{
		await GetIterationNumbers(fromIncluded, toExcluded).ForEachAsync(action, degreeOfParallelism);
	}

	internal static IEnumerable<int> GetIterationNumbers(int fromIncluded, int toExcluded)
	{
		// An empty range such as (5, 5), or any case where fromIncluded >= toExcluded, yields
		// nothing.
		for (int i = fromIncluded; i < toExcluded; i++) yield return i;
	}
}
