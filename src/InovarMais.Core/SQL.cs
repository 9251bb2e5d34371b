using System.Data;
using System.Data.Common;

namespace InovarMais.Core
{
	/// <summary>
	/// Runs queries on the school's databases. The program's start sets Provider and
	/// ConnectionString.
	/// </summary>
	public static class SQL
	{
		public static readonly DbParameter[] EmptyParam = new DbParameter[0];

		public static DbProviderFactory Provider { get; set; }

		/// <summary>
		/// The connection string, with {0} where the database's name goes.
		/// </summary>
		public static string ConnectionString { get; set; }

		public static string GetBdName(BdItem bd)
		{
			return bd.ToString();
		}

		public static DbParameter Parameter<T>(string name, T value)
		{
			var p = Provider.CreateParameter();
			p.ParameterName = "@" + name;
			p.Value = value;
			return p;
		}

		public static DataTable Q(BdItem bd, string query, params DbParameter[] parameters)
		{
			using (var con = Provider.CreateConnection())
			{
				con.ConnectionString = string.Format(ConnectionString, GetBdName(bd));
				con.Open();
				using (var cmd = con.CreateCommand())
				{
					cmd.CommandText = query;
					cmd.Parameters.AddRange(parameters);
					var dt = new DataTable();
					using (var reader = cmd.ExecuteReader())
						dt.Load(reader);
					return dt;
				}
			}
		}
	}
}
