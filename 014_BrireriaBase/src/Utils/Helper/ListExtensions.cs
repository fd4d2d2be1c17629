/*
 * Extension helpers for IList that merge items without duplicates, group items into a dictionary,
 * map to a new list and look up strings case-insensitively. The grouping and mapping methods build
 * their results as ObservableCollection instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper
{
    public static class ListExtensions
    {
        public static void TryAddAll<TSource>(this IList<TSource> source, IEnumerable<TSource> items, IEqualityComparer<TSource> comparer = null)
        {
            if (items == null || items.Count() == 0) return;
            if (comparer == null) comparer = EqualityComparer<TSource>.Default;

            // The set is seeded with the existing elements, so an item is appended only if neither
            // the list nor an earlier item of this call already holds an equal value. For example,
            // source [1,2] with items [2,3,3] ends as [1,2,3].
            var hashset = new HashSet<TSource>(source, comparer);
            foreach (var item in items)
            {
                if (hashset.Add(item))
                {
                    source.Add(item);
                }
            }
        }
        /// <summary>
        /// list转dict
        /// </summary>
        public static Dictionary<TKey, IList<TSource>> GroupToDic<TKey, TSource>(this IList<TSource> source,
            Func<TSource, TKey> keySelector)
        {
            Dictionary<TKey, IList<TSource>> dic = new Dictionary<TKey, IList<TSource>>();

            foreach (var item in source)
            {
                TKey key = keySelector(item);
                // Items whose key is null are dropped; the others keep their input order within
                // each group.
                if (key != null)
                {
                    if (dic.TryGetValue(key, out var list))
                    {
                        list.Add(item);
                    }
                    else
                    {
                        var obList = new ObservableCollection<TSource>() { item };
                        dic.Add(key, obList);
                    }
                }

            }

            return dic;
        }


        public static IList<TTarget> ConvertAll<TSource, TTarget>(this IList<TSource> source,
            Func<TSource, TTarget> convert)
        {
            // Results keep the source order, one per input, with no null or duplicate filtering.
            IList<TTarget> targets = new ObservableCollection<TTarget>();
            foreach (var item in source)
            {
                var newone = convert(item);
                targets.Add(newone);
            }

            return targets;
        }

        public static bool ContainsIgnoreCase(this IList<string> list, string value)
        {
            foreach (var item in list)
            {
                // Uses ordinal case-insensitive comparison and returns at the first match; a null
                // value matches a null element.
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
