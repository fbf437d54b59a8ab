// Stands in for the installer tool that runs AutoCADInstallerClass after setup: Mono's
// installutil passes no INSTALLATIONPATH, so this program hands on its argument and raises
// the after-install step as installutil raises it.
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

namespace AutoCADInstaller
{
    public static class Program
    {
        /// <summary>
        /// args[0] is the installation folder, ending in a backslash, for example "D:\EP\".
        /// </summary>
        public static void Main(string[] args)
        {
            using (var installer = new AutoCADInstallerClass())
            {
                // Mono's Installer leaves Context null, and InstallContext(string, string[])
                // lowercases values, so the parameter is set directly.
                installer.Context = new InstallContext();
                installer.Context.Parameters["INSTALLATIONPATH"] = args[0];
                typeof(Installer).GetMethod("OnAfterInstall", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(installer, new object[] { new Hashtable() });
            }
        }
    }
}
