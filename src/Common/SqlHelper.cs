/*
 * Runs SQL against a connection string, and each call opens a connection of its own.
 * ExecuteNonQuery disposes its connection before returning, while ExecuteReader hands its
 * connection to the reader it returns.
 */
using System.Data;
using System.Data.SqlClient;

namespace DALRITRO.Common
{
    public static class SqlHelper
    {
        /// <summary>
        /// Execute a command on a connection of its own; returns the rows affected
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(commandText, connection))
            {
                command.CommandType = commandType;
                // An explicit null for the params array means no parameters.
                if (commandParameters != null)
                {
                    command.Parameters.AddRange(commandParameters);
                }
                connection.Open();
                // The count covers inserted, updated or deleted rows. For example, an UPDATE of 3
                // rows gives 3, while a CREATE TABLE gives -1.
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Execute a query; disposing the reader closes its connection
        /// </summary>
        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                SqlCommand command = new SqlCommand(commandText, connection);
                command.CommandType = commandType;
                connection.Open();
                // CloseConnection ties the connection to the reader, so the caller must dispose
                // the reader or the connection stays open.
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // If opening or executing fails, no reader owns the connection yet, so it is
                // closed here before the exception is rethrown.
                connection.Close();
                throw;
            }
        }
    }
}
