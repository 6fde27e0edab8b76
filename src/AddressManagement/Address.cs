/*
 * Checks that the configured server IP is a numeric address and then stores the IP, port and
 * interval in the service's config file through ServiceConfigFileHelper. Each outcome is given
 * back twice: as the out message with a bool result, and as a line appended to the optional log
 * file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using DALRITRO.Common;

namespace DALRITRO.AddressManagement
{
    /// <summary>
    /// The address that the server's service listens on
    /// </summary>
    public class Address
    {
        private readonly string _installPath;
        private readonly int _serverInterval;
        private readonly string _serverIp;
        private readonly int _port;
        private readonly string _logFile;

        public Address(string installPath, int serverInterval, string serverIp, int port, bool isServer, string logFile)
        {
            _installPath = installPath;
            _serverInterval = serverInterval;
            _serverIp = serverIp;
            _port = port;
            _logFile = logFile;
        }

        /// <summary>
        /// Save the address in the service's config file
        /// </summary>
        /// <param name="fromSetup">called by the setup</param>
        /// <param name="message">the reason of a failure</param>
        public bool SetServiceAddressOnServer(bool fromSetup, out string message)
        {
            IPAddress ip;
            // Only numeric IPv4 or IPv6 text passes here, so a host name fails before the config
            // file is opened or touched.
            if (!IPAddress.TryParse(_serverIp, out ip))
            {
                message = "\"" + _serverIp + "\" is not a valid IP address.";
                WriteLog(message);
                return false;
            }

            // Any exception from opening or saving the config file becomes a false result, with
            // its text in the message.
            try
            {
                (new ServiceConfigFileHelper(_installPath)).SetServerAddress(_serverIp, _port, _serverInterval);
            }
            catch (Exception ex)
            {
                message = "Failed to save the server address: " + ex.Message;
                WriteLog(message);
                return false;
            }

            message = string.Format("Server address set to {0}:{1}, interval {2}.", _serverIp, _port, _serverInterval);
            WriteLog(message);
            return true;
        }

        private void WriteLog(string message)
        {
            // A null or empty log file turns logging off without failing the caller.
            if (string.IsNullOrEmpty(_logFile))
            {
                return;
            }
            // Logging errors are swallowed, so they never change the result of
            // SetServiceAddressOnServer.
            try
            {
                // Append creates the file when it is missing, and FileShare.ReadWrite lets other
                // writers keep it open at the same time.
                using (FileStream fileStream = new FileStream(_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Unicode))
                {
                    streamWriter.WriteLine("***Address*** {0:yyyy-MM-dd HH:mm:ss.fff}: {1}", DateTime.Now, message);
                }
            }
            catch
            {
            }
        }
    }
}
