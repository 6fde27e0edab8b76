// Stand-in for Windows Installer, which runs the custom action on Windows. Mono's
// System.Configuration.Install only stubs the framework's part of that (Installer raises no phase events
// and runs no child installers, AssemblyInstaller and TransactedInstaller do nothing, InstallContext keeps
// the "/" in a parameter's name and lowercases its value), so this host does that part itself: it takes
// the setup's /name=value parameters, creates each [RunInstaller(true)] installer of DBCustomAction.dll,
// and runs Install then Commit, Rollback when Install fails, or Uninstall with /u, raising the phase events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace DALRITRO.Server.Setup
{
    public static class SetupHost
    {
        static int Main(string[] args)
        {
            bool uninstall = Array.IndexOf(args, "/u") >= 0;
            try
            {
                Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DBCustomAction.dll"), args);
            }
            catch (Exception e)
            {
                Console.WriteLine((uninstall ? "Uninstall" : "Install") + " failed: " + e.Message);
                return 1;
            }
            Console.WriteLine((uninstall ? "Uninstall" : "Install") + " succeeded");
            return 0;
        }

        /// <summary>
        /// Install and commit, or roll back and rethrow; with /u uninstall
        /// </summary>
        /// <param name="assemblyFile">the custom action's DLL</param>
        /// <param name="args">/name=value parameters, /u for uninstall</param>
        public static void Run(string assemblyFile, string[] args)
        {
            // Windows Installer runs custom actions in the system folder; Mono has none (Environment.SystemDirectory
            // is empty), so the paths that the custom action builds on it are relative to this one
            string windir = Environment.GetEnvironmentVariable("windir");
            if (windir != null)
            {
                Directory.SetCurrentDirectory(Path.Combine(windir, "system32"));
            }

            InstallContext context = new InstallContext();
            bool uninstall = false;
            foreach (string arg in args)
            {
                string parameter = arg.TrimStart('/', '-');
                int equals = parameter.IndexOf('=');
                if (parameter == "u")
                {
                    uninstall = true;
                }
                else if (equals < 0)
                {
                    context.Parameters[parameter] = "true";
                }
                else
                {
                    context.Parameters[parameter.Substring(0, equals)] = parameter.Substring(equals + 1);
                }
            }

            List<Installer> installers = new List<Installer>();
            foreach (Type type in Assembly.LoadFrom(assemblyFile).GetExportedTypes())
            {
                if (typeof(Installer).IsAssignableFrom(type) && RunInstallerAttribute.Yes.Equals(Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute))))
                {
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    installers.Add(installer);
                }
            }

            Hashtable state = new Hashtable();
            if (uninstall)
            {
                foreach (Installer installer in installers)
                {
                    RaiseEvent(installer, "OnBeforeUninstall", state);
                    installer.Uninstall(null);
                    RaiseEvent(installer, "OnAfterUninstall", state);
                }
                return;
            }

            try
            {
                foreach (Installer installer in installers)
                {
                    RaiseEvent(installer, "OnBeforeInstall", state);
                    installer.Install(state);
                    RaiseEvent(installer, "OnAfterInstall", state);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Install failed, rolling back: " + e.Message);
                foreach (Installer installer in installers)
                {
                    try
                    {
                        RaiseEvent(installer, "OnBeforeRollback", state);
                        installer.Rollback(state);
                        RaiseEvent(installer, "OnAfterRollback", state);
                    }
                    catch (Exception rollbackError)
                    {
                        Console.WriteLine("Rollback failed: " + rollbackError.Message);
                    }
                }
                throw;
            }

            foreach (Installer installer in installers)
            {
                RaiseEvent(installer, "OnCommitting", state);
                installer.Commit(state);
                RaiseEvent(installer, "OnCommitted", state);
            }
        }

        private static void RaiseEvent(Installer installer, string method, IDictionary state)
        {
            typeof(Installer).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
        }
    }
}
