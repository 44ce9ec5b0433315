// Windows Installer's part for the launcher's custom action, and no more: loads CustomInstaller.dll as the MSI
// names it, gives each of its [RunInstaller(true)] installers an InstallContext made from the command line
// (/targetdir=… /CHECKBOXA1=1, as the MSI's CustomActionData), and runs Install then Commit, or Uninstall
// with /uninstall. Mono's own InstallContext does not parse such a command line, so it is parsed here.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Bellaro.Example
{
    public static class InstallerExample
    {
        public static void Run(params string[] args)
        {
            var context = new InstallContext();
            foreach (var arg in args)
            {
                var pair = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
                context.Parameters[pair[0]] = pair.Length == 2 ? pair[1] : "true";
            }

            var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(InstallerExample).Assembly.Location), "CustomInstaller.dll"));
            foreach (var type in assembly.GetTypes().Where(type => type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true))
            {
                var installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                var state = new Hashtable();
                if (context.Parameters.ContainsKey("uninstall"))
                {
                    installer.Uninstall(state);
                }
                else
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
            }
        }

        public static void Main(string[] args)
        {
            Run(args);
        }
    }
}
