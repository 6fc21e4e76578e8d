// Stand-in for the application server's SQL Server data manager: runs the callers' SQL on a SQLite database file.
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server
{
	public class SqliteDataManager: IDataManager
	{
		/// <summary>
		/// The schema of the tables that the module reads, shipped beside it.
		/// </summary>
		private const string SchemaFile = "Security.sql";

		private static readonly Regex IsNull = new Regex(@"\bisnull\s*\(", RegexOptions.IgnoreCase);
		private static readonly Regex SelectTop = new Regex(@"\bselect\s+top\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		// DECLARE @t TABLE (...) INSERT ... IF NOT EXISTS (...) BEGIN INSERT ... END SELECT ...
		private static readonly Regex TableBatch = new Regex(@"^\s*DECLARE\s+(@\w+)\s+TABLE\s*(\(.*?\))\s*(INSERT\s.*?)\s*IF\s+NOT\s+EXISTS\s*(\(.*?\))\s*BEGIN\s*(.*?)\s*END\s*(SELECT\s.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex Variable = new Regex(@"@\w+");

		private readonly string file;

		public SqliteDataManager(string file)
		{
			this.file = file;
			if (!File.Exists(file))
			{
				using (SqliteConnection connection = Open())
				using (SqliteCommand command = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SchemaFile)), connection))
				{
					command.ExecuteNonQuery();
				}
			}
		}

		public string ServerName { get { return "SQLite " + SqliteConnection.SQLiteVersion; } }

		public string DatabaseName { get { return file; } }

		public object GetDataTable(string table, string sql)
		{
			using (SqliteConnection connection = Open())
			using (SqliteCommand command = new SqliteCommand(ToSqlite(sql), connection))
			using (IDataReader reader = command.ExecuteReader())
			{
				DataTable result = new DataTable(table);
				result.Load(reader);
				return result;
			}
		}

		public object GetScalarValue(string sql)
		{
			using (SqliteConnection connection = Open())
			using (SqliteCommand command = new SqliteCommand(ToSqlite(sql), connection))
			{
				return command.ExecuteScalar();
			}
		}

		private SqliteConnection Open()
		{
			SqliteConnection connection = new SqliteConnection("Data Source=" + file);
			connection.Open();
			return connection;
		}

		/// <summary>
		/// Rewrites the T-SQL that the callers send where SQLite reads it differently.
		/// </summary>
		private static string ToSqlite(string sql)
		{
			string[] statements = { sql };
			Match batch = TableBatch.Match(sql);
			if (batch.Success)
			{
				// The table variable becomes a temporary table of this connection.
				statements = new string[] {
					"CREATE TEMP TABLE " + batch.Groups[1].Value + " " + batch.Groups[2].Value,
					batch.Groups[3].Value,
					batch.Groups[5].Value + " WHERE NOT EXISTS " + batch.Groups[4].Value,
					batch.Groups[6].Value };
				for (int i = 0; i < statements.Length; i++)
					statements[i] = Variable.Replace(statements[i], "[$0]");
			}
			for (int i = 0; i < statements.Length; i++)
				statements[i] = SelectTop.Replace(IsNull.Replace(statements[i], "ifnull("), "select $2 limit $1");
			return string.Join(";\n", statements);
		}
	}
}
