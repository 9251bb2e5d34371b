using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace InovarMais.Core.Extensions.Data
{
	public static class DataExtensions
	{
		/// <summary>
		/// One T a row, each property filled from the column of the same name (case ignored).
		/// DBNull and missing columns leave the property alone.
		/// </summary>
		public static List<T> ToTypedList<T>(this DataTable dt) where T : new()
		{
			var props = typeof(T).GetProperties().Where(p => p.CanWrite && dt.Columns.Contains(p.Name)).ToList();
			var list = new List<T>();
			foreach (DataRow row in dt.Rows)
			{
				var item = new T();
				foreach (var p in props)
				{
					if (row[p.Name] != DBNull.Value)
						p.SetValue(item, ConvertTo(row[p.Name], p.PropertyType));
				}
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// Maps the key column to the value column. DBNull gives a null value.
		/// </summary>
		public static Dictionary<int, string> ToDictionary(this DataTable dt, string keyColumn, string valueColumn)
		{
			var d = new Dictionary<int, string>();
			foreach (DataRow row in dt.Rows)
				d[row.Try(keyColumn, 0)] = row.Try(valueColumn);
			return d;
		}

		/// <summary>
		/// The distinct values of a column, in the order they first appear.
		/// </summary>
		public static List<object> Distinct(this DataTable dt, string column)
		{
			return dt.Rows.Cast<DataRow>().Select(r => r[column]).Distinct().ToList();
		}

		/// <summary>
		/// The value of the column as T, or defaultValue when the column is missing or DBNull.
		/// </summary>
		public static T Try<T>(this DataRow row, string column, T defaultValue)
		{
			if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
				return defaultValue;
			return (T)ConvertTo(row[column], typeof(T));
		}

		public static string Try(this DataRow row, string column)
		{
			return row.Try<string>(column, null);
		}

		private static object ConvertTo(object value, Type type)
		{
			if (type.IsEnum)
				return Enum.ToObject(type, value);
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
	}
}
