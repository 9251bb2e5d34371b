using System.Collections.Generic;

namespace InovarMais.Core.Extensions.Collections
{
	public static class DictionaryExtensions
	{
		/// <summary>
		/// The value of key, or defaultValue when the key is null or missing or its value is null.
		/// </summary>
		public static TValue Try<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
		{
			TValue value;
			if (key == null || !dictionary.TryGetValue(key, out value) || value == null)
				return defaultValue;
			return value;
		}
	}
}
