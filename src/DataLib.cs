/*
 * Runs SQL commands through the ADO.NET IDbConnection, IDbCommand and IDbDataParameter interfaces
 * for several providers. A DataConfig instance supplies the connections, commands, adapters and
 * parameters for the configured provider. Every public Execute overload ends in one private worker
 * per kind of result: scalar, DataSet, row count or reader. Overloads can take a connection, a
 * transaction, or a connection string with a provider type; those with none of these use the
 * configuration's connection. The workers share PrepareCommand, which opens the connection if
 * needed, applies the shared timeout and attaches parameters; each worker clears the parameter
 * collection after running. GetDataTable overloads build on ExecuteDataset, and the
 * configuration's connected event is re-raised to this class's subscribers.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.OracleClient;

namespace Bralerio.Shared.DataAccess
{
	/// <summary>
	/// Sealed, with a finalizer that only marks the instance disposed; the configuration is
	/// disposed only through Dispose.
	/// </summary>
	public sealed class DataLib : IDisposable
	{
		/// <summary>
		/// Set in the parameterless constructor, which the other constructor chains to, so it is
		/// non-null for the instance's lifetime; every connection, command, adapter and parameter
		/// comes from it.
		/// </summary>
		private DataConfig dataConfig = null;
		/// <summary>
		/// Lets Dispose be called more than once: a second call skips disposing the configuration.
		/// </summary>
		private bool disposed = false;
		/// <summary>
		/// Copied onto each command in PrepareCommand and CreateCommand, so a change through
		/// CommandTimeout affects only commands prepared after it.
		/// </summary>
		private int cmdTimeout = 300;
		private string dbInUse = "";

		/// <summary>
		/// Raised through dataConfig_connected whenever the configuration raises its own connected
		/// event, with this DataLib as sender instead of the configuration.
		/// </summary>
		public event Connected connected;

		#region Constructors

		/// <summary>
		/// Creates a new instance of the <see cref="DataLib"/> class.
		/// </summary>
		public DataLib()
		{
			dataConfig = new DataConfig();
			// Subscribed before any connection can be requested, so no connected event from the
			// configuration is missed.
			dataConfig.connected += new Connected(dataConfig_connected);
			dataConfig.PreserveConnection = true;
		}

		/// <summary>
		/// Initializes the <see cref="DataLib"/>
		/// An XML config file is used to define key/value pairs pointing to specific Data Providers and connection strings
		/// </summary>
		/// <param name="dataSourceKey"></param>
		/// <param name="configFilePath"></param>
		public DataLib(string dataSourceKey, string configFilePath)
			:this()
		{
			// Runs after the chained parameterless constructor, so the event wiring and
			// PreserveConnection are already in place when the key and file path reach the
			// configuration.
			dataConfig.DataSourceKey = dataSourceKey;
			dataConfig.ConfigFilePath = configFilePath;
		}

		#endregion Constructors

		#region Public ExecuteScalar Methods

        public object ExecuteScalar(CommandType commandType, string commandText)
        {
            // This overload runs on the connection that the configuration keeps. Close or
            // Dispose releases that connection.
            return ExecuteScalar(GetConnection(),
                                commandType, commandText, (IDbDataParameter[])null);
        }

        public object ExecuteScalar(CommandType commandType, string commandText,
                                            params IDbDataParameter[] commandParameters)
        {
            return ExecuteScalar(GetConnection(),
                                commandType, commandText, commandParameters);
        }

        /// <summary>
        /// The caller owns this connection: it is opened here if it is not open, but this path
        /// never closes or disposes it.
        /// </summary>
        public object ExecuteScalar(IDbConnection connection,
                                        CommandType commandType, string commandText)
        {
            return ExecuteScalar(connection,
                                 commandType, commandText, (IDbDataParameter[])null);
        }

        public object ExecuteScalar(IDbConnection connection,
                                        CommandType commandType, string commandText,
                                        params IDbDataParameter[] commandParameters)
        {
            return ExecuteScalar(connection, (IDbTransaction)null, commandType,
                                 commandText, commandParameters);
        }

        public object ExecuteScalar(IDbTransaction transaction, CommandType commandType, string commandText)
        {
            return ExecuteScalar(transaction, commandType,
                                 commandText, (IDbDataParameter[])null);
        }

        /// <summary>
        /// The transaction's own Connection is used so the command and the transaction share one
        /// connection, which providers require; a null transaction throws here.
        /// </summary>
        public object ExecuteScalar(IDbTransaction transaction, CommandType commandType,
                                        string commandText, params IDbDataParameter[] commandParameters)
        {
            return ExecuteScalar(transaction.Connection, transaction, commandType,
                                 commandText, commandParameters);
        }

        /// <summary>
        /// Worker that every ExecuteScalar overload ends in. ExecuteScalar returns the first column
        /// of the first row, null when there are no rows, and DBNull.Value when that column holds a
        /// database NULL.
        /// </summary>
        private object ExecuteScalar(IDbConnection connection, IDbTransaction transaction,
                                        CommandType commandType, string commandText,
                                        params IDbDataParameter[] commandParameters)
        {
            IDbCommand cmd = dataConfig.CreateCommand(connection);

            PrepareCommand(cmd, connection, transaction, commandType,
                                                            commandText, commandParameters);
            object retVal = cmd.ExecuteScalar();
            // Detaches the caller's parameter objects so they can be added to another command;
            // providers such as SqlClient reject a parameter still held by another command's
            // collection.
            cmd.Parameters.Clear();

            return retVal;
        }

        public object ExecuteScalar(string connectionString, DataProviderType dataProviderType, 
										CommandType commandType, string commandText)
        {
            return ExecuteScalar(connectionString, dataProviderType, commandType,
                                                        commandText, (IDbDataParameter[])null);
        }

        /// <summary>
        /// The connection is built from the provider type and the given string, not from the
        /// configuration's key. The using block disposes it even though the result is returned from
        /// inside the block.
        /// </summary>
        public object ExecuteScalar(string connectionString, DataProviderType dataProviderType,
                                        CommandType commandType,
                                        string commandText, params IDbDataParameter[] commandParameters)
        {
            using (IDbConnection connection = dataConfig.CreateConnection(dataProviderType))
            {
                connection.ConnectionString = connectionString;
                connection.Open();

                return ExecuteScalar(connection, commandType, commandText, commandParameters);
            }
        }

		#endregion Public ExecuteScalar Methods

        /// <summary>
        /// Execute a sql query and passes back the first table of the resultset as a data table.
        /// </summary>
        /// <param name="commandText">sql command text</param>
        /// <returns>The first table of the resulting query</returns>
        public DataTable GetDataTable(string commandText, CommandType commandType)
        {
            // Tables[0] throws when the command produces no result set. Otherwise Copy detaches
            // the first table from its DataSet, so the caller can rename it or add it to another
            // DataSet without an ownership error.
            DataSet ds = ExecuteDataset(commandType, commandText);

            return ds.Tables[0].Copy();
        }

        /// <summary>
        /// Execute a sql query and passes back the first table of the resultset as a data table.
        /// </summary>
        /// <param name="commandText">sql command text</param>
        /// <returns>The first table of the resulting query</returns>
        public DataTable GetDataTable(IDbTransaction transaction, string commandText, CommandType commandType)
        {
            // The command runs on transaction.Connection, so the returned table also shows
            // uncommitted changes made earlier in that transaction.
            DataSet ds = ExecuteDataset(transaction, commandType, commandText);

            return ds.Tables[0].Copy();
        }

        /// <summary>
        /// Execute a sql query and passes back the first table of the resultset as a data table.
        /// </summary>
        /// <param name="commandText">sql command text</param>
        /// <param name="tableName">Name of the table to return</param>
        /// <returns>The first table of the resulting query</returns>
        public DataTable GetDataTable(string commandText, CommandType commandType, string tableName)
        {
            // The rename applies to the detached copy, so it cannot clash with other table names
            // in a DataSet.
            DataTable dt = GetDataTable(commandText, commandType);
            dt.TableName = tableName;
            return dt;
        }

        public DataTable GetDataTable(IDbTransaction transaction, string commandText, CommandType commandType, string tableName)
        {
            DataTable dt = GetDataTable(transaction, commandText, commandType);
            dt.TableName = tableName;
            return dt;
        }

        /// <summary>
        /// The command type is fixed to Text, so stored procedure names cannot be run through this
        /// overload.
        /// </summary>
        public DataTable GetDataTable(string commandText)
        {
            DataSet ds = ExecuteDataset(CommandType.Text, commandText);

            return ds.Tables[0].Copy();
        }

        /// <summary>
        /// Execute a sql query and passes back the first table of the resultset as a data table.
        /// </summary>
        /// <param name="dataSourceKey"></param>
        /// <param name="configFilePath"></param>
        /// <param name="commandText">sql command text</param>
        /// <param name="tableName">Name of the table to return</param>
        /// <returns>The first table of the resulting query</returns>
        public DataTable GetDataTable(string dataSourceKey, string configFilePath, string commandText, string tableName)
        {
            // The connection is built from the given key and file path, not from this instance's
            // settings. The using block disposes it after the table is copied out; the returned
            // table needs no connection to stay usable.
            using (IDbConnection conn = GetConnection(dataSourceKey, configFilePath))
            {
                DataTable dt = GetDataTable(conn, commandText);
                dt.TableName = tableName;
                return dt;
            }
        }

        /// <summary>
        /// Execute a sql query and passes back the first table of the resultset as a data table.
        /// </summary>
        /// <param name="commandText">sql command text</param>
        /// <returns>Returns copy of the first table returned if any.</returns>
        public DataTable GetDataTable(IDbConnection connection, string commandText)
        {
            DataSet ds = ExecuteDataset(connection, CommandType.Text, commandText, null);

            return ds.Tables[0].Copy();
        }
        public DataTable GetDataTable(IDbConnection connection, string commandText, string tableName)
        {
            // The table is renamed inside the DataSet before copying, and Copy keeps the name, so
            // the result carries tableName just as in the overloads that rename afterwards.
            DataSet ds = ExecuteDataset(connection, CommandType.Text, commandText, null);
            ds.Tables[0].TableName = tableName;
            return ds.Tables[0].Copy();
        }

        /// <summary>
        /// Execute a sql query and passes back the first table of the resultset as a data table.
        /// </summary>
        /// <param name="commandText">sql command text</param>
        /// <returns>The first table of the resulting query</returns>
        public DataTable GetDataTable(IDbTransaction transaction, string commandText)
        {
            DataSet ds = ExecuteDataset(transaction, CommandType.Text, commandText);

            return ds.Tables[0].Copy();
        }

        /// <summary>
        /// Execute a sql query and passes back the first table of the resultset as a data table.
        /// </summary>
        /// <param name="commandText">sql command text</param>
        /// <param name="tableName">Name of the table to return</param>
        /// <returns>The first table of the resulting query</returns>
        public DataTable GetDataTable(string commandText, string tableName)
        {
            DataTable dt = GetDataTable(commandText);
            dt.TableName = tableName;
            return dt;
        }

        /// <summary>
        /// Execute a sql query and passes back the first table of the resultset as a data table.
        /// </summary>
        /// <param name="commandText">sql command text</param>
        /// <param name="tableName">Name of the table to return</param>
        /// <returns>The first table of the resulting query</returns>
        public DataTable GetDataTable(IDbTransaction transaction, string commandText, string tableName)
        {
            DataTable dt = GetDataTable(transaction, commandText);
            dt.TableName = tableName;
            return dt;
        }
        #region Public ExecuteDataset Methods

        /// <summary>
        /// Executes a command and returns the results as a DataSet object.
        /// Uses a Connection from the connection pool.
        /// </summary>
        /// <param name="commandType">Command type: stored procedure, text, etc.</param>
        /// <param name="commandText">Command to execute</param>
        /// <returns>DataSet object containing results of the command</returns>
        public DataSet ExecuteDataset(CommandType commandType, string commandText)
        {
            // This overload runs on the connection that the configuration keeps. The connection
            // is opened later inside PrepareCommand.
            return ExecuteDataset(GetConnection(),
                                commandType, commandText, (IDbDataParameter[])null);
        }

        public DataSet ExecuteDataset(CommandType commandType, string commandText,
                                            params IDbDataParameter[] commandParameters)
        {
            return ExecuteDataset(GetConnection(),
                                commandType, commandText, commandParameters);
        }

        public DataSet ExecuteDataset(IDbConnection connection,
                                        CommandType commandType, string commandText)
        {
            return ExecuteDataset(connection, commandType,
                                                        commandText, (IDbDataParameter[])null);
        }

        /// <summary>
        /// PrepareCommand opens the caller's connection if needed, and it stays open afterwards.
        /// </summary>
        public DataSet ExecuteDataset(IDbConnection connection,
                                        CommandType commandType, string commandText,
                                        params IDbDataParameter[] commandParameters)
        {
            return ExecuteDataset(connection, (IDbTransaction)null, commandType,
                                 commandText, commandParameters);
        }

        public DataSet ExecuteDataset(IDbTransaction transaction,
                                        CommandType commandType, string commandText)
        {
            return ExecuteDataset(transaction, commandType,
                                 commandText, (IDbDataParameter[])null);
        }

        public DataSet ExecuteDataset(IDbTransaction transaction,
                                        CommandType commandType, string commandText,
                                        params IDbDataParameter[] commandParameters)
        {
            return ExecuteDataset(transaction.Connection, transaction, commandType,
                                 commandText, commandParameters);
        }

        /// <summary>
        /// Worker for every ExecuteDataset overload and, through them, every GetDataTable overload.
        /// Each result set the command returns becomes one table, in order, named Table, Table1 and
        /// so on by the adapter's defaults.
        /// </summary>
        private DataSet ExecuteDataset(IDbConnection connection, IDbTransaction transaction,
                                        CommandType commandType, string commandText,
                                        params IDbDataParameter[] commandParameters)
        {
            IDbCommand cmd = dataConfig.CreateCommand(connection);

            PrepareCommand(cmd, connection, transaction, commandType,
                                                            commandText, commandParameters);

            IDbDataAdapter da = dataConfig.CreateDataAdapter(connection);

            da.SelectCommand = cmd;

            DataSet ds = new DataSet();
            // PrepareCommand has already opened the connection, so Fill leaves it open afterwards;
            // Fill closes only connections it opened itself.
            da.Fill(ds);

            // Same reason as in the scalar worker: the caller's parameters are freed for reuse on
            // another command.
            cmd.Parameters.Clear();

            return (ds);
        }

        public int ExecuteNonQuery(string connectionString, DataProviderType dataProviderType,
			CommandType commandType, string commandText)
        {
            return ExecuteNonQuery(connectionString, dataProviderType, commandType,
                                                        commandText, (IDbDataParameter[])null);
        }

        /// <summary>
        /// The row count is returned after the using block has disposed the connection created
        /// here.
        /// </summary>
        public int ExecuteNonQuery(string connectionString, DataProviderType dataProviderType, CommandType commandType,
                                        string commandText, params IDbDataParameter[] commandParameters)
        {
            using (IDbConnection connection = dataConfig.CreateConnection(dataProviderType))
            {
                connection.ConnectionString = connectionString;
                connection.Open();

                return ExecuteNonQuery(connection, commandType, commandText,
                                                                            commandParameters);
            }
        }

        public int ExecuteNonQuery(IDbConnection connection,
            CommandType commandType, string commandText)
        {
            return ExecuteNonQuery(connection, commandType, commandText, (IDbDataParameter[])null);
        }

        public int ExecuteNonQuery(IDbConnection connection,
                                        CommandType commandType, string commandText,
                                            params IDbDataParameter[] commandParameters)
        {
            return ExecuteNonQuery(connection, (IDbTransaction)null, commandType,
                                                        commandText, commandParameters);
        }

        public int ExecuteNonQuery(IDbTransaction transaction,
            CommandType commandType, string commandText)
        {
            return ExecuteNonQuery(transaction, commandType,
                                                        commandText, (IDbDataParameter[])null);
        }

        public int ExecuteNonQuery(IDbTransaction transaction,
                                        CommandType commandType, string commandText,
                                            params IDbDataParameter[] commandParameters)
        {
            return ExecuteNonQuery(transaction.Connection, transaction, commandType,
                                                        commandText, commandParameters);
        }

        /// <summary>
        /// Worker for every ExecuteNonQuery overload. The result is the provider's affected-row
        /// count; SqlClient, for example, returns -1 for statements such as SELECT, where no row
        /// count applies.
        /// </summary>
        private int ExecuteNonQuery(IDbConnection connection, IDbTransaction transaction,
                                        CommandType commandType, string commandText,
                                            params IDbDataParameter[] commandParameters)
        {
            IDbCommand cmd = dataConfig.CreateCommand(connection);

            PrepareCommand(cmd, connection, transaction, commandType,
                                                            commandText, commandParameters);
            int retval = cmd.ExecuteNonQuery();

            cmd.Parameters.Clear();

            return retval;
        }

        public int ExecuteNonQuery(CommandType commandType, string commandText)
        {
            // This overload runs on the connection that the configuration keeps and leaves it open
            // after the command runs.
            return ExecuteNonQuery(GetConnection(), commandType,
                                                        commandText, (IDbDataParameter[])null);
        }

        public int ExecuteNonQuery(CommandType commandType, string commandText,
                                            params IDbDataParameter[] commandParameters)
        {
            try
            {
                return ExecuteNonQuery(GetConnection(), commandType,
                                                            commandText, commandParameters);
            }
            catch 
            {
                throw;
            }
        }

        public IDataReader ExecuteReader(CommandType commandType, string commandText)
        {
            return ExecuteReader(commandType,
                                                commandText, (IDbDataParameter[])null);
        }

        public IDataReader ExecuteReader(CommandType commandType, string commandText,
                                            params IDbDataParameter[] commandParameters)
        {
            try
            {
                // Internal ownership opens the reader with CommandBehavior.CloseConnection. For
                // example, after ExecuteReader(CommandType.Text, sql), calling Close or Dispose on
                // the reader also closes the connection that GetConnection returned.
                return ExecuteReader(GetConnection(), (IDbTransaction)null, commandType,
                                    commandText, commandParameters, ConnectionOwnership.Internal);
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Worker for every ExecuteReader overload. Ownership decides who closes the connection:
        /// with Internal the connection closes along with the reader, and with External it stays
        /// open for the caller who supplied it or its transaction.
        /// </summary>
        private IDataReader ExecuteReader(IDbConnection connection, IDbTransaction transaction,
                                        CommandType commandType, string commandText,
                                        IDbDataParameter[] commandParameters, ConnectionOwnership connectionOwnership)
        {
            IDbCommand cmd = dataConfig.CreateCommand(connection);
            PrepareCommand(cmd, connection, transaction, commandType,
                                                            commandText, commandParameters);

            IDataReader reader;
            if (connectionOwnership == ConnectionOwnership.External)
            {
                reader = cmd.ExecuteReader();
            }
            else
            {
                reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }

            // Cleared before the caller reads any rows; the command has already run with its input
            // values by this point.
            cmd.Parameters.Clear();

            return reader;
        }

        public IDataReader ExecuteReader(string connectionString, DataProviderType dataProviderType,
			CommandType commandType, string commandText)
        {
            return ExecuteReader(connectionString, dataProviderType, commandType,
                                                        commandText, (IDbDataParameter[])null);
        }

        public IDataReader ExecuteReader(string connectionString, DataProviderType dataProviderType, 
                                            CommandType commandType, string commandText,
                                            params IDbDataParameter[] commandParameters)
        {
            // Not wrapped in using, because on success the reader owns the connection through
            // CloseConnection; only a failure before the reader exists disposes it here.
            IDbConnection connection = dataConfig.CreateConnection(dataProviderType);
            try
            {
                connection.ConnectionString = connectionString;
                connection.Open();

                return ExecuteReader(connection, (IDbTransaction)null, commandType,
                     commandText, commandParameters, ConnectionOwnership.Internal);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public IDataReader ExecuteReader(IDbConnection connection,
            CommandType commandType, string commandText)
        {
            return ExecuteReader(connection, commandType, commandText, (IDbDataParameter[])null);
        }

        public IDataReader ExecuteReader(IDbConnection connection,
                                        CommandType commandType, string commandText,
                                        params IDbDataParameter[] commandParameters)
        {
            // External ownership: the reader leaves the caller's connection open when it is
            // closed.
            return ExecuteReader(connection, (IDbTransaction)null, commandType,
                                        commandText, commandParameters, ConnectionOwnership.External);
        }

        public IDataReader ExecuteReader(IDbTransaction transaction,
            CommandType commandType, string commandText)
        {
            return ExecuteReader(transaction, commandType, commandText, (IDbDataParameter[])null);
        }

        public IDataReader ExecuteReader(IDbTransaction transaction,
                                        CommandType commandType, string commandText,
                                        params IDbDataParameter[] commandParameters)
        {
            return ExecuteReader(transaction.Connection, transaction, commandType,
                                        commandText, commandParameters, ConnectionOwnership.External);
        }

        #endregion Public ExecuteDataset Methods

        /// <summary>
        /// Reads the whole file into one array sized from the stream length. Returns null when the
        /// file is missing or any step fails, because the FileNotFoundException thrown below is
        /// caught by the same handler.
        /// </summary>
        public byte[] GetImageFromFile(string sFilePath)
        {
            try
            {
                if (File.Exists(sFilePath))
                {
                    FileStream fStream = new FileStream(sFilePath, FileMode.Open, FileAccess.Read);
                    byte[] bytes = new byte[fStream.Length];
                    fStream.Read(bytes, 0, (int) fStream.Length);
                    fStream.Close();
                    return bytes;
                }
                else throw new FileNotFoundException("Specified Image file not found!");
            }
            catch
            {
                return null;
            }
        }

        private IDbConnection CreateConnection(DataProviderType dataProviderType)
        {
            return dataConfig.CreateConnection(dataProviderType);
        }

        /// <summary>
        /// Builds a connection for the given key and file path; the caller disposes it, as the
        /// four-argument GetDataTable does.
        /// </summary>
        public IDbConnection GetConnection(string dataSourceKey, string configFilePath)
        {
            return dataConfig.CreateConnection(dataSourceKey, configFilePath);
        }

        /// <summary>
        /// Used by every overload without a connection, transaction or connection-string argument,
        /// and by CreateDataAdapter, CreateCommand and GetParameter.
        /// </summary>
        public IDbConnection GetConnection()
        {
            return dataConfig.CreateConnection();
        }

        /// <summary>
        /// The null check skips raising the event when nobody has subscribed.
        /// </summary>
        private void dataConfig_connected(object sender)
        {
            if (connected != null)
                connected(this);
        }

        /// <summary>
        /// The adapter is requested for the same configuration connection that the parameterless
        /// Execute overloads use.
        /// </summary>
        public IDbDataAdapter CreateDataAdapter()
        {
            return dataConfig.CreateDataAdapter(dataConfig.CreateConnection());
        }

        public IDbCommand CreateCommand()
        {
            IDbCommand cmd = null;
            try
            {
                // The kept connection is not opened here. Only the command built on it is returned
                // to the caller.
                cmd = dataConfig.CreateConnection().CreateCommand(); 
                // The CommandTimeout property, 300 seconds by default, is applied here as
                // PrepareCommand applies it to the commands that the Execute methods run.
                cmd.CommandTimeout = cmdTimeout;
            }
            catch
            {
                throw;
            }

            // The returned command has no text, type, transaction or parameters yet; only the
            // timeout has been applied.
            return cmd;
        }

        public IDbDataParameter CreateParameter()
        {
            // Returns a bare provider parameter; the caller sets its name, type, direction and
            // value.
            return GetParameter();
        }

        /// <summary>
        /// The parameter comes from GetParameter, so its concrete type matches the configured
        /// provider. It can then be passed to any Execute overload running on that provider's
        /// connection.
        /// </summary>
        public IDbDataParameter CreateParameter(string paramName, DbType paramDbType, object paramValue)
        {
            IDbDataParameter param = null;

            try
            {
                param = GetParameter();
                param.ParameterName = paramName;
                param.DbType = paramDbType;
                param.Value = paramValue;
            }
            catch
            {
                throw;
            }

            return param;
        }
        /// <summary>
        /// Size is set last; for variable-length types it limits how much of the value the provider
        /// sends.
        /// </summary>
        public IDbDataParameter CreateParameter(string paramName, DbType paramDbType, object paramValue, int paramSize)
        {
            IDbDataParameter param = null;

            try
            {
                param = GetParameter();
                param.ParameterName = paramName;
                param.DbType = paramDbType;
                param.Value = paramValue;
                param.Size = paramSize;
            }
            catch
            {
                throw;
            }

            return param;
        }

        private IDbDataParameter GetParameter()
        {
            // A throwaway command on the kept connection is created only to get a parameter object
            // of the configured provider's type.
            return dataConfig.CreateCommand(dataConfig.CreateConnection()).CreateParameter();
        }

        /// <summary>
        /// Setup shared by the four workers. A connection that is already open is used as it is,
        /// and one in any other state is opened here. Closing it again is left to the overload that
        /// called the worker.
        /// </summary>
        private void PrepareCommand(IDbCommand command, IDbConnection connection, IDbTransaction transaction,
                                    CommandType commandType, string commandText, IDbDataParameter[] commandParameters)
        {


            //if the provided connection is not open, we will open it
            if (connection.State != ConnectionState.Open)
                connection.Open();

            //associate the connection with the command
            command.Connection = connection;

            //set the command text (stored procedure name or SQL statement)
            command.CommandText = commandText;

            //if we were provided a transaction, assign it.
            if (transaction != null)
                command.Transaction = transaction;


            //set the command type
            command.CommandType = commandType;

            //set the command timeout
            command.CommandTimeout = cmdTimeout;

            //attach the command parameters if they are provided
            if (commandParameters != null)
            {
                AttachParameters(command, commandParameters);
            }
        }

        /// <summary>
        /// Adds the parameters in array order. For positional providers such as OleDb and Odbc,
        /// that order must match the placeholders in the command text.
        /// </summary>
        private void AttachParameters(IDbCommand command, IDbDataParameter[] commandParameters)
        {
            foreach (IDbDataParameter p in commandParameters)
            {
                //check for derived output value with no value assigned
                if ((p.Direction == ParameterDirection.InputOutput) && (p.Value == null))
                {
                    // An InputOutput parameter left with a null Value is given DBNull.Value, so
                    // the provider sends an explicit database NULL instead of treating the value
                    // as missing.
                    p.Value = DBNull.Value;
                }

                command.Parameters.Add(p);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Only a disposing call releases the configuration. On the finalizer path it is skipped,
        /// because that managed object may already have been finalized.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if(!disposed)
            {
                if(disposing)
                {
                    if(dataConfig != null)
                        dataConfig.Dispose();
                }
            }

            disposed = true;
        }

        //destructor
        ~DataLib()
        {
            // On the finalizer path disposing is false, so only the flag is set.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppresses the finalizer, which would only set the flag again.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Calls the configuration's Close without disposing it or setting the disposed flag;
        /// Dispose is the path that disposes the configuration.
        /// </summary>
        public void Close()
        {
            if(dataConfig != null)
                dataConfig.Close(false);
        }

        /// <summary>
        /// Read and written directly on the configuration; nothing is cached in this class.
        /// </summary>
        public string DataSourceKey
        {
            get
            {
                return dataConfig.DataSourceKey;
            }
            set
            {
                dataConfig.DataSourceKey = value;
            }
        }

        public string ConfigFilePath
        {
            get
            {
                return dataConfig.ConfigFilePath;
            }
            set
            {
                dataConfig.ConfigFilePath = value;
            }
        }

        /// <summary>
        /// Read-only here; the value comes from the configuration.
        /// </summary>
        public DatabaseType Database
        {
            get
            {
                return dataConfig.Database;
            }
        }

        /// <summary>
        /// Measured in seconds; with ADO.NET, 0 means no limit. Providers such as SqlClient throw
        /// when a negative value is assigned to a command, which here happens in PrepareCommand.
        /// </summary>
        public int CommandTimeout
        {
            get
            {
                return cmdTimeout;
            }
            set
            {
                cmdTimeout = value;
            }
        }

        /// <summary>
        /// Internal, so only code in the same assembly can read the configured provider type.
        /// </summary>
        internal DataProviderType DataProvider
        {
            get
            {
                return dataConfig.DataProvider;
            }
        }

        public string DBInUse 
        {
            get 
            { 
                return dbInUse; 
            }
            set 
            { 
                dbInUse = value; 
            }
        }

    }

	/// <summary>
	/// Signature of the connected event; when DataLib raises it, sender is the DataLib instance.
	/// </summary>
	public delegate void Connected(object sender);
	/// <summary>
	/// Chooses whether the reader worker uses CommandBehavior.CloseConnection (Internal) or default
	/// behavior (External).
	/// </summary>
	internal enum ConnectionOwnership {Internal, External}	
	/// <summary>
	/// Backed by a byte with named values starting at 1, so the default value 0 matches no member.
	/// </summary>
	public enum DataProviderType : byte {SQLClient = 1, OleDb, Odbc, OracleClient}
    /// <summary>
    /// Also starts at 1; DataLib's Database property reports one of these values from the
    /// configuration.
    /// </summary>
    public enum DatabaseType : byte {SQLServer = 1, CobolRelativity, MSAccess, Oracle}

}
