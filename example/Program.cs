/*
 * Creates an orders table in the configured data source and adds three rows through positional
 * parameters. It then prints the row count, the per-item totals from a DataTable and each row
 * through a reader.
 */
using System;
using System.Data;
using Bralerio.Shared.DataAccess;

namespace Bralerio.Shared.DataAccess.Example
{
	/// <summary>
	/// Uses DataLib over the "Orders" entry of dataSources.xml, a SQLite file reached through ODBC.
	/// Run it from this folder, where the config file and orders.db are.
	/// </summary>
	class Program
	{
		static void Main()
		{
			using (DataLib dataLib = new DataLib("Orders", "dataSources.xml"))
			{
				// IF NOT EXISTS lets the program run again on the same orders.db, but each run
				// still inserts three more rows, so the count and totals grow.
				dataLib.ExecuteNonQuery(CommandType.Text, "CREATE TABLE IF NOT EXISTS orders (id INTEGER, item TEXT, quantity INTEGER)");

				string[] items = { "pen", "ink", "paper" };
				for (int i = 0; i < items.Length; i++)
				{
					// ODBC binds "?" markers by position, so the parameters must follow the column
					// order; for i = 1 the row is (2, "ink", 20).
					dataLib.ExecuteNonQuery(CommandType.Text, "INSERT INTO orders (id, item, quantity) VALUES (?, ?, ?)",
						dataLib.CreateParameter("id", DbType.Int32, i + 1),
						dataLib.CreateParameter("item", DbType.String, items[i], 50),
						dataLib.CreateParameter("quantity", DbType.Int32, (i + 1) * 10));
				}

				Console.WriteLine("Orders: {0}", dataLib.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM orders"));

				// Rows come back sorted by item: ink, paper, pen.
				DataTable table = dataLib.GetDataTable("SELECT item, SUM(quantity) AS total FROM orders GROUP BY item ORDER BY item", "Totals");
				Console.WriteLine("Table {0}:", table.TableName);
				foreach (DataRow row in table.Rows)
					Console.WriteLine("  {0} {1}", row["item"], row["total"]);

				Console.WriteLine("Reader:");
				using (IDataReader reader = dataLib.ExecuteReader(CommandType.Text, "SELECT id, item, quantity FROM orders ORDER BY id"))
				{
					while (reader.Read())
						Console.WriteLine("  {0} {1} {2}", reader["id"], reader["item"], reader["quantity"]);
				}
			}
		}
	}
}
