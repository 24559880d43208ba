// Stand-ins for the host's collection helpers (InovarMais.Core.Extensions.Collections).
using System.Collections.Generic;

namespace InovarMais.Core.Extensions.Collections
{
    public static class CollectionExtensions
    {
        public static string ToCsv(this IEnumerable<int> ids)
        {
            return string.Join(",", ids);
        }

        public static TValue Try<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue fallback)
        {
            return dictionary.TryGetValue(key, out TValue value) ? value : fallback;
        }
    }
}
