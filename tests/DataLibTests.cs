/*
 * Checks DataLib against SQLite files reached through ODBC. xUnit builds a new instance for each
 * test, so each test gets its own temp folder, config file and databases. The constructor fills
 * main.db with one orders row and gives other.db an empty table, and Dispose deletes the folder.
 * The Sql and Oracle entries are only used to check which provider objects are created.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.IO;
using Bralerio.Shared.DataAccess;
using Xunit;

namespace Bralerio.Shared.DataAccess.Tests
{
	/// <summary>
	/// Runs DataLib over SQLite files through the ODBC driver SQLite3, with a config file in a temp folder.
	/// </summary>
	public sealed class DataLibTests : IDisposable
	{
		private readonly string folder;
		private readonly string configFile;
		private readonly DataLib lib;

		public DataLibTests()
		{
			// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own
			// folder name.
			folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			configFile = Path.Combine(folder, "dataSources.xml");
			File.WriteAllText(configFile, String.Format(
				"<dataSources>" +
				"<add key=\"Main\" provider=\"Odbc\" database=\"CobolRelativity\" connectionString=\"{0}\" />" +
				"<add key=\"Other\" provider=\"Odbc\" database=\"MSAccess\" connectionString=\"{1}\" />" +
				"<add key=\"Sql\" provider=\"SQLClient\" database=\"SQLServer\" connectionString=\"Data Source=localhost\" />" +
				"<add key=\"Oracle\" provider=\"OracleClient\" database=\"Oracle\" connectionString=\"Data Source=orders\" />" +
				"</dataSources>", OdbcString("main.db"), OdbcString("other.db")));

			lib = new DataLib("Main", configFile);
			lib.ExecuteNonQuery(CommandType.Text, "CREATE TABLE orders (id INTEGER, item TEXT)");
			lib.ExecuteNonQuery(CommandType.Text, "INSERT INTO orders VALUES (1, 'pen')");
			// This connection comes from the "Other" entry, not from lib's key, and the test
			// disposes it itself.
			using (IDbConnection other = lib.GetConnection("Other", configFile))
				lib.ExecuteNonQuery(other, CommandType.Text, "CREATE TABLE other (name TEXT)");
		}

		public void Dispose()
		{
			lib.Dispose();
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Builds the same kind of connection string that the config entries hold, so a test can
		/// also reach a file without the config.
		/// </summary>
		private string OdbcString(string file)
		{
			return "Driver=SQLite3;Database=" + Path.Combine(folder, file);
		}

		[Fact]
		public void ConfiguresByKeyAndFileAndRaisesConnected()
		{
			object sender = null;
			// Starts from the parameterless constructor, so both the key and the file have to be
			// set before the entry can be read.
			DataLib other = new DataLib();
			other.DataSourceKey = "Other";
			other.ConfigFilePath = configFile;
			// The handler records the sender, and the test expects that sender to be the DataLib
			// itself.
			other.connected += delegate(object s) { sender = s; };

			Assert.Equal(DatabaseType.MSAccess, other.Database);
			other.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM other");
			Assert.Same(other, sender);

			// The test expects the error for an unknown key to appear only when the entry is read,
			// with both the key and the file named in the message.
			other.DataSourceKey = "Missing";
			ArgumentException e = Assert.Throws<ArgumentException>(() => other.Database);
			Assert.Contains("Missing", e.Message);
			Assert.Contains(configFile, e.Message);
			other.Dispose();
		}

		[Fact]
		public void RunsNonQueryAndScalarWithParameters()
		{
			// One row is affected, and the parameters bind by position to the two "?" markers.
			Assert.Equal(1, lib.ExecuteNonQuery(CommandType.Text, "INSERT INTO orders VALUES (?, ?)",
				lib.CreateParameter("id", DbType.Int32, 2), lib.CreateParameter("item", DbType.String, "ink", 10)));

			Assert.Equal("ink", lib.ExecuteScalar(CommandType.Text, "SELECT item FROM orders WHERE id = ?",
				lib.CreateParameter("id", DbType.Int32, 2)));
		}

		[Fact]
		public void ReadsDatasetsAndTables()
		{
			Assert.Equal("pen", lib.ExecuteDataset(CommandType.Text, "SELECT item FROM orders").Tables[0].Rows[0][0]);
			Assert.Equal(1, lib.GetDataTable("SELECT * FROM orders").Rows.Count);
			// The second argument names the table; without it the table keeps a default name.
			Assert.Equal("Orders", lib.GetDataTable("SELECT * FROM orders", "Orders").TableName);

			// This overload reads other.db through the key and file passed in, while lib keeps its
			// own key.
			DataTable other = lib.GetDataTable("Other", configFile, "SELECT * FROM other", "Other");
			Assert.Equal("Other", other.TableName);
			Assert.Equal("name", other.Columns[0].ColumnName);
		}

		[Fact]
		public void ReaderClosesOnlyTheConnectionThatDataLibOpened()
		{
			// The reader runs on lib's own connection, and closing the reader is expected to close
			// that connection. A connection the caller opened is expected to stay open.
			IDataReader reader = lib.ExecuteReader(CommandType.Text, "SELECT item FROM orders");
			Assert.True(reader.Read());
			Assert.Equal("pen", reader.GetString(0));
			Assert.Equal(ConnectionState.Open, lib.GetConnection().State);
			reader.Close();
			Assert.Equal(ConnectionState.Closed, lib.GetConnection().State);

			using (IDbConnection connection = lib.GetConnection("Main", configFile))
			{
				connection.Open();
				lib.ExecuteReader(connection, CommandType.Text, "SELECT item FROM orders").Close();
				Assert.Equal(ConnectionState.Open, connection.State);
			}
		}

		[Fact]
		public void RunsInsideTheCallersTransactionAndRollsBack()
		{
			using (IDbConnection connection = lib.GetConnection("Main", configFile))
			{
				connection.Open();
				// Inside the transaction the insert is visible, so both counts are 2. After the
				// rollback the count on the same connection is back to 1.
				IDbTransaction transaction = connection.BeginTransaction();
				lib.ExecuteNonQuery(transaction, CommandType.Text, "INSERT INTO orders VALUES (2, 'ink')");
				// Convert.ToInt64 keeps the assertion independent of the integer type the driver
				// returns for COUNT(*).
				Assert.Equal(2L, Convert.ToInt64(lib.ExecuteScalar(transaction, CommandType.Text, "SELECT COUNT(*) FROM orders")));
				Assert.Equal(2, lib.GetDataTable(transaction, "SELECT * FROM orders").Rows.Count);

				transaction.Rollback();
				Assert.Equal(1L, Convert.ToInt64(lib.ExecuteScalar(connection, CommandType.Text, "SELECT COUNT(*) FROM orders")));
			}
		}

		[Fact]
		public void RunsOnAConnectionStringAndProvider()
		{
			string connectionString = OdbcString("main.db");

			// Both calls point at main.db, so the inserted row makes the count 2.
			lib.ExecuteNonQuery(connectionString, DataProviderType.Odbc, CommandType.Text, "INSERT INTO orders VALUES (?, 'ink')",
				lib.CreateParameter("id", DbType.Int32, 2));
			Assert.Equal(2L, Convert.ToInt64(lib.ExecuteScalar(connectionString, DataProviderType.Odbc, CommandType.Text, "SELECT COUNT(*) FROM orders")));
			using (IDataReader reader = lib.ExecuteReader(connectionString, DataProviderType.Odbc, CommandType.Text, "SELECT item FROM orders WHERE id = 2"))
			{
				Assert.True(reader.Read());
				Assert.Equal("ink", reader.GetString(0));
			}
		}

		[Theory]
		[InlineData("Sql", typeof(SqlCommand), typeof(SqlParameter), typeof(SqlDataAdapter), 42)]
		[InlineData("Main", typeof(OdbcCommand), typeof(OdbcParameter), typeof(OdbcDataAdapter), 42)]
		// OracleCommand has no timeout: its CommandTimeout is always 0.
		[InlineData("Oracle", typeof(OracleCommand), typeof(OracleParameter), typeof(OracleDataAdapter), 0)]
		public void CreatesTheConfiguredProvidersObjects(string key, Type command, Type parameter, Type adapter, int timeout)
		{
			lib.DataSourceKey = key;
			// The timeout is set after the key changes, and each provider's command is expected to
			// carry it.
			lib.CommandTimeout = 42;

			IDbCommand cmd = lib.CreateCommand();
			Assert.IsType(command, cmd);
			Assert.Equal(timeout, cmd.CommandTimeout);

			IDbDataParameter param = lib.CreateParameter("item", DbType.AnsiString, "ink", 10);
			Assert.IsType(parameter, param);
			Assert.Equal("item", param.ParameterName);
			Assert.Equal(DbType.AnsiString, param.DbType);
			Assert.Equal("ink", param.Value);
			Assert.Equal(10, param.Size);

			Assert.IsType(adapter, lib.CreateDataAdapter());
		}

		[Fact]
		public void ReadsAFilesBytesOrNull()
		{
			string file = Path.Combine(folder, "image.bin");
			File.WriteAllBytes(file, new byte[] { 1, 2, 3 });

			Assert.Equal(new byte[] { 1, 2, 3 }, lib.GetImageFromFile(file));
			// A missing file is expected to give null, not an exception.
			Assert.Null(lib.GetImageFromFile(Path.Combine(folder, "missing.bin")));
		}

		[Fact]
		public void StaysUsableAfterCloseAndFollowsTheKey()
		{
			// After Close a query still works. Switching the key sends the next query to other.db,
			// whose table is empty.
			lib.Close();
			Assert.Equal(1L, Convert.ToInt64(lib.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM orders")));

			lib.DataSourceKey = "Other";
			Assert.Equal(0L, Convert.ToInt64(lib.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM other")));
		}
	}
}
