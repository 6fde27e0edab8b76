/*
 * Reads and writes the scdb connection string and several app settings in the service's exe config
 * file under the install folder. Each public method opens the file afresh through
 * OpenConfiguration. Each write removes the old entry, adds the new one and saves before
 * returning, so a later call sees what an earlier call saved.
 */
using System.Configuration;
using System.Data.SqlClient;
using System.IO;

namespace DALRITRO.Common
{
    /// <summary>
    /// Reads and writes the config file of the server's windows service
    /// </summary>
    public class ServiceConfigFileHelper
    {
        /// <summary>
        /// Entry name shared by GetConnectionString and SetConnectionString.
        /// </summary>
        private const string ConnectionStringName = "scdb";
        private readonly string _configFile;

        public ServiceConfigFileHelper(string installPath)
        {
            // The file name is fixed, so installPath must be the folder that holds the service's
            // executable.
            _configFile = Path.Combine(installPath, "sc.server.windowsservice.exe.config");
        }

        /// <summary>
        /// The scdb connection string, null when there is none
        /// </summary>
        public SqlConnectionStringBuilder GetConnectionString()
        {
            ConnectionStringSettings settings = OpenConfiguration().ConnectionStrings.ConnectionStrings[ConnectionStringName];
            if (settings == null)
            {
                return null;
            }
            // The string is returned exactly as stored. No decryption happens here;
            // ConfigFileHelper.DecryptConnectionString does that.
            return new SqlConnectionStringBuilder(settings.ConnectionString);
        }

        public void SetConnectionString(SqlConnectionStringBuilder builder)
        {
            Configuration config = OpenConfiguration();
            // Removing before adding replaces the entry whether or not it already exists.
            config.ConnectionStrings.ConnectionStrings.Remove(ConnectionStringName);
            config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(ConnectionStringName, builder.ConnectionString, "System.Data.SqlClient"));
            config.Save(ConfigurationSaveMode.Modified);
        }

        public string GetDigitalSignature()
        {
            KeyValueConfigurationElement element = OpenConfiguration().AppSettings.Settings["DigitalSignature"];
            // A missing DigitalSignature key gives an empty string, not null.
            return element == null ? string.Empty : element.Value;
        }

        public void SetDigitalSignature(string signature)
        {
            SetAppSettings(new string[] { "DigitalSignature" }, new string[] { signature });
        }

        public void SetSqlInstanceName(string sqlInstanceName)
        {
            SetAppSettings(new string[] { "SqlInstanceName" }, new string[] { sqlInstanceName });
        }

        /// <summary>
        /// Save the address the service connects to
        /// </summary>
        public void SetServerAddress(string serverIp, int port, int serverInterval)
        {
            // The three values are saved with one Save call. Port 8080 is written as the text
            // "8080".
            SetAppSettings(new string[] { "ServerIP", "Port", "ServerInterval" },
                new string[] { serverIp, port.ToString(), serverInterval.ToString() });
        }

        private void SetAppSettings(string[] keys, string[] values)
        {
            Configuration config = OpenConfiguration();
            // Keys and values pair up by index, so values must be at least as long as keys.
            for (int i = 0; i < keys.Length; i++)
            {
                // Remove then Add turns Add into a replace for keys that are already present.
                config.AppSettings.Settings.Remove(keys[i]);
                config.AppSettings.Settings.Add(keys[i], values[i]);
            }
            // Modified mode writes only what changed since the file was opened.
            config.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// The file as it is now, so that no helper overwrites what another has saved
        /// </summary>
        private Configuration OpenConfiguration()
        {
            // Mapping by path reads the service's config file rather than the config file of the
            // running process.
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = _configFile;
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }
}
