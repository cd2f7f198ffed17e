// Stand-in for BellaLin.Framework.Net5 (the maker's framework library, not served by any registry):
// the small extension methods the product's classes use.
using System.Runtime.CompilerServices;

namespace BellaLin.Framework.Net5.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>The largest selected value, or default(TResult) when the sequence is null or empty.</summary>
        public static TResult MaxOrDefault<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            var values = (source ?? []).Select(selector).ToList();
            return values.Count == 0 ? default : values.Max();
        }

        /// <summary>The smallest selected value, or default(TResult) when the sequence is null or empty.</summary>
        public static TResult MinOrDefault<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            var values = (source ?? []).Select(selector).ToList();
            return values.Count == 0 ? default : values.Min();
        }

        /// <summary>
        /// The items that are not null. A tuple item (such as a (dto, converted) pair) counts as null
        /// when any of its elements is null.
        /// </summary>
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T> source)
        {
            return (source ?? []).Where(item => item is not null && !(item is ITuple tuple && HasNullElement(tuple)));
        }

        private static bool HasNullElement(ITuple tuple)
        {
            for (var i = 0; i < tuple.Length; i++)
            {
                if (tuple[i] is null)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public static class IntExtensions
    {
        /// <summary>True when every bit of <paramref name="mask"/> is set in <paramref name="value"/>.</summary>
        public static bool HasSetBits(this int value, int mask)
        {
            return (value & mask) == mask;
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>The message of the exception followed by those of its inner exceptions.</summary>
        public static string CreateFullErrorMessage(this Exception exception)
        {
            var messages = new List<string>();
            for (var current = exception; current != null; current = current.InnerException)
            {
                messages.Add(current.Message);
            }

            return string.Join(" ---> ", messages);
        }
    }
}
