using System.Data;
using System.Linq;

namespace InovarMais.Core
{
	public static class UiExtensions
	{
		/// <summary>
		/// The rows of dt that match the filter, in a table with the same columns.
		/// </summary>
		public static DataTable SelectToDT(DataTable dt, string filter)
		{
			var rows = dt.Select(filter);
			return rows.Any() ? rows.CopyToDataTable() : dt.Clone();
		}
	}
}
