// Stand-in for SQL Server, which cannot run here: not SQL Server's client. A DbProviderFactory
// whose connections are SQLite connections to <folder>/<database>.db, with the folder's other .db
// files attached under their names, and whose commands rewrite the T-SQL forms the queries use
// (top(n), isnull(, name.dbo.table) into SQLite's. SQLite does the work.
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	public class SqlServerFactory : DbProviderFactory
	{
		public static readonly SqlServerFactory Instance = new SqlServerFactory();

		public override DbConnection CreateConnection()
		{
			return new SqlServerConnection();
		}

		public override DbParameter CreateParameter()
		{
			return new SqliteParameter();
		}
	}

	public class SqlServerConnection : SqliteConnection
	{
		public override void Open()
		{
			// A pooled connection would keep the databases attached before.
			ConnectionString = new SqliteConnectionStringBuilder(ConnectionString) { Pooling = false }.ToString();
			base.Open();
			foreach (var file in Directory.GetFiles(Path.GetDirectoryName(DataSource), "*.db"))
			{
				if (Path.GetFileName(file) == Path.GetFileName(DataSource))
					continue;
				using (var cmd = CreateCommand())
				{
					cmd.CommandText = "attach database @file as \"" + Path.GetFileNameWithoutExtension(file) + "\"";
					cmd.Parameters.AddWithValue("@file", file);
					cmd.ExecuteNonQuery();
				}
			}
		}

		protected override DbCommand CreateDbCommand()
		{
			return new SqlServerCommand { Connection = this };
		}
	}

	public class SqlServerCommand : SqliteCommand
	{
		public override string CommandText
		{
			get { return base.CommandText; }
			set { base.CommandText = ToSqlite(value); }
		}

		private static string ToSqlite(string query)
		{
			var top = Regex.Match(query, @"\btop\s*\((\d+)\)", RegexOptions.IgnoreCase);
			if (top.Success)
				query = query.Remove(top.Index, top.Length) + " limit " + top.Groups[1].Value;
			query = Regex.Replace(query, @"\bisnull\(", "ifnull(", RegexOptions.IgnoreCase);
			return Regex.Replace(query, @"\.dbo\.", ".", RegexOptions.IgnoreCase);
		}
	}
}
