using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Win32;

namespace DALRITRO.Common
{
    public static class Utility
    {
        /// <summary>
        /// The Windows folder
        /// </summary>
        public static string GetWindowsPath()
        {
            return Environment.GetEnvironmentVariable("windir");
        }

        /// <summary>
        /// Grant everyone full control of an existing file
        /// </summary>
        public static void SetFileAccessToAnyone(string path)
        {
            if (File.Exists(path))
            {
                RunIcacls("\"" + path + "\" /grant *S-1-1-0:(F)");
            }
        }

        /// <summary>
        /// Grant SYSTEM full control of a folder and all it holds
        /// </summary>
        public static void SetFileAccessToSystem(string path)
        {
            RunIcacls("\"" + path + "\" /grant *S-1-5-18:(OI)(CI)(F)");
        }

        private static void RunIcacls(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("icacls", arguments);
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// How long the service control manager waits for a service to start
        /// </summary>
        public static void SetServiceTimeout(int minutes)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control"))
            {
                key.SetValue("ServicesPipeTimeout", minutes * 60000, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Thumbprint of the first certificate whose subject is the given one, or empty
        /// </summary>
        public static string GetThumbPrintBySubject(StoreName storeName, StoreLocation storeLocation, string subject)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    if (string.Equals(certificate.Subject, subject, StringComparison.OrdinalIgnoreCase))
                    {
                        return certificate.Thumbprint;
                    }
                }
            }
            finally
            {
                store.Close();
            }
            return string.Empty;
        }

        public static bool IsRunningProcess(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }

        /// <summary>
        /// False when the service is not installed or can not be queried
        /// </summary>
        public static bool ServiceExists(string serviceName)
        {
            try
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    ServiceControllerStatus status = controller.Status;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Delete a folder, or with onlyContent only what it holds
        /// </summary>
        public static void DeleteDirectoryWithNoException(string path, bool onlyContent)
        {
            try
            {
                if (!onlyContent)
                {
                    Directory.Delete(path, true);
                    return;
                }
                foreach (string file in Directory.GetFiles(path))
                {
                    DeleteFileWithNoException(file);
                }
                foreach (string directory in Directory.GetDirectories(path))
                {
                    DeleteDirectoryWithNoException(directory, false);
                }
            }
            catch
            {
            }
        }

        public static void DeleteFileWithNoException(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copy a folder with its files and subfolders, overwriting; the target is never copied into itself
        /// </summary>
        public static void CopyDirectory(string source, string target)
        {
            CopyDirectory(source, target, GetFullPath(target));
        }

        private static void CopyDirectory(string source, string target, string fullTarget)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string directory in Directory.GetDirectories(source))
            {
                if (!string.Equals(GetFullPath(directory), fullTarget, StringComparison.OrdinalIgnoreCase))
                {
                    CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)), fullTarget);
                }
            }
        }

        /// <summary>
        /// Full path with a backslash taken as the separator that it is on Windows
        /// </summary>
        private static string GetFullPath(string path)
        {
            return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Fully qualified domain name of this machine
        /// </summary>
        public static string GetFQDN()
        {
            return Dns.GetHostEntry(Dns.GetHostName()).HostName;
        }

        public static void WriteEventLogWithNoException(string source, string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(source, message, type);
            }
            catch
            {
            }
        }
    }
}
