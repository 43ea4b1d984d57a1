/*
 * Keeps the first element of each key, in order of each key's first appearance, evaluated lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public static class EnumerableExtensions
{
	public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
	{
		return source.GroupBy(keySelector).Select((IGrouping<TKey, TSource> group) => group.First());
	}
}
