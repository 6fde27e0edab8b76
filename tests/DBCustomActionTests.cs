/*
 * Runs DBCustomAction.dll through SetupHost with setup-style arguments and checks what it did: the
 * SQL batches, RPCs and transactions the SqlServer on port 1433 writes to a journal file, the
 * logins of the connections that sent them, the files left under a temporary root, and the lines
 * of the MSI log. The constructor gives each test a fresh root, journal and server, and Dispose
 * stops the server and deletes the root. Run appends the arguments every test shares. Entries,
 * AssertEntries and LoginOf read the journal back, the first two without its LOGIN lines.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Stubs;
using Xunit;

namespace DALRITRO.Server.Setup.DBCustomAction.Tests
{
    /// <summary>
    /// The custom action run as the setup runs it, against the SQL Server stand-in on port 1433
    /// (run under stubs/kerberos-run and xvfb-run, as the README says)
    /// </summary>
    public class DBCustomActionTests : IDisposable
    {
        /// <summary>
        /// The plain text the LOGIN lines must show once the action has decrypted
        /// EncryptedPassword; it must not appear in the written config.
        /// </summary>
        private const string Password = "s3cret";
        // "s3cret" encrypted with the salt of serverip 127.0.0.1, as the setup hands it over
        private const string EncryptedPassword = "LR3OzM1Ex82pbrR7IGq7MI==";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder,
        /// and every other path below hangs off it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _app;
        private readonly string _windows;
        private readonly string _msiLog;
        private readonly string _journal;
        /// <summary>
        /// Tab-separated rows, header line first, that InstallEmbeddedDatabase writes for the
        /// Domain/Description query; its expected UPDATE is derived from them.
        /// </summary>
        private readonly string _rows;
        private readonly SqlServer _sqlServer;

        /// <summary>
        /// Runs once for the class, so a single closer thread serves every test.
        /// </summary>
        static DBCustomActionTests()
        {
            // Nobody is there to press OK: close every message box the custom action shows
            Thread closer = new Thread(delegate()
            {
                // Polls every 200 ms for as long as the process lives; IsBackground below keeps it
                // from holding the process open.
                while (true)
                {
                    Thread.Sleep(200);
                    try
                    {
                        foreach (Form form in Application.OpenForms)
                        {
                            // Invoke runs Close on the thread that owns the form. Any exception,
                            // such as OpenForms changing while a form closes, is swallowed and the
                            // next pass tries again.
                            form.Invoke(new MethodInvoker(form.Close));
                        }
                    }
                    catch
                    {
                    }
                }
            });
            closer.IsBackground = true;
            closer.Start();
        }

        public DBCustomActionTests()
        {
            _app = Path.Combine(_root, "app");
            _windows = Path.Combine(_root, "windows");
            _msiLog = Path.Combine(_root, "msi.log");
            _journal = Path.Combine(_root, "journal.txt");
            _rows = Path.Combine(_root, "rows.tsv");
            // The folders the action works in under the redirected windir and under the target
            // dir, where the SQL scripts go.
            Directory.CreateDirectory(Path.Combine(_windows, "system32/config/systemprofile/Documents/IISExpress/config"));
            Directory.CreateDirectory(Path.Combine(_app, "backup/Script"));
            Directory.CreateDirectory(Path.Combine(_root, "report/Reports"));
            File.WriteAllText(Path.Combine(_root, "report/Reports/clients.rdlc"), "<Report />");
            // Report.zip holds Reports/clients.rdlc; InstallEmbeddedDatabase checks that it ends
            // up as WebApp/Reports/clients.rdlc.
            ZipFile.CreateFromDirectory(Path.Combine(_root, "report"), Path.Combine(_app, "Report.zip"));
            // Redirects the action's Windows paths, such as Temp/CreateSCDB, into this test's
            // root.
            Environment.SetEnvironmentVariable("windir", _windows);
            // The journal exists and is empty before the server starts, so a test that sends
            // nothing reads no entries.
            File.WriteAllText(_journal, string.Empty);
            _sqlServer = new SqlServer(1433, _journal, _rows);
            _sqlServer.Start();
            // No connection to an earlier test's server is taken from the pools
            SqlConnection.ClearAllPools();
        }

        public void Dispose()
        {
            // Stopped before the root goes, since the server's journal and rows files live inside
            // it.
            _sqlServer.Stop();
            // Not Directory.Delete: under MONO_IOMAP it can't remove a folder with a backslash in its name
            Process.Start("rm", "-rf \"" + _root + "\"").WaitForExit();
        }

        [Fact]
        public void InstallEmbeddedDatabase()
        {
            // A reinstall: the service's config names the folder of the database file
            string dataFile = Path.Combine(_root, "data") + "\\scdb.mdf";
            File.WriteAllText(Path.Combine(_app, "sc.server.windowsservice.exe.config"),
                "<configuration><connectionStrings><add name=\"scdb\" connectionString=\"Data Source=.;AttachDbFilename=" + dataFile + ";Integrated Security=True\" /></connectionStrings></configuration>");
            // The CreateSCDB folder leads the action to create the database; the assertions below
            // check that it is deleted afterwards.
            Directory.CreateDirectory(Path.Combine(_windows, "Temp/CreateSCDB"));
            WriteScript("database.sql", "CREATE TABLE TBL_Misc (ID nvarchar(36))\nGO\n");
            // Comments closed on the line that opens them or at the end of a line, and a last batch with no GO after it
            WriteScript("procedure.sql", "-- procedures\n/*\nCREATE PROCEDURE Old AS SELECT 0\n*/\n/* P1 */\nCREATE PROCEDURE P1 AS SELECT 1\nGO\n/* P2,\n   the last */\nCREATE PROCEDURE P2 AS\n    SELECT 2\n");
            // Only flat names are converted, the first row of a name wins, the description is cut at its backslash
            File.WriteAllText(_rows, "Domain\tDescription\nCORP\tcorp.local\\Sales\nCORP\tother.local\ncorp.local\tnot.flat\nHR\t\n");

            // An empty user name and password give the integrated LOGIN checked below.
            Run("/dbType=1", "/dbAddress=.", "/userName=", "/password=", "/port=8080");

            // Matched by prefix and in order. Old, inside a block comment, is not sent; P2, the
            // last batch, has no GO after it. Of the rows, only the first CORP row gives an
            // UPDATE, CORP to corp.local. The dotted corp.local name and HR with its empty
            // description give none.
            AssertEntries(
                "BATCH CREATE DATABASE [scdb]",
                "BEGIN TRANSACTION", "BATCH CREATE TABLE TBL_Misc (ID nvarchar(36))", "COMMIT TRANSACTION",
                "BEGIN TRANSACTION", "BATCH CREATE PROCEDURE P1 AS SELECT 1", "BATCH CREATE PROCEDURE P2 AS\\n    SELECT 2", "COMMIT TRANSACTION",
                "BATCH SELECT c.Domain, g.Description FROM TBL_Client",
                "RPC UPDATE c SET c.Domain=@dnsDomain FROM TBL_Client AS c INNER JOIN TBL_ClientGroup AS g ON c.GroupID = g.ID WHERE c.Domain=@netbiosDomain AND (g.ClientGroupType = 'OU' OR g.ClientGroupType = 'DOMAIN') | @dnsDomain=corp.local; @netbiosDomain=CORP");
            // The embedded database is created with its file and an empty database name.
            Assert.Equal("LOGIN integrated database= file=" + dataFile, LoginOf("BATCH CREATE DATABASE"));
            Assert.False(Directory.Exists(Path.Combine(_windows, "Temp/CreateSCDB")));
            string config = File.ReadAllText(Path.Combine(_app, "sc.server.windowsservice.exe.config"));
            // The reinstall keeps the database file named by the earlier config.
            Assert.Contains("connectionString=\"Data Source=.;AttachDbFilename=" + dataFile + ";Integrated Security=True", config);
            Assert.Contains("<add key=\"SqlInstanceName\" value=\".\" />", config);
            Assert.Contains("<add key=\"ServerIP\" value=\"127.0.0.1\" />", config);
            Assert.True(File.Exists(Path.Combine(_app, "WebApp/Reports/clients.rdlc")));
            // One Run call covers both the install and the commit phase.
            AssertLogged("DBCustomAction starting install", "DBCustomAction completed install", "DBCustomAction starting commit", "DBCustomAction completed commit");
        }

        [Fact]
        public void InstallExternalDatabase()
        {
            Directory.CreateDirectory(Path.Combine(_windows, "Temp/CreateSCDB"));
            WriteScript("database.sql", "CREATE TABLE TBL_Misc (ID nvarchar(36))\nGO\n");

            // The encrypted form of Password, as the setup passes it.
            Run("/dbType=2", "/dbAddress=localhost", "/userName=sa", "/password=" + EncryptedPassword, "/port=8080");

            AssertEntries(
                "BATCH CREATE DATABASE [scdb]",
                "BEGIN TRANSACTION", "BATCH CREATE TABLE TBL_Misc (ID nvarchar(36))", "COMMIT TRANSACTION",
                "RPC UPDATE TBL_Misc SET Content=@db WHERE ID=@id | @id=5e0e8047-5a7d-4f1b-a3a4-c797d6fa41cf; @db=" + Dns.GetHostEntry(Dns.GetHostName()).HostName);
            // The CREATE is sent while logged in to master, and the later update while logged in
            // to scdb, each on its own connection.
            Assert.Equal("LOGIN user=sa password=" + Password + " database=master file=", LoginOf("BATCH CREATE DATABASE"));
            Assert.Equal("LOGIN user=sa password=" + Password + " database=scdb file=", LoginOf("RPC UPDATE TBL_Misc"));
            string config = File.ReadAllText(Path.Combine(_app, "sc.server.windowsservice.exe.config"));
            Assert.Contains("connectionString=\"Data Source=localhost;Initial Catalog=scdb;User ID=sa;Password=", config);
            // The config holds a password, just not the plain one.
            Assert.DoesNotContain(Password, config);
        }

        [Fact]
        public void Uninstall()
        {
            // An install first, so the uninstall has a database and files to remove.
            Run("/dbType=1", "/dbAddress=.", "/userName=", "/password=", "/port=8080");
            Directory.CreateDirectory(Path.Combine(_app, "App_Data/backup/2000-01-01 00.00.00"));
            File.WriteAllText(Path.Combine(_app, "App_Data/SCDB.MDF"), "database");
            Directory.CreateDirectory(Path.Combine(_app, "Logs"));
            // Emptied so that only the uninstall's entries are checked.
            File.WriteAllText(_journal, string.Empty);

            Run("/u");

            string dataFile = Path.Combine(_app, "App_Data") + "\\SCDB.MDF";
            // The name is passed as a parameter and bracket-quoted with ] doubled, e.g. a]b
            // becomes [a]]b], before the database goes to single user and is detached.
            AssertEntries("RPC IF DB_ID(@dbName) IS NOT NULL BEGIN DECLARE @quotedName nvarchar(max); SET @quotedName = N'[' + REPLACE(@dbName, N']', N']]') + N']'; EXEC(N'ALTER DATABASE ' + @quotedName + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;ALTER DATABASE ' + @quotedName + N' SET MULTI_USER;');EXEC sp_detach_db @dbName, 'true'; END | @dbName=" + dataFile);
            Assert.Equal("LOGIN integrated database=master file=", LoginOf("RPC IF DB_ID"));
            // The old dated backup stays, and one new folder holds the MDF with the old backup
            // folder moved inside it.
            string[] backups = Directory.GetDirectories(Path.Combine(_app, "App_Data/backup"));
            Assert.Equal(2, backups.Length);
            string backup = Array.Find(backups, delegate(string folder) { return !folder.EndsWith("2000-01-01 00.00.00"); });
            Assert.Equal("database", File.ReadAllText(Path.Combine(backup, "SCDB.MDF")));
            Assert.True(Directory.Exists(Path.Combine(backup, "backup/2000-01-01 00.00.00")));
            Assert.False(Directory.Exists(Path.Combine(_app, "WebApp")));
            Assert.False(Directory.Exists(Path.Combine(_app, "Logs")));
            Assert.False(Directory.Exists(Path.Combine(_app, "backup")));
            AssertLogged("DBCustomAction starting uninstall", "DBCustomAction completed uninstall");
        }

        [Fact]
        public void RollbackAfterFailedInstall()
        {
            Directory.CreateDirectory(Path.Combine(_app, "App_Data"));
            File.WriteAllText(Path.Combine(_app, "App_Data/SCDB.MDF"), "database");
            Directory.CreateDirectory(Path.Combine(_app, "Logs"));

            // The call omits /port, which Run never adds, and is expected to throw
            // InstallException, after which the rollback runs.
            Assert.Throws<InstallException>(delegate() { Run("/dbType=1", "/dbAddress=.", "/userName=", "/password="); });

            // The rollback detaches the database but leaves SCDB.MDF in place.
            AssertEntries("RPC IF DB_ID(@dbName) IS NOT NULL BEGIN");
            Assert.EndsWith("@dbName=" + Path.Combine(_app, "App_Data") + "\\SCDB.MDF", Entries()[0]);
            Assert.False(Directory.Exists(Path.Combine(_app, "WebApp")));
            Assert.False(Directory.Exists(Path.Combine(_app, "Logs")));
            Assert.True(File.Exists(Path.Combine(_app, "App_Data/SCDB.MDF")));
            AssertLogged("DBCustomAction starting rollback", "DBCustomAction completed rollback");
        }

        [Fact]
        public void FailedScriptRollsBackAndOverwriteMarkerSkipsProcedures()
        {
            Directory.CreateDirectory(Path.Combine(_windows, "Temp/CreateSCDB"));
            Directory.CreateDirectory(Path.Combine(_windows, "Temp/OverwriteSCDB"));
            // The RAISERROR batch fails, so CREATE TABLE B is never sent and the script's
            // transaction is rolled back.
            WriteScript("database.sql", "CREATE TABLE A (ID int)\nGO\nRAISERROR('Cannot create B', 16, 1)\nGO\nCREATE TABLE B (ID int)\nGO\n");
            WriteScript("procedure.sql", "CREATE PROCEDURE P1 AS SELECT 1\nGO\n");

            Run("/dbType=2", "/dbAddress=localhost", "/userName=sa", "/password=" + EncryptedPassword, "/port=8080");

            // No transaction for procedure.sql follows the OverwriteSCDB marker, and the TBL_Misc
            // update is still sent after the failed script.
            AssertEntries(
                "BATCH CREATE DATABASE [scdb]",
                "BEGIN TRANSACTION", "BATCH CREATE TABLE A (ID int)", "BATCH RAISERROR('Cannot create B', 16, 1)", "ROLLBACK TRANSACTION",
                "RPC UPDATE TBL_Misc SET Content=@db WHERE ID=@id");
            Assert.False(Directory.Exists(Path.Combine(_windows, "Temp/OverwriteSCDB")));
        }

        private void Run(params string[] args)
        {
            List<string> parameters = new List<string>(args);
            // The shared arguments: serverip, the key, the target dir with a trailing slash, both
            // intervals and the MSI log path.
            parameters.AddRange(new string[] { "/serverip=127.0.0.1", "/key=key", "/targetdir=" + _app + "/", "/serverinterval=30", "/clientinterval=60", "/msilog=" + _msiLog });
            // SetupHost loads DBCustomAction.dll from the folder the test assembly runs in.
            SetupHost.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DBCustomAction.dll"), parameters.ToArray());
        }

        private void WriteScript(string name, string text)
        {
            File.WriteAllText(Path.Combine(_app, "backup/Script/" + name), text);
        }

        /// <summary>
        /// What the stand-in journaled, less the logins and the connection numbers
        /// </summary>
        private List<string> Entries()
        {
            List<string> entries = new List<string>();
            foreach (string line in File.ReadAllLines(_journal))
            {
                // Drops the first word, the connection's name; a line without a space has IndexOf
                // -1 and is kept whole.
                string entry = line.Substring(line.IndexOf(' ') + 1);
                if (!entry.StartsWith("LOGIN"))
                {
                    entries.Add(entry);
                }
            }
            return entries;
        }

        private void AssertEntries(params string[] expected)
        {
            List<string> entries = Entries();
            // On a count mismatch the failure message lists everything that was journaled.
            Assert.True(expected.Length == entries.Count, string.Join(Environment.NewLine, entries.ToArray()));
            for (int i = 0; i < expected.Length; i++)
            {
                // Prefixes only, so parameter lists and long SQL can be left off.
                Assert.StartsWith(expected[i], entries[i]);
            }
        }

        /// <summary>
        /// The login of the connection that sent the entry
        /// </summary>
        private string LoginOf(string entry)
        {
            string[] lines = File.ReadAllLines(_journal);
            // The connection's name is the first word of the first line with "] " followed by the
            // entry, so the entry must start exactly as journaled.
            string connection = Array.Find(lines, delegate(string line) { return line.Contains("] " + entry); }).Split(' ')[0];
            // That connection's LOGIN line, its first one.
            string login = Array.Find(lines, delegate(string line) { return line.StartsWith(connection + " LOGIN"); });
            // Returns the line from LOGIN on, without the connection's name and the space after
            // it.
            return login.Substring(connection.Length + 1);
        }

        private void AssertLogged(params string[] lines)
        {
            // The MSI log is read as UTF-16 and checked by substring, so lines may appear anywhere
            // and in any order.
            string log = File.ReadAllText(_msiLog, Encoding.Unicode);
            foreach (string line in lines)
            {
                Assert.Contains(line, log);
            }
        }
    }
}
