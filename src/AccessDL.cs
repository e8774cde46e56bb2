/*
 * Wraps ADO.NET calls to a SQL Server database reached through one connection string given at
 * construction. The public Execute methods each build a new SqlCommand on a fresh SqlConnection,
 * attach parameters made by CreateParameter and its two shorthands, run the command with a
 * 30-second timeout, and return rows affected, a DataSet, a DataTable or a scalar. The
 * stored-procedure overloads check the name and forward to the CommandType overloads, which do the
 * work. A separate long-lived connection held in a field serves OpenConnection, CloseConnection
 * and the two private command builders; the Execute methods never touch it.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace ServiceHoaDonDauVao
{
    /// <summary>
    /// SQL database access.
    /// </summary>
    public class AccessDL
    {
        /// <summary>
        /// Shared connection, created on the first OpenConnection and reopened on later calls;
        /// closing keeps the object so it can be opened again.
        /// </summary>
        private SqlConnection _connection;
        private string _connectionString = string.Empty;

        /// <summary>
        /// Only stores the string; no connection is opened until a command needs one.
        /// </summary>
        public AccessDL(string connectionString) 
        {
            _connectionString = connectionString;
        }

        public string GetDbConnectionString()
        {
            return _connectionString;
        }
        /// <summary>
        /// Creates the shared connection on first use and opens it; on later calls it only reopens
        /// it when its state is anything other than Open, so repeated calls are harmless.
        /// </summary>
        public void OpenConnection()
        {
            if(_connection == null)
            {
                _connection = new SqlConnection(GetDbConnectionString());
                _connection.Open();
            }else if(_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }    
        }

        /// <summary>
        /// Closes the shared connection if one exists and is not already closed; does nothing when
        /// OpenConnection was never called.
        /// </summary>
        public void CloseConnection()
        {
            if (_connection != null && _connection.State != ConnectionState.Closed)
            {
                _connection.Close();
            }
        }

        /// <summary>
        /// Timeout in seconds, applied by every public Execute method to its command.
        /// </summary>
        private int CommandTimeOut()
        {
            return 30;
        }

        public  SqlParameter CreateInputPara(string paraName, SqlDbType objDbType, int size, Object objValue)
        {
            return CreateParameter(paraName, objDbType, size, ParameterDirection.Input, objValue);
        }

        public  SqlParameter CreateOutputPara(string paraName, SqlDbType objDbType, int size)
        {
            return CreateParameter(paraName, objDbType, size, ParameterDirection.Output, null);
        }

        public SqlParameter CreateParameter(string paraName, SqlDbType objDbType, int size, ParameterDirection objDirection, Object objValue)
        {
            SqlParameter objPara;
            if (size > 0)
                objPara = new SqlParameter(paraName, objDbType, size);
            else
                objPara = new SqlParameter(paraName, objDbType);
            objPara.Direction = objDirection;
            if (objDirection == ParameterDirection.InputOutput || objDirection == ParameterDirection.Input)
            {
                if (objValue == null)
                {
                    objPara.Value = DBNull.Value;
                }
                else
                {
                    objPara.Value = objValue;
                }
            }
            return objPara;
        }

        /// <summary>
        /// Adds each non-null parameter in array order and skips null entries; a null array adds
        /// nothing. A SqlParameter can belong to only one command's collection at a time, which is
        /// why the callers clear the collection after running.
        /// </summary>
        private void AttachParameters(SqlCommand command, SqlParameter[] arrPara)
        {
            if (command == null)
                throw new ArgumentNullException("command", "Invalid command.");

            if (arrPara != null)
            {
                foreach (SqlParameter p in arrPara)
                {
                    if (p != null)
                        command.Parameters.Add(p);
                }
            }
        }
        /// <summary>
        /// Builds a stored-procedure command bound to the shared connection. The connection is
        /// opened before the name is checked, so a call with an empty name still leaves it open; no
        /// timeout is set here, so the SqlCommand default applies.
        /// </summary>
        private SqlCommand _CreateCommand(string spName, SqlParameter[] arrPara)
        {
            OpenConnection();
            if (spName == null || spName == string.Empty)
                throw new ArgumentNullException("spName");

            SqlCommand command = new SqlCommand(spName, _connection);
            command.CommandType = CommandType.StoredProcedure;

            if (arrPara != null)
            {
                AttachParameters(command, arrPara);
            }

            return command;
        }

        /// <summary>
        /// Fills an existing command so it runs on the shared connection, opening that connection
        /// first. A committed or rolled-back SqlTransaction has a null Connection, so such a
        /// transaction is rejected instead of being attached.
        /// </summary>
        private void _PrepareCommand(SqlCommand command, SqlTransaction transaction, CommandType cmdType, string cmdText, SqlParameter[] arrPara)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            if (cmdText == null || cmdText == string.Empty)
                throw new ArgumentNullException("cmdText");

            OpenConnection();

            command.Connection = _connection;
            command.CommandText = cmdText;

            // If we were provided a transaction, assign it
            if (transaction != null)
            {
                if (transaction.Connection == null)
                    throw new ArgumentException("The transaction was rollbacked or commited, please provide an open transaction.", "transaction");

                command.Transaction = transaction;
            }

            command.CommandType = cmdType;

            if (arrPara != null)
            {
                AttachParameters(command, arrPara);
            }
        }


        /// <summary>
        /// Runs on its own new connection, opened just before execution, and returns the rows
        /// affected; this is -1 when the statement reports no count, for example under SET NOCOUNT
        /// ON.
        /// </summary>
        public int ExecuteNonQuery(CommandType cmdType, string cmdText, SqlParameter[] arrPara)
        {
            SqlCommand objCommand = new SqlCommand();
            try
            {
                objCommand.Connection = new SqlConnection(this.GetDbConnectionString());
                objCommand.CommandText = cmdText;
                objCommand.CommandType = cmdType;
                objCommand.CommandTimeout = CommandTimeOut();
                if (arrPara != null)
                {
                    AttachParameters(objCommand, arrPara);
                }

                objCommand.Connection.Open();

                int intRes = objCommand.ExecuteNonQuery();

                // Clearing frees the caller's parameter objects for reuse; output parameter values
                // already read back stay on those objects.
                objCommand.Parameters.Clear();
                objCommand.Connection.Close();

                return intRes;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Reached on both paths; after success the connection is already closed, so this
                // only acts when Open or execution threw.
                if (objCommand != null && objCommand.Connection != null && objCommand.Connection.State != ConnectionState.Closed)
                {
                    objCommand.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Passing null skips parameter attachment.
        /// </summary>
        public int ExecuteNonQuery(CommandType cmdType, string cmdText)
        {
            return ExecuteNonQuery(cmdType, cmdText, null);
        }

        /// <summary>
        /// Null and empty names both raise ArgumentNullException; a null array goes to the overload
        /// without parameters, which behaves the same as passing null on.
        /// </summary>
        public int ExecuteNonQuery(string spName, SqlParameter[] arrPara)
        {
            if (spName == null || spName == string.Empty)
                throw new ArgumentNullException("spName");

            if (arrPara != null)
                return ExecuteNonQuery(CommandType.StoredProcedure, spName, arrPara);
            else
                return ExecuteNonQuery(CommandType.StoredProcedure, spName);
        }

        /// <summary>
        /// Never opens the connection itself: SqlDataAdapter.Fill opens a closed connection and
        /// closes it again after reading. Every result set of the command becomes a table in the
        /// returned DataSet; if Fill throws, the exception propagates and nothing is returned.
        /// </summary>
        public DataSet ExecuteDataset(CommandType cmdType, string cmdText, SqlParameter[] arrPara)
        {
            SqlCommand objCommand = new SqlCommand();
            DataSet objDataset = null;
            try
            {
                objCommand.Connection = new SqlConnection(this.GetDbConnectionString());
                objCommand.CommandText = cmdText;
                objCommand.CommandTimeout = CommandTimeOut();
                objCommand.CommandType = cmdType;
                if (arrPara != null)
                {
                    AttachParameters(objCommand, arrPara);
                }
                using (SqlDataAdapter adapter = new SqlDataAdapter(objCommand))
                {
                    objDataset = new DataSet();
                    adapter.Fill(objDataset);
                }
                // Detaches the caller's parameters so they can be reused in another command.
                objCommand.Parameters.Clear();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
            }
            return objDataset;
        }
        
        public DataSet ExecuteDataset(CommandType cmdType, string cmdText)
        {
            return ExecuteDataset(cmdType, cmdText, null);
        }

        public DataSet ExecuteDataset(string spName, SqlParameter[] arrPara)
        {
            if (spName == null || spName == string.Empty)
                throw new ArgumentNullException("spName");
            if (arrPara != null)
                return this.ExecuteDataset(CommandType.StoredProcedure, spName, arrPara);
            else
                return this.ExecuteDataset(CommandType.StoredProcedure, spName);
        }

        /// <summary>
        /// Runs a stored procedure that takes no parameters.
        /// </summary>
        public DataSet ExecuteDataset(string spName)
        {
            if (spName == null || spName == string.Empty)
                throw new ArgumentNullException("spName");
            return this.ExecuteDataset(CommandType.StoredProcedure, spName);
        }


        /// <summary>
        /// Same flow as ExecuteDataset, but Fill into a DataTable loads only the first result set;
        /// any later result sets are dropped.
        /// </summary>
        public DataTable ExecuteDataTable(CommandType cmdType, string cmdText, SqlParameter[] arrPara)
        {
            SqlCommand objCommand = new SqlCommand();
            DataTable objDataTable = null;
            try
            {
                objCommand.Connection = new SqlConnection(this.GetDbConnectionString());
                objCommand.CommandText = cmdText;
                objCommand.CommandTimeout = CommandTimeOut();
                objCommand.CommandType = cmdType;
                if (arrPara != null)
                {
                    AttachParameters(objCommand, arrPara);
                }
                using (SqlDataAdapter adapter = new SqlDataAdapter(objCommand))
                {
                    objDataTable = new DataTable();
                    adapter.Fill(objDataTable);
                }
                // Detaches the caller's parameters so they can be reused in another command.
                objCommand.Parameters.Clear();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return objDataTable;
        }

        public DataTable ExecuteDataTable(CommandType cmdType, string cmdText)
        {
            return ExecuteDataTable(cmdType, cmdText, null);
        }

        public DataTable ExecuteDataTable(string spName, SqlParameter[] arrPara)
        {
            if (spName == null || spName == string.Empty)
                throw new ArgumentNullException("spName");
            if (arrPara != null)
                return this.ExecuteDataTable(CommandType.StoredProcedure, spName, arrPara);
            else
                return this.ExecuteDataTable(CommandType.StoredProcedure, spName);
        }

        public DataTable ExecuteDataTable(string spName)
        {
            if (spName == null || spName == string.Empty)
                throw new ArgumentNullException("spName");
            return this.ExecuteDataTable(CommandType.StoredProcedure, spName);
        }
        /// <summary>
        /// Returns the first column of the first row: null when the command yields no rows,
        /// DBNull.Value when that cell is SQL NULL, so callers must handle both before casting.
        /// </summary>
        public object ExecuteScalar(CommandType cmdType, string cmdText, SqlParameter[] arrPara)
        {
            SqlCommand objCommand = new SqlCommand();
            try
            {
                objCommand.Connection = new SqlConnection(this.GetDbConnectionString());
                objCommand.CommandText = cmdText;
                objCommand.CommandType = cmdType;
                objCommand.CommandTimeout = CommandTimeOut();
                if (arrPara != null)
                {
                    AttachParameters(objCommand, arrPara);
                }

                objCommand.Connection.Open();

                Object objRs = objCommand.ExecuteScalar();

                objCommand.Parameters.Clear();
                objCommand.Connection.Close();

                return objRs;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (objCommand != null && objCommand.Connection != null && objCommand.Connection.State != ConnectionState.Closed)
                {
                    objCommand.Connection.Close();
                }
            }
        }

        public object ExecuteScalar(CommandType cmdType, string cmdText)
        {
            return ExecuteScalar(cmdType, cmdText, null);
        }

        /// <summary>
        /// Same name check as the other stored-procedure overloads, written with Length.
        /// </summary>
        public object ExecuteScalar(string spName, SqlParameter[] arrPara)
        {
            if (spName == null || spName.Length == 0)
                throw new ArgumentNullException("spName");

            if (arrPara != null)
                return ExecuteScalar(CommandType.StoredProcedure, spName, arrPara);
            else
                return ExecuteScalar(CommandType.StoredProcedure, spName);
        }

        public object ExecuteScalar(string spName)
        {
            if (spName == null || spName.Length == 0)
                throw new ArgumentNullException("spName");

            return ExecuteScalar(CommandType.StoredProcedure, spName);
        }

    }

}
