using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.OracleClient;
using System.Xml;

namespace Bralerio.Shared.DataAccess
{
	/// <summary>
	/// Reads the data source entries of an XML config file and makes the connections, commands and
	/// data adapters of the provider that an entry names. The file holds one entry per key:
	/// &lt;dataSources&gt;&lt;add key="Orders" provider="Odbc" database="CobolRelativity"
	/// connectionString="Driver=SQLite3;Database=orders.db" /&gt;&lt;/dataSources&gt;
	/// </summary>
	internal sealed class DataConfig : IDisposable
	{
		private string dataSourceKey = "";
		private string configFilePath = "";
		private bool preserveConnection = false;
		private XmlElement entry = null;
		private IDbConnection connection = null;

		public event Connected connected;

		#region Connections

		/// <summary>
		/// Returns an unopened connection of the entry for <see cref="DataSourceKey"/>. While
		/// <see cref="PreserveConnection"/> is on, the same connection is handed back on every call.
		/// </summary>
		public IDbConnection CreateConnection()
		{
			if (!preserveConnection)
				return CreateConnection(Entry);

			if (connection == null)
				connection = CreateConnection(Entry);
			return connection;
		}

		/// <summary>
		/// Returns a new unopened connection of the given entry of the given config file. It is
		/// never the kept connection; the caller disposes it.
		/// </summary>
		public IDbConnection CreateConnection(string dataSourceKey, string configFilePath)
		{
			return CreateConnection(ReadEntry(dataSourceKey, configFilePath));
		}

		/// <summary>
		/// Returns a new connection of the given provider with no connection string.
		/// </summary>
		public IDbConnection CreateConnection(DataProviderType dataProviderType)
		{
			switch (dataProviderType)
			{
				case DataProviderType.SQLClient:
					return new SqlConnection();
				case DataProviderType.OleDb:
					return new OleDbConnection();
				case DataProviderType.Odbc:
					return new OdbcConnection();
				case DataProviderType.OracleClient:
					return new OracleConnection();
				default:
					throw new ArgumentOutOfRangeException("dataProviderType", dataProviderType, "Unknown data provider.");
			}
		}

		private IDbConnection CreateConnection(XmlElement dataSource)
		{
			DbConnection conn = (DbConnection)CreateConnection(ParseProvider(dataSource));
			conn.ConnectionString = dataSource.GetAttribute("connectionString");
			conn.StateChange += new StateChangeEventHandler(connection_StateChange);
			return conn;
		}

		private void connection_StateChange(object sender, StateChangeEventArgs e)
		{
			if (e.CurrentState == ConnectionState.Open && connected != null)
				connected(this);
		}

		#endregion Connections

		public IDbCommand CreateCommand(IDbConnection connection)
		{
			return connection.CreateCommand();
		}

		/// <summary>
		/// Returns a data adapter of the connection's own provider.
		/// </summary>
		public IDbDataAdapter CreateDataAdapter(IDbConnection connection)
		{
			if (connection is SqlConnection)
				return new SqlDataAdapter();
			if (connection is OleDbConnection)
				return new OleDbDataAdapter();
			if (connection is OdbcConnection)
				return new OdbcDataAdapter();
			if (connection is OracleConnection)
				return new OracleDataAdapter();
			throw new ArgumentException("Unknown data provider.", "connection");
		}

		#region Config file

		/// <summary>
		/// The entry for <see cref="DataSourceKey"/>, read from the config file when first asked for.
		/// </summary>
		private XmlElement Entry
		{
			get
			{
				if (entry == null)
					entry = ReadEntry(dataSourceKey, configFilePath);
				return entry;
			}
		}

		private static XmlElement ReadEntry(string dataSourceKey, string configFilePath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(configFilePath);

			foreach (XmlElement dataSource in doc.SelectNodes("/dataSources/add"))
			{
				if (dataSource.GetAttribute("key") == dataSourceKey)
					return dataSource;
			}

			throw new ArgumentException(String.Format("The data source key '{0}' is not in the config file '{1}'.",
				dataSourceKey, configFilePath));
		}

		private static DataProviderType ParseProvider(XmlElement dataSource)
		{
			return (DataProviderType)Enum.Parse(typeof(DataProviderType), dataSource.GetAttribute("provider"));
		}

		/// <summary>
		/// Drops the entry read and the kept connection, so the next connection comes from the new
		/// key or file.
		/// </summary>
		private void Reset()
		{
			entry = null;
			Close(true);
		}

		#endregion Config file

		/// <summary>
		/// Closes the kept connection; the next command reopens it. With dispose set, the
		/// connection is also disposed and dropped.
		/// </summary>
		public void Close(bool dispose)
		{
			if (connection == null)
				return;

			connection.Close();
			if (dispose)
			{
				connection.Dispose();
				connection = null;
			}
		}

		public void Dispose()
		{
			Close(true);
		}

		public string DataSourceKey
		{
			get
			{
				return dataSourceKey;
			}
			set
			{
				dataSourceKey = value;
				Reset();
			}
		}

		public string ConfigFilePath
		{
			get
			{
				return configFilePath;
			}
			set
			{
				configFilePath = value;
				Reset();
			}
		}

		public bool PreserveConnection
		{
			get
			{
				return preserveConnection;
			}
			set
			{
				preserveConnection = value;
			}
		}

		public DataProviderType DataProvider
		{
			get
			{
				return ParseProvider(Entry);
			}
		}

		public DatabaseType Database
		{
			get
			{
				return (DatabaseType)Enum.Parse(typeof(DatabaseType), Entry.GetAttribute("database"));
			}
		}
	}
}
