using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallHost
{
    /// <summary>
    /// InstallHost.exe [/u] &lt;assembly.dll&gt; [/name=value ...] does the installer host's part, as
    /// Windows Installer does for a custom action: it creates each public Installer marked
    /// [RunInstaller(true)] with a Context holding assemblypath and the given parameters, then calls
    /// Install and Commit, or Uninstall with /u.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool uninstall = args.FirstOrDefault() == "/u";
            string[] hostArgs = uninstall ? args.Skip(1).ToArray() : args;
            try
            {
                string assemblyPath = Path.GetFullPath(hostArgs[0]);
                foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
                {
                    if (!typeof(Installer).IsAssignableFrom(type) || type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller != true)
                    {
                        continue;
                    }
                    var installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = new InstallContext();
                    installer.Context.Parameters["assemblypath"] = assemblyPath;
                    foreach (string parameter in hostArgs.Skip(1))
                    {
                        string[] nameAndValue = parameter.TrimStart('/').Split(new[] { '=' }, 2);
                        installer.Context.Parameters[nameAndValue[0]] = nameAndValue.ElementAtOrDefault(1);
                    }
                    if (uninstall)
                    {
                        // No state was saved by an earlier Install of this host.
                        installer.Uninstall(null);
                    }
                    else
                    {
                        var state = new Hashtable();
                        installer.Install(state);
                        installer.Commit(state);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
