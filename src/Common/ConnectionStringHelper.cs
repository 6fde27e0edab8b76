using System.Data.SqlClient;

namespace DALRITRO.Common
{
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// True when the connection string attaches a database file
        /// </summary>
        public static bool IsEmbeddedDatabase(SqlConnectionStringBuilder builder)
        {
            return !string.IsNullOrEmpty(builder.AttachDBFilename);
        }
    }
}
