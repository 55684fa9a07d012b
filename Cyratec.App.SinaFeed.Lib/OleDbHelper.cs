/*
 * Runs OLE DB commands as non-queries, scalars or filled DataSets, each built by the private
 * CreateCommand, which opens the connection if needed, sets the command type and binds the
 * parameters. Every connection-string overload wraps a new connection in a using block and passes
 * it to the matching connection overload or to CreateCommand, so that connection is closed when
 * the call returns; callers of the connection overloads close their own connection.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace Cyratec.App.SinaFeed.Lib
{
    /// <summary>
    /// OLE DB数据库操作的帮助类
    /// </summary>
    /// <remarks>
    /// 　　传入连接字符串的方法自行打开和关闭连接；
    /// 　　传入连接的方法会打开未打开的连接，并保持其打开，以便 Select @@IDENTITY 在同一连接上执行。
    /// </remarks>
    public static class OleDbHelper
    {
        public static Int32 ExecuteNonQuery(String connectionString, CommandType commandType, String commandText, params OleDbParameter[] commandParameters)
        {
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                return ExecuteNonQuery(connection, commandType, commandText, commandParameters);
            }
        }

        public static Int32 ExecuteNonQuery(OleDbConnection connection, CommandType commandType, String commandText, params OleDbParameter[] commandParameters)
        {
            using (OleDbCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
            {
                // Only the command is disposed here; the connection belongs to the caller and
                // stays open.
                return command.ExecuteNonQuery();
            }
        }

        public static Object ExecuteScalar(String connectionString, CommandType commandType, String commandText, params OleDbParameter[] commandParameters)
        {
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                return ExecuteScalar(connection, commandType, commandText, commandParameters);
            }
        }

        public static Object ExecuteScalar(OleDbConnection connection, CommandType commandType, String commandText, params OleDbParameter[] commandParameters)
        {
            using (OleDbCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
            {
                // Gives the first column of the first row, null when there are no rows, and
                // DBNull.Value when that cell is empty.
                return command.ExecuteScalar();
            }
        }

        public static DataSet ExecuteDataset(String connectionString, CommandType commandType, String commandText, params OleDbParameter[] commandParameters)
        {
            using (OleDbConnection connection = new OleDbConnection(connectionString))
            using (OleDbCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
            {
                DataSet dataSet = new DataSet();
                // The connection is already open, so Fill leaves it open and the using block above
                // closes it.
                new OleDbDataAdapter(command).Fill(dataSet);
                return dataSet;
            }
        }

        private static OleDbCommand CreateCommand(OleDbConnection connection, CommandType commandType, String commandText, OleDbParameter[] commandParameters)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
            OleDbCommand command = new OleDbCommand(commandText, connection);
            command.CommandType = commandType;
            // OLE DB binds parameters by their order in the array, not by name, so they must
            // follow the order of their placeholders in commandText; an explicit null array adds
            // none.
            if (commandParameters != null)
                command.Parameters.AddRange(commandParameters);
            return command;
        }
    }
}
