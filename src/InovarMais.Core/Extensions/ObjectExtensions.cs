using System.Text.Json;

namespace InovarMais.Core.Extensions
{
	public static class ObjectExtensions
	{
		/// <summary>
		/// A deep copy, made by a JSON round trip of the public properties.
		/// </summary>
		public static T DeepClone<T>(this T obj)
		{
			return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj));
		}
	}
}
