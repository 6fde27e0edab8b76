using System;
using Microsoft.Win32;

namespace DALRITRO.Common
{
    public static class SystemInfo
    {
        /// <summary>
        /// Product name of the operating system, e.g. "Microsoft Windows XP Professional"
        /// </summary>
        public static string GetOSName()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                object productName = key == null ? null : key.GetValue("ProductName");
                return productName == null ? Environment.OSVersion.VersionString : productName.ToString();
            }
        }
    }
}
