using System.Collections.Generic;

namespace ProjectOrbitalRing.Utils
{
    // KeyValuePair has no Deconstruct on .NET Framework; this extension lets
    // foreach/var destructuring work anyway.
    public static class KvpDeconstruct
    {
        public static void Deconstruct<TKey, TValue>(
            this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
