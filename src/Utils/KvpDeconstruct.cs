using System.Collections.Generic;

namespace ProjectOrbitalRing.Utils
{
    // KeyValuePair has no Deconstruct on .NET Framework; this extension lets
    // foreach/var destructuring work anyway.
    /// <summary>
    /// 本模组目标为 .NET Framework 4.7.2,需自行补齐对 KeyValuePair 的解构,
    /// 以使 `foreach (var (k, v) in dict)` 模式可用。
    /// </summary>
    public static partial class KvpDeconstruct
    {
        /// <summary>
        /// Lets `foreach (var (k, v) in dict)` compile, since the compiler finds this extension by
        /// pattern.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(
            this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
