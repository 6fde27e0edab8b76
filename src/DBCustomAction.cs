/*
 * Runs as an installer custom action. On install it prepares the server's SQL database and
 * supporting files; on uninstall or rollback it detaches, backs up and clears them. Install reads
 * the MSI context parameters into fields, reduces the target directory to a plain folder path, and
 * builds either an embedded (attached .mdf) or an external (SQL login) connection string. It then
 * creates the database and runs scripts, gated by marker folders under the Windows Temp folder,
 * and saves the encrypted connection string. After that it prepares the ASP.NET and IIS Express
 * folders, a certificate thumbprint and the server address. Uninstall and Rollback set installpath
 * themselves and share DetachDatabase and ClearDirectory; every step logs through the two
 * LogMessage overloads.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.IO;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DALRITRO.Common;
using System.Text.RegularExpressions;
using DALRITRO.AddressManagement;
using ProductUpload.Utility;
using System.Data;

namespace DALRITRO.Server.Setup.DBCustomAction
{
    [RunInstaller(true)]
    public partial class DBCustomAction : Installer
    {
        /// <summary>
        /// Path of the MSI log. Install, Uninstall and Rollback set it from the msilog parameter,
        /// or LogMessage fills it lazily; while it stays empty, log lines go to the event log
        /// instead.
        /// </summary>
        private string _logFile;
        /// <summary>
        /// Server address. It is used both to derive the salt that decrypts the database password
        /// and to configure the service address.
        /// </summary>
        private string serverip = string.Empty;
        private string port = string.Empty;
        private string key = string.Empty;
        /// <summary>
        /// Holds targetdir until an entry point reduces it to a folder without a trailing
        /// separator. ClearDirectory, UnzipReports, ReadConnectionString, WriteConnectionString,
        /// DetachDatabase and BackupDatabase all build paths from it, so it must be set before they
        /// run.
        /// </summary>
        private string installpath = string.Empty;
        private string serverinterval = string.Empty;
        private string clientinterval = string.Empty;
        /// <summary>
        /// Connection string built by Install and passed on to script execution and
        /// WriteConnectionString. DetachDatabase and WriteConnectionString use a local or a
        /// parameter of the same name instead of this field.
        /// </summary>
        private string connectionString = string.Empty;

        public DBCustomAction()
        {
            // Subscribes the eight Before/After and Committing/Committed handlers, which only
            // write progress lines to the log.
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            // Installer.Install raises BeforeInstall, runs any child installers and raises
            // AfterInstall here. As a result, the completed-install log line is written before any
            // of the database work below.
            base.Install(stateSaver);

            #region Parameter analysis
            serverip = base.Context.Parameters["serverip"];
            port = base.Context.Parameters["port"];
            key = base.Context.Parameters["key"];
            installpath = base.Context.Parameters["targetdir"];
            serverinterval = base.Context.Parameters["serverinterval"];
            clientinterval = base.Context.Parameters["clientinterval"];

            string dbtype = base.Context.Parameters["dbType"];
            // Each doubled backslash collapses to one, so a value passed as .\\SQLEXPRESS becomes
            // .\SQLEXPRESS. Like the two lines below, this calls Replace on the raw parameter
            // value.
            string sqlServerInstance = base.Context.Parameters["dbAddress"].Replace(@"\\", @"\"); //SQL server instance or Express instance
            string sqlUserName = base.Context.Parameters["userName"].Replace(@"\\", @"\"); //user name to access a database
            string sqlPassword = base.Context.Parameters["password"].Replace(@"\\", @"\"); //password to access a database
            _logFile = base.Context.Parameters["msilog"];

            // The salt comes from serverip, so the password parameter decrypts correctly only if
            // it was encrypted with a salt from the same server address.
            byte[] salt = (new Hash()).SHA1AlgorithmWithSalt(serverip);
            sqlPassword = (new AESEncryption()).Decrypt(sqlPassword, salt);
            #endregion

            // targetdir normally ends in a separator, and trimming then taking the directory name
            // drops it. Example: 'C:\Srv\ ' becomes 'C:\Srv\' and then 'C:\Srv'. For a drive root
            // such as 'C:\', GetDirectoryName returns null, so the root itself is kept.
            if (installpath != null)
            {
                installpath = installpath.Trim();
                LogMessage("MeeServerInstaller", "Install Path: " + installpath, EventLogEntryType.Information);
                string path = Path.GetDirectoryName(installpath);
                if (path != null)
                {
                    installpath = path;
                }
                else
                {
                    installpath = Path.GetPathRoot(installpath);
                }
            }

            // Any failure below is logged in full and rethrown as an InstallException carrying
            // only the message, which marks the install step as failed.
            try
            {
                #region Write log
                LogMessage("MeeServerInstaller", "Execute custom action.", EventLogEntryType.Information);
                #endregion

                ServiceConfigFileHelper configHelper = new ServiceConfigFileHelper(installpath);

                #region Build scdb connection string
                //An appropriately qualified path to the primary data file (.mdf), including the file name. If the file path is in the local 
                //user directory, use |DataDirectory| to substitute for the full path and file name. For example:
                //AttachDbFilename=|DataDirectory|\ScAdmin.mdf 
                string dbFilePath = "|DataDirectory|";

                // dbType '1' selects the embedded database attached from an .mdf file. Any other
                // value, including a missing one, selects an external server reached with a SQL
                // login.
                if (dbtype == "1")
                {
                    LogMessage("MeeServerInstaller", "Use embedded database.", EventLogEntryType.Information);
                    SqlConnectionStringBuilder builder = configHelper.GetConnectionString();
                    // Reuses the .mdf folder of an existing embedded configuration. Example:
                    // AttachDbFilename 'D:\Data\scdb.mdf' gives dbFilePath 'D:\Data'. The match is
                    // case-sensitive, so a file named SCDB.MDF leaves the |DataDirectory|
                    // placeholder in place.
                    if (builder != null && ConnectionStringHelper.IsEmbeddedDatabase(builder))
                    {
                        Match match = Regex.Match(builder.AttachDBFilename, @"^(.+)\\scdb\.mdf$");
                        if (match.Success)
                        {
                            dbFilePath = match.Groups[1].Value;
                        }
                    }
                    LogMessage("MeeServerInstaller", "databasePath=" + dbFilePath, EventLogEntryType.Information);

                    // Embedded mode uses Windows authentication, so the user name and decrypted
                    // password play no part on this path.
                    connectionString = string.Format("Data Source={0};AttachDbFilename={1}\\scdb.mdf;Integrated Security=True;User Instance=False;Pooling=True;Connection Timeout=100;Min Pool Size=10;Max Pool Size=100",
                            sqlServerInstance,
                            dbFilePath);
                    // The connection string keeps the placeholder, but the file-permission step
                    // below needs a real folder. A placeholder path, compared case-insensitively,
                    // is therefore resolved to App_Data under the install path.
                    if (string.Compare(dbFilePath, "|DataDirectory|", true) == 0)
                    {
                        dbFilePath = Path.Combine(installpath, "App_Data");
                    }
                }
                else
                {
                    LogMessage("MeeServerInstaller", "Use external database.", EventLogEntryType.Information);
                    // External mode names the scdb catalog explicitly, uses SQL authentication,
                    // and keeps the same pool and timeout settings as the embedded string.
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                    builder.DataSource = sqlServerInstance;
                    builder.InitialCatalog = "scdb";
                    builder.UserID = sqlUserName;
                    builder.Password = sqlPassword;
                    builder.Pooling = true;
                    builder.ConnectTimeout = 100;
                    builder.MinPoolSize = 10;
                    builder.MaxPoolSize = 100;

                    connectionString = builder.ConnectionString;
                    // Even with an external server, the local App_Data folder is used for the
                    // file-permission step and the SQL Express update below.
                    dbFilePath = Path.Combine(installpath, "App_Data");
                }
                #endregion

                #region Add any rights to access any file of sql scripts for the new creating database
                // Grants access on the data and log files in dbFilePath before any script creates
                // or attaches them.
                Utility.SetFileAccessToAnyone(Path.Combine(dbFilePath, "scdb.mdf"));
                Utility.SetFileAccessToAnyone(Path.Combine(dbFilePath, "scdb_log.ldf"));
                #endregion

                // Create database
                string tempPath = Path.Combine(Utility.GetWindowsPath(), @"Temp\CreateSCDB");
                // The database is created only when the CreateSCDB marker folder exists under the
                // Windows Temp folder. The marker is deleted first, so a later run skips creation
                // unless the marker is created again.
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                    string fileName = Path.Combine(installpath, @"backup\Script\database.sql");
                    if (File.Exists(fileName))
                    {
                        string sql = @"CREATE DATABASE [scdb]";
                        // The external string contains 'Initial Catalog=scdb', and this points it
                        // at master so CREATE DATABASE runs outside the database it creates. An
                        // embedded string has no Initial Catalog and passes through unchanged.
                        string masterConnectionString = connectionString.Replace("Initial Catalog=scdb", "Initial Catalog=master");

                        SqlHelper.ExecuteNonQuery(masterConnectionString, CommandType.Text, sql);
                        // Passing false means a script failure is logged and shown in a message
                        // box rather than aborting the install.
                        ExecuteSQLScript(connectionString, fileName, false);
                    }
                }

                tempPath = Path.Combine(Utility.GetWindowsPath(), @"Temp\OverwriteSCDB");
                // This marker works the other way round: procedure.sql runs only when
                // OverwriteSCDB is absent. When the folder exists, it is deleted and all script
                // work in this block is skipped.
                if (!Directory.Exists(tempPath))
                {
                    string fileName = Path.Combine(installpath, @"backup\Script\procedure.sql");
                    if (File.Exists(fileName))
                    {
                        string scriptConnectionString = connectionString;
                        #region Working with the scenario using custom database and log file
                        // Before connecting, an embedded string that still holds |DataDirectory|
                        // gets the install path's App_Data folder in place of the placeholder.
                        if (scriptConnectionString.IndexOf("|DataDirectory|") > 0)
                        {
                            scriptConnectionString = scriptConnectionString.Replace("|DataDirectory|", Path.Combine(installpath, "App_Data"));
                        }
                        #endregion
                        ExecuteSQLScript(scriptConnectionString, fileName, false);
                        // Runs after the procedure script on the same connection and rewrites flat
                        // domain names in client rows.
                        ConvertToDNSDomainName(scriptConnectionString);

                        #region Working with the action of migrating from embedded SQL server to SQL Express
                        // With an external database, the local SQL Express copy of scdb.mdf in
                        // App_Data, if that service exists, receives the same procedure script.
                        if (dbtype != "1")
                        {
                            try
                            {
                                string sqlExpress = @"MSSQL$SQLEXPRESS";
                                if (ServiceUtil.ServiceIsExisted(sqlExpress))
                                {
                                    // The previous service state is remembered so that a service
                                    // started only for this update can be stopped again
                                    // afterwards.
                                    bool wasRunning = ServiceUtil.IsRun(sqlExpress);
                                    if (!wasRunning)
                                    {
                                        ServiceUtil.StarService(sqlExpress);
                                    }

                                    scriptConnectionString = string.Format("Data Source=.\\SQLEXPRESS;AttachDbFilename={0}\\scdb.mdf;Integrated Security=True;User Instance=False;Pooling=True;Connection Timeout=100;Min Pool Size=10;Max Pool Size=100",
                                            dbFilePath);

                                    // Because throwException is true, a script failure propagates
                                    // to the catch below, which logs it and lets the install carry
                                    // on.
                                    ExecuteSQLScript(scriptConnectionString, fileName, true);
                                    ConvertToDNSDomainName(scriptConnectionString);

                                    // If SQL server express is stopped before, it is stopped again
                                    if (!wasRunning)
                                    {
                                        ServiceUtil.StopService(sqlExpress);
                                    }
                                }
                            }
                            catch (Exception exMigration)
                            {
                                LogMessage("MeeServerInstaller", exMigration.ToString(), EventLogEntryType.Error);
                            }
                        }
                        #endregion
                    }
                }
                else
                {
                    Directory.Delete(tempPath, true);
                }

                // Saves the built connectionString, not scriptConnectionString, so an embedded
                // configuration keeps its |DataDirectory| form.
                WriteConnectionString(dbtype == "1", connectionString, sqlServerInstance);

                #region create temporary file
                //Create \windows\Microsoft.NET\Framework\v4.0.30319\Temporary ASP.NET Files
                string tempFilesPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"Microsoft.NET\Framework\v4.0.30319\Temporary ASP.NET Files");
                // Creates the .NET 4 Temporary ASP.NET Files folder under %windir% when it is
                // missing, then passes the folder to Utility.SetFileAccessToSystem.
                if (!Directory.Exists(tempFilesPath))
                {
                    Directory.CreateDirectory(tempFilesPath);
                }
                Utility.SetFileAccessToSystem(tempFilesPath);
                #endregion

                Utility.SetServiceTimeout(5);

                #region create \documents and settings\networkservice\My Documents\IISExpress\config
                // Extracts Report.zip into WebApp before the IIS Express profile folder is
                // prepared.
                UnzipReports();
                string iisExpressConfigPath = string.Empty;
                string os = SystemInfo.GetOSName().ToLower();
                // The folder depends on the lowercase OS name. A name containing 'xp' after its
                // first character uses the NetworkService profile, and one containing '2003' uses
                // the Default User profile. Anything else uses the system profile under
                // Environment.SystemDirectory, for example
                // C:\Windows\system32\config\systemprofile.
                if (os.IndexOf("xp") > 0)
                {
                    iisExpressConfigPath = Path.Combine(GetSystemDisk(), @"Documents and Settings\NetworkService\My Documents\IISExpress\config");
                }
                else if (os.IndexOf("2003") > 0)
                {
                    iisExpressConfigPath = Path.Combine(GetSystemDisk(), @"Documents and Settings\Default User\My Documents\IISExpress\config");
                }
                else
                {
                    iisExpressConfigPath = Path.Combine(Environment.SystemDirectory, @"config\systemprofile\Documents\IISExpress\config");
                }

                if (!Directory.Exists(iisExpressConfigPath))
                {
                    Directory.CreateDirectory(iisExpressConfigPath);
                }

                string configFileName = Path.Combine(iisExpressConfigPath, "redirection.config");
                // Writes redirection.config only when it is absent, so an existing file is never
                // overwritten. Encoding.Default is the system ANSI code page.
                if (!File.Exists(configFileName))
                {
                    StringBuilder xmlContent = new StringBuilder(
                                "<configuration>\r\n" +
                                "                                <configSections>\r\n" +
                                "                                    <section name=\"configurationRedirection\" />\r\n" +
                                "                                </configSections>\r\n" +
                                "                                <configProtectedData>\r\n" +
                                "                                    <providers>\r\n" +
                                "                                        <add name=\"IISRsaProvider\" type=\"\" description=\"Uses RsaCryptoServiceProvider to encrypt and decrypt\" keyContainerName=\"iisConfigurationKey\" cspProviderName=\"\" useMachineContainer=\"true\" useOAEP=\"false\" />\r\n" +
                                "                                    </providers>\r\n" +
                                "                                </configProtectedData>\r\n" +
                                "                                <configurationRedirection />\r\n" +
                                "                            </configuration>"
                            );
                    File.WriteAllText(configFileName, xmlContent.ToString(), Encoding.Default);
                }
                #endregion

                #region Generating a X509 security certificate on server
                // A stored signature is kept as it is. Only when none is stored is the thumbprint
                // of a LocalMachine\My certificate with subject cn=localhost looked up and saved.
                string mySignature = configHelper.GetDigitalSignature();

                // If there is a valid certificate, the attached files can be readed or saved
                if (string.IsNullOrEmpty(mySignature))
                {
                    mySignature = Utility.GetThumbPrintBySubject(StoreName.My, StoreLocation.LocalMachine, "cn=localhost");
                    configHelper.SetDigitalSignature(mySignature);
                }
                #endregion

                #region Set server address
                // int.Parse throws for a missing or non-numeric serverinterval or port, and the
                // outer catch turns that into an InstallException.
                Address address = new Address(installpath, int.Parse(serverinterval), serverip, int.Parse(port), true, _logFile);
                string message;
                bool res = address.SetServiceAddressOnServer(true, out message);
                // A false result only shows a warning box; installation continues.
                if (!res)
                {
                    MessageBox.Show(message, "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                #endregion

                #region Check the process of IIS express
                // Trying to ensure that iisexpress being running
                int totalSecond = 10;
                // Checks for an iisexpress process at most 10 times, sleeping one second after
                // each miss, so the wait lasts up to about 10 seconds. The install does not fail
                // if the process never appears.
                int tries = 0;
                do
                {
                    tries++;
                    if (Utility.IsRunningProcess("iisexpress"))
                    {
                        break;
                    }

                    Thread.Sleep(1000);
                       
                } while (tries < totalSecond);
                #endregion
            }
            catch (Exception e)
            {
                LogMessage("MeeServerInstaller", e.ToString(), EventLogEntryType.Error);
                throw new InstallException(e.Message);
            }
        }

        /// <summary>
        /// Detaches the database first so that its files are released, then backs up App_Data and
        /// deletes generated folders and files. ClearDirectory does not list App_Data, so the
        /// database and the new backup stay on disk.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);

                // The log and install paths are read again here because the helpers below depend
                // on _logFile and installpath, and this method does not pass through Install.
                _logFile = base.Context.Parameters["msilog"];
                installpath = base.Context.Parameters["targetdir"];
                if (installpath != null)
                {
                    installpath = installpath.Trim();
                    LogMessage("MeeServerInstaller", "Install Path: " + installpath, EventLogEntryType.Information);
                    string path = Path.GetDirectoryName(installpath);
                    if (path != null)
                    {
                        installpath = path;
                    }
                    else
                    {
                        installpath = Path.GetPathRoot(installpath);
                    }
                }

                DetachDatabase();

                BackupDatabase();

                ClearDirectory();
            }
            catch (Exception e)
            {
                LogMessage("MeeServerInstaller", e.ToString(), EventLogEntryType.Error);
                throw new InstallException(e.Message);
            }
        }

        /// <summary>
        /// Removes the Windows service if it is registered, then detaches the database and clears
        /// generated files. Unlike Uninstall, it makes no backup.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            try
            {
                base.Rollback(savedState);

                _logFile = base.Context.Parameters["msilog"];
                installpath = base.Context.Parameters["targetdir"];
                if (installpath != null)
                {
                    installpath = installpath.Trim();
                    LogMessage("MeeServerInstaller", "Install Path: " + installpath, EventLogEntryType.Information);
                    string path = Path.GetDirectoryName(installpath);
                    if (path != null)
                    {
                        installpath = path;
                    }
                    else
                    {
                        installpath = Path.GetPathRoot(installpath);
                    }
                }

                LogMessage("MeeServerInstaller", "Check MEEServerService", EventLogEntryType.Information);
                // Only when a service named mbMgmtSvc exists is its executable in the install
                // folder uninstalled through AssemblyInstaller.
                if (Utility.ServiceExists("mbMgmtSvc"))
                {
                    string filepath = Path.Combine(installpath, "sc.server.windowsservice.exe");
                    UnInstallService(filepath);
                }

                DetachDatabase();

                ClearDirectory();
            }
            catch (Exception e)
            {
                LogMessage("MeeServerInstaller", e.ToString(), EventLogEntryType.Error);
                throw new InstallException(e.Message);
            }
        }

        /// <summary>
        /// Runs the given utility hidden, with /i and the quoted DLL path, and blocks until it
        /// exits. Both paths must exist, otherwise a plain Exception is thrown before anything
        /// starts.
        /// </summary>
        private void RegisterDllToGAC(string dllFileName, string gacUtilityPath)
        {
            if (!File.Exists(gacUtilityPath))
            {
                throw new Exception("The path \"" + gacUtilityPath + "\" does not exist");
            }
            if (!File.Exists(dllFileName))
            {
                throw new Exception("The path \"" + dllFileName + "\" does not exist");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("\"" + gacUtilityPath + "\"", "/i \"" + dllFileName + "\"");
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            Process gacProcess = new Process();
            gacProcess.StartInfo = startInfo;
            gacProcess.Start();
            gacProcess.WaitForExit();
        }

        /// <summary>
        /// Works like RegisterDllToGAC but with /u. Only the utility path is checked; the DLL
        /// argument is passed on as given.
        /// </summary>
        private void UnRegisterDllFromGAC(string dllFileName, string gacUtilityPath)
        {
            if (!File.Exists(gacUtilityPath))
            {
                throw new Exception("The path \"" + gacUtilityPath + "\" does not exist");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("\"" + gacUtilityPath + "\"", "/u \"" + dllFileName + "\"");
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            Process gacProcess = new Process();
            gacProcess.StartInfo = startInfo;
            gacProcess.Start();
            gacProcess.WaitForExit();
        }

        #region Clear temporary files created when run

        /// <summary>
        /// Clear temporary files created when run
        /// </summary>
        private void ClearDirectory()
        {
            // Each folder and file goes through the WithNoException helpers in turn. App_Data is
            // not in this list, so the database and its backups remain.
            Utility.DeleteDirectoryWithNoException(Path.Combine(installpath, "Temp"), false);
            Utility.DeleteDirectoryWithNoException(Path.Combine(installpath, "Tools"), false);
            Utility.DeleteDirectoryWithNoException(Path.Combine(installpath, "Logs"), false);
            Utility.DeleteDirectoryWithNoException(Path.Combine(installpath, "WebApp"), false);
            Utility.DeleteDirectoryWithNoException(Path.Combine(installpath, "aspnet_client"), false);
            Utility.DeleteDirectoryWithNoException(Path.Combine(installpath, "backup"), false);

            Utility.DeleteFileWithNoException(Path.Combine(installpath, "ClientPolicyCache.dat"));
            Utility.DeleteFileWithNoException(Path.Combine(installpath, "ConsoleValidation.dat"));
            Utility.DeleteFileWithNoException(Path.Combine(installpath, "Validation.dat"));
            Utility.DeleteFileWithNoException(Path.Combine(installpath, "applicationhost.config"));

            try
            {
                // GetFiles throws when installpath is missing or unreadable, and the empty catch
                // lets the cleanup end quietly in that case.
                string[] arrFile = Directory.GetFiles(installpath, "*.tmp");
                foreach (string file in arrFile)
                {
                    Utility.DeleteFileWithNoException(file);
                }
            }
            catch
            {
            }
        }
        #endregion

        #region Get system disk
        /// <summary>
        /// Get system disk
        /// </summary>
        private string GetSystemDisk()
        {
            // Returns the root of the system folder, for example 'C:\' for C:\Windows\system32.
            string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            DirectoryInfo di = new DirectoryInfo(systemPath);
            return di.Root.Name;
        }
        #endregion

        #region Unzip all report templates 
        /// <summary>
        /// Unzip all report templates 
        /// </summary>
        private void UnzipReports()
        {
            // Decompresses installpath\Report.zip into installpath\WebApp.
            string zipFile = Path.Combine(installpath, "Report.zip");
            string repDir = Path.Combine(installpath, "WebApp");
            LogMessage(EventLogEntryType.Information, "About to unzip {0} to {1}", zipFile, repDir);
            WinZip.Decompress(zipFile, repDir);
            LogMessage(EventLogEntryType.Information, "Unzip complete");
        }
        #endregion

        #region Prepare backup and temp folder
        /// <summary>
        /// Prepare backup and temp folder
        /// </summary>
        private void TempDirCopy()
        {
            // Rebuilds WebApp\client\t as a copy of every other subfolder of WebApp\client.
            string tempDir = Path.Combine(installpath, "WebApp\\client\\t");
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }
            // The folder list is taken after the old t is deleted and before the new one is
            // created, so t is never copied into itself.
            string[] dir = Directory.GetDirectories(Path.Combine(installpath, "WebApp\\client"));
            Directory.CreateDirectory(tempDir);
            string dirName = string.Empty;
            foreach (string dr in dir)
            {
                DirectoryInfo directory = new DirectoryInfo(dr);
                dirName = directory.Name;
                Utility.CopyDirectory(dr, Path.Combine(tempDir, dirName));
            }
        }
        #endregion

        #region Read string for connection
        private string ReadConnectionString()
        {
            string connStr = string.Empty;
            ServiceConfigFileHelper helper = null;
            // If the service config cannot be opened, the exception is swallowed and an empty
            // string is returned, which makes DetachDatabase do nothing.
            try
            {
                helper = new ServiceConfigFileHelper(installpath);
            }
            catch
            {
            }

            if (helper != null)
            {
                // The connection string is stored encrypted in the service config and is decrypted
                // here before use.
                connStr = ConfigFileHelper.DecryptConnectionString(helper.GetConnectionString());
            }

            return connStr;
        }
        #endregion

        #region Write the string of database how sql express is using
        /// <summary>
        /// Stores the connection string in the service config in encrypted form, and also the SQL
        /// instance name in embedded mode. For an external database it writes this machine's FQDN
        /// into a fixed TBL_Misc row, the same row DetachDatabase later clears.
        /// </summary>
        private void WriteConnectionString(bool isEmbeddedDatabase, string connectionString, string sqlInstanceName)
        {
            ServiceConfigFileHelper configHelper = null;
            try
            {
                configHelper = new ServiceConfigFileHelper(installpath);
            }
            catch
            {
            }

            // When the config cannot be opened, the config write is skipped, but the TBL_Misc
            // update below still runs for an external database.
            if (configHelper != null)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                builder = ConfigFileHelper.EncryptConnectionString(builder);
                configHelper.SetConnectionString(builder);
                if (isEmbeddedDatabase)
                {
                    configHelper.SetSqlInstanceName(sqlInstanceName);
                }
            }
            if (!isEmbeddedDatabase)
            {
                string sql = @"UPDATE TBL_Misc SET Content=@db WHERE ID=@id";
                SqlParameter[] pms = new SqlParameter[] { 
                        new SqlParameter("@id", "5e0e8047-5a7d-4f1b-a3a4-c797d6fa41cf"),
                        new SqlParameter("@db", Utility.GetFQDN())
                    };

                // Uses the unencrypted string passed in, so it needs a reachable scdb with
                // TBL_Misc. A failure here propagates to the catch in Install.
                SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, pms);
            }
        }
        #endregion

        #region Migrate database

        /// <summary>
        /// Detach production database
        /// </summary>
        private void DetachDatabase()
        {
            // Read connection string
            string connectionString = ReadConnectionString();
            // No stored connection string means nothing was configured, so there is nothing to
            // detach.
            if (string.IsNullOrEmpty(connectionString))
            {
                return;
            }

            // Analysis the detaching terms for database 
            if (connectionString.IndexOf("AttachDbFilename") == -1)
            {
                // A string without AttachDbFilename (a case-sensitive check) points at an external
                // server. There the database stays in place and only the FQDN written by
                // WriteConnectionString is reset to an empty string; errors are logged and the
                // method returns either way.
                try
                {
                    string sql = @"UPDATE TBL_Misc SET Content=@db WHERE ID=@id";
                    SqlParameter[] pms = new SqlParameter[] { 
                                new SqlParameter("@id", "5e0e8047-5a7d-4f1b-a3a4-c797d6fa41cf"),
                                new SqlParameter("@db", "")
                            };

                    SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, pms);
                }
                catch (Exception ex)
                {
                    LogMessage("MeeServerInstaller", "Time: " + DateTime.Now + Environment.NewLine + ex.ToString(), EventLogEntryType.Error);
                }
                return;
            }

            // From install path
            string fileName = Path.Combine(installpath, @"App_Data\SCDB.MDF");
            // Embedded mode: the detach runs only when App_Data\SCDB.MDF exists under the install
            // path.
            if (!File.Exists(fileName))
            {
                // No database file in install path
                return;
            }

            // Formart connection string
            Match match = Regex.Match(connectionString, @"Data Source=([^;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Keeps only the server from the stored string and connects to master with Windows
            // authentication. Example: 'Data Source=.\SQLEXPRESS;AttachDbFilename=...' becomes
            // 'Data Source=.\SQLEXPRESS;Initial Catalog=master;Integrated Security=True'. Without
            // a Data Source there is no server to reach, so the method returns.
            if (match.Success)
            {
                connectionString = @"Data Source=" + match.Groups[1].Value + @";Initial Catalog=master;Integrated Security=True";
            }
            else
            {
                return;
            }

            try
            {
                // The database is looked up using the .mdf path as its name. If it exists, the
                // name is bracket-quoted with ] doubled. SINGLE_USER WITH ROLLBACK IMMEDIATE then
                // drops other connections, MULTI_USER is restored, and sp_detach_db detaches the
                // database with 'true' to skip updating statistics.
                string sql = @"IF DB_ID(@dbName) IS NOT NULL BEGIN DECLARE @quotedName nvarchar(max); SET @quotedName = N'[' + REPLACE(@dbName, N']', N']]') + N']'; EXEC(N'ALTER DATABASE ' + @quotedName + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;ALTER DATABASE ' + @quotedName + N' SET MULTI_USER;');EXEC sp_detach_db @dbName, 'true'; END";
                SqlParameter[] pms = new SqlParameter[] {
                                new SqlParameter("@dbName", fileName)
                            };
                SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sql, pms);
            }
            catch (Exception ex)
            {
                LogMessage("MeeServerInstaller", "Time: " + DateTime.Now + Environment.NewLine + "Connection string: " + connectionString + Environment.NewLine + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Backup production database
        /// </summary>
        private void BackupDatabase()
        {
            // When SCDB.MDF exists, copies the whole App_Data folder into App_Data\backup\<time>.
            // The time format 'yyyy-MM-dd HH.mm.ss' uses dots because colons cannot appear in
            // Windows folder names, and a fixed culture keeps the format stable.
            string source = Path.Combine(installpath, @"App_Data");

            if (!File.Exists(Path.Combine(source, @"SCDB.MDF")))
            {
                // No database
                return;
            }

            // Get backup path
            string time = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.GetCultureInfo("en-US"));
            string target = Path.Combine(source, "backup\\" + time);
            try
            {
                Utility.CopyDirectory(source, target);
            }
            catch (Exception ex)
            {
                // A copy failure is logged and shown but does not stop the uninstall.
                LogMessage(EventLogEntryType.Error, "Failed to backup SQL Express database: {0}", ex);
                MessageBox.Show(ex.Message, "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        #endregion

        #region Excute SQL script file
        /// <summary>
        /// Excute SQL script file
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="fileName"></param>
        private void ExecuteSQLScript(string connectionString, string fileName, bool throwException)
        {
            // Declared outside the try so that both catch blocks can report the zero-based index
            // the loop reached; the messages add one to turn it into a line number.
            int lineNumber = 0; // Here for logging purposes
            try
            {
                LogMessage(EventLogEntryType.Information, "About to execute SQL script: {0}", fileName);
                string[] lines = File.ReadAllLines(fileName);
                if ((lines == null) || (lines.Length == 0))
                {
                    return;
                }

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    // All batches of one script share a single transaction, so a failure in any
                    // batch rolls back the earlier ones too.
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            using (SqlCommand command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandType = CommandType.Text;

                                StringBuilder cmdTxt = new StringBuilder();

                                int inSqlComment = 0;
                                for (lineNumber = 0; lineNumber < lines.Length; lineNumber++)
                                {
                                    string line = lines[lineNumber].Trim();
                                    if (line.Length == 0)
                                    {
                                        // Ignore empty lines
                                    }
                                    else if (line.StartsWith("/*", StringComparison.InvariantCulture)) // Beginning of SQL comment block
                                    {
                                        // A comment closed on the same line opens no block
                                        if (line.IndexOf("*/", 2, StringComparison.InvariantCulture) < 0)
                                        {
                                            inSqlComment++;
                                        }
                                    }
                                    else if (line.StartsWith("*/", StringComparison.InvariantCulture) || (inSqlComment > 0 && line.EndsWith("*/", StringComparison.InvariantCulture))) // End of SQL comment block
                                    {
                                        inSqlComment--;
                                    }
                                    else if (line.StartsWith("--", StringComparison.InvariantCulture)) // In line comment
                                    {
                                    }
                                    else if (inSqlComment == 0)
                                    {
                                        // Execute command
                                        if (line.Equals("GO", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // A line that is exactly GO, in any case, ends a
                                            // batch. Consecutive GO lines with nothing between
                                            // them send nothing.
                                            if (cmdTxt.Length > 0)
                                            {
                                                LogMessage(EventLogEntryType.Information, "About to execute SQL command:{0}{1}", Environment.NewLine, cmdTxt);
                                                command.CommandText = cmdTxt.ToString();
                                                command.ExecuteNonQuery();
                                                // The command text and buffer are reset so the next
                                                // batch starts empty on the same command and
                                                // transaction.
                                                command.CommandText = null;
                                                cmdTxt.Length = 0;
                                            }
                                        }
                                        else
                                        {
                                            cmdTxt.AppendLine(lines[lineNumber]);
                                        }
                                    }
                                }

                                // The last batch runs too when no GO follows it
                                if (cmdTxt.Length > 0)
                                {
                                    LogMessage(EventLogEntryType.Information, "About to execute SQL command:{0}{1}", Environment.NewLine, cmdTxt);
                                    command.CommandText = cmdTxt.ToString();
                                    command.ExecuteNonQuery();
                                }
                            }
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // At this point lineNumber is the index where the loop stopped, which
                            // for a batch sent by GO is that GO line.
                            LogMessage(EventLogEntryType.Error, "Failed to execute SQL command (logged above) ending on line {0} of SQL script {1}: {2}", lineNumber + 1, fileName, ex);

                            LogMessage(EventLogEntryType.Information, "Rolling back transaction for this script");
                            try
                            {
                                transaction.Rollback();
                            }
                            catch (Exception exRollback)
                            {
                                LogMessage(EventLogEntryType.Error, "While rolling back the script transaction after an error (logged above), there was another error encountered: {0}", exRollback);
                            }
                            // Rethrows to the outer catch so the failure is reported there as
                            // well.
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StringBuilder message = new StringBuilder();
                message.AppendFormat("Time: {0}", DateTime.Now);
                message.AppendLine();
                message.AppendFormat("SQL script: {0}", fileName);
                message.AppendLine();
                message.AppendFormat("Line number: {0}", lineNumber + 1);
                message.AppendLine();
                message.Append(ex);

                LogMessage(EventLogEntryType.Error, "Error running the SQL script: {0}", message);
                // With throwException true, the original exception is rethrown to the caller. With
                // false, the details are shown in a message box and the method returns normally.
                if (throwException)
                {
                    throw;
                }
                else
                {
                    MessageBox.Show(message.ToString(), "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }
        #endregion

        #region Uninstall the server service when the installation rollback
        /// <summary>
        /// Uninstall the server service
        /// </summary>
        /// <param name="filepath">service executable path</param>
        private void UnInstallService(string filepath)
        {
            AssemblyInstaller ai = null;
            try
            {
                ai = new AssemblyInstaller();
                // UseNewContext makes the AssemblyInstaller create its own installation context
                // instead of sharing this one.
                ai.UseNewContext = true;
                ai.Path = filepath;
                // Called with no saved state. Any failure is logged and swallowed, so Rollback
                // goes on to detach the database.
                ai.Uninstall(null);
            }
            catch (Exception e)
            {
                LogMessage("MeeServerInstaller", e.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                if (ai != null)
                {
                    ai.Dispose();
                }
            }
        }
        #endregion

        /// <summary>
        /// Convert flat domain name to DNS domain name 
        /// </summary>
        /// <param name="connectionString"></param>
        private void ConvertToDNSDomainName(string connectionString)
        {
            // Each row's domain and description are kept at the same index in these two parallel
            // lists.
            List<string> netbiosDomainList = new List<string>();
            List<string> dnsDomainList = new List<string>();

            // We just handle organizational with domain name attribute here
            string sqlCommand = @"SELECT c.Domain, g.Description FROM TBL_Client AS c INNER JOIN TBL_ClientGroup AS g ON c.GroupID = g.ID WHERE g.ClientGroupType = 'OU' OR g.ClientGroupType = 'DOMAIN'";
            try
            {
                using (SqlDataReader reader = SqlHelper.ExecuteReader(connectionString, CommandType.Text, sqlCommand))
                {
                    while (reader.Read())
                    {
                        // Rows with a null or empty domain or description are skipped.
                        if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                        {
                            string netbiosDomain = reader.GetString(0);
                            string dnsDomain = reader.GetString(1);
                            if ((!string.IsNullOrEmpty(dnsDomain)) && (!string.IsNullOrEmpty(netbiosDomain)))
                            {
                                netbiosDomainList.Add(netbiosDomain);
                                dnsDomainList.Add(dnsDomain);
                            }
                        }
                    }
                }

                int len = netbiosDomainList.Count; //Real domain counter
                Dictionary<string, string> distinctDomain = new Dictionary<string, string>();
                for (int i = 0; i < len; i++)
                {
                    string netbiosDomain = netbiosDomainList[i];
                    // A name with no dot, or with a dot only at its start, counts as a flat name.
                    // The first row seen for each name decides its target, and names are compared
                    // case-sensitively by the dictionary's default comparer.
                    if (netbiosDomain.IndexOf(".", StringComparison.InvariantCulture) <= 0)
                    {
                        if (!distinctDomain.ContainsKey(netbiosDomain))
                        {
                            string dnsDomain = dnsDomainList[i];
                            // The description is cut at its first backslash. Example: domain
                            // 'CORP' with description 'corp.example.com\Sales' maps CORP to
                            // 'corp.example.com'.
                            int backslashIndex = dnsDomain.IndexOf("\\", StringComparison.InvariantCulture);
                            if (backslashIndex > -1)
                            {
                                dnsDomain = dnsDomain.Substring(0, backslashIndex);
                            }
                            distinctDomain.Add(netbiosDomain, dnsDomain);
                        }
                    }
                }

                int distinctLen = distinctDomain.Count;
                if (distinctLen == 0)
                {
                    LogMessage(EventLogEntryType.Information, "No flat domain name was detected in OU entries.");
                    return;
                }

                for (int j = 0; j < distinctLen; j++)
                {
                    string netbiosDomain = distinctDomain.ElementAt(j).Key;
                    string dnsDomain = distinctDomain.ElementAt(j).Value;
                    LogMessage(EventLogEntryType.Information, "Converting flat domain name \"{0}\" to DNS domain name \"{1}\".", netbiosDomain, dnsDomain);
                    // Updates only OU or DOMAIN client rows that carry exactly that flat name, and
                    // logs the returned count.
                    sqlCommand = @"UPDATE c SET c.Domain=@dnsDomain FROM TBL_Client AS c INNER JOIN TBL_ClientGroup AS g ON c.GroupID = g.ID WHERE c.Domain=@netbiosDomain AND (g.ClientGroupType = 'OU' OR g.ClientGroupType = 'DOMAIN')";
                    SqlParameter[] paras = new SqlParameter[] {
                       new SqlParameter("@dnsDomain", dnsDomain),
                       new SqlParameter("@netbiosDomain", netbiosDomain)
                    };
                    int updatedEntries = SqlHelper.ExecuteNonQuery(connectionString, CommandType.Text, sqlCommand, paras);
                    LogMessage(EventLogEntryType.Information, "Domain process is completed. Updated client entries: {0}.", updatedEntries);
                }

            }
            catch (Exception excp)
            {
                // Errors are logged and shown but not rethrown, so the install continues after a
                // failed conversion.
                LogMessage(EventLogEntryType.Error, "Error while updating the database as being used by this server: {0}", excp);
                MessageBox.Show(excp.Message, "Draberia Management Server", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Write debug information in the file of install log
        /// </summary>
        /// <param name="source">source</param>
        /// <param name="message">debug information</param>
        /// <param name="type">debug information type</param>
        private void LogMessage(string source, string message, EventLogEntryType type)
        {
            // When the log path is not yet set, it is taken from msilog. Without that parameter,
            // the message goes to the event log and nothing is written to a file.
            if (string.IsNullOrEmpty(_logFile))
            {
                if (Context != null && Context.Parameters != null && Context.Parameters.ContainsKey("msilog") && !string.IsNullOrEmpty(Context.Parameters["msilog"]))
                {
                    _logFile = Context.Parameters["msilog"];
                }
                else
                {
                    Utility.WriteEventLogWithNoException(source, message, type);
                    return;
                }
            }

            try
            {
                // Appends one Unicode line stamped to the millisecond. FileShare.ReadWrite allows
                // the append while other handles keep the file open for reading or writing.
                using (FileStream fileStream = new FileStream(_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Unicode))
                    {
                        streamWriter.WriteLine("***MEEServer*** {0:yyyy-MM-dd HH:mm:ss.fff}: {1}", DateTime.Now, message);
                    }
                }
            }
            catch
            {
                // Any failure opening or writing the file falls back to the event log.
                Utility.WriteEventLogWithNoException(source, message, type);
            }
        }

        /// <summary>
        /// Write debug information in the file of install log
        /// </summary>
        /// <param name="type">debug information type</param>
        /// <param name="format">format of debug information</param>
        /// <param name="args">parameters of debug information</param>
        private void LogMessage(EventLogEntryType type, string format, params object[] args)
        {
            string message;
            // Without arguments the format text is used verbatim, so a message containing braces
            // never goes through string.Format.
            if ((args == null) || (args.Length == 0))
            {
                message = format;
            }
            else
            {
                message = string.Format(format, args);
            }
            LogMessage("MeeServerInstaller", message, type);
        }

        /// <summary>
        /// This and the handlers below are wired by InitializeComponent and only mark installer
        /// stages in the log.
        /// </summary>
        private void DBCustomAction_AfterInstall(object sender, InstallEventArgs e)
        {
            LogMessage(EventLogEntryType.Information, "DBCustomAction completed install");
        }

        private void DBCustomAction_AfterRollback(object sender, InstallEventArgs e)
        {
            LogMessage(EventLogEntryType.Information, "DBCustomAction completed rollback");
        }

        private void DBCustomAction_AfterUninstall(object sender, InstallEventArgs e)
        {
            LogMessage(EventLogEntryType.Information, "DBCustomAction completed uninstall");
        }

        /// <summary>
        /// Raised from base.Install before child installers run, so it is logged before the
        /// parameters are read.
        /// </summary>
        private void DBCustomAction_BeforeInstall(object sender, InstallEventArgs e)
        {
            LogMessage(EventLogEntryType.Information, "DBCustomAction starting install");
        }

        private void DBCustomAction_BeforeRollback(object sender, InstallEventArgs e)
        {
            // Raised from base.Rollback, which Rollback calls before its own service, detach and
            // cleanup steps.
            LogMessage(EventLogEntryType.Information, "DBCustomAction starting rollback");
        }

        private void DBCustomAction_BeforeUninstall(object sender, InstallEventArgs e)
        {
            LogMessage(EventLogEntryType.Information, "DBCustomAction starting uninstall");
        }

        /// <summary>
        /// The commit phase does no work here beyond these two log lines.
        /// </summary>
        private void DBCustomAction_Committed(object sender, InstallEventArgs e)
        {
            LogMessage(EventLogEntryType.Information, "DBCustomAction completed commit");
        }

        private void DBCustomAction_Committing(object sender, InstallEventArgs e)
        {
            LogMessage(EventLogEntryType.Information, "DBCustomAction starting commit");
        }
    }
}
