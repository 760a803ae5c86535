using SilverlightCRMHelper.Model;

namespace SilverlightCRMHelper
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// The value stored under the key, or the default when there is none.
        /// </summary>
        public static TValue GetItem<TKey, TValue>(this System.Collections.Generic.IEnumerable<KeyValuePair<TKey, TValue>> collection, TKey key)
        {
            foreach (var item in collection)
            {
                if (Equals(item.Key, key))
                    return item.Value;
            }
            return default(TValue);
        }
    }
}
