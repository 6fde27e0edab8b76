using System.Data.SqlClient;

namespace DALRITRO.Common
{
    public static class ConfigFileHelper
    {
        /// <summary>
        /// Copy of the connection string whose password is encrypted with the data source as salt
        /// </summary>
        public static SqlConnectionStringBuilder EncryptConnectionString(SqlConnectionStringBuilder builder)
        {
            SqlConnectionStringBuilder result = new SqlConnectionStringBuilder(builder.ConnectionString);
            if (builder.Password.Length > 0)
            {
                result.Password = (new AESEncryption()).Encrypt(builder.Password, GetSalt(builder));
            }
            return result;
        }

        /// <summary>
        /// The plain connection string of a builder made by EncryptConnectionString; empty for null
        /// </summary>
        public static string DecryptConnectionString(SqlConnectionStringBuilder builder)
        {
            if (builder == null)
            {
                return string.Empty;
            }

            SqlConnectionStringBuilder result = new SqlConnectionStringBuilder(builder.ConnectionString);
            if (builder.Password.Length > 0)
            {
                result.Password = (new AESEncryption()).Decrypt(builder.Password, GetSalt(builder));
            }
            return result.ConnectionString;
        }

        private static byte[] GetSalt(SqlConnectionStringBuilder builder)
        {
            return (new Hash()).SHA1AlgorithmWithSalt(builder.DataSource);
        }
    }
}
