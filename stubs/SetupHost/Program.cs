// Stand-in for the setup (Windows Installer) that runs the installer classes of a custom action:
//   SetupHost.exe install <CustomAction.dll> /target=<folder>
//   SetupHost.exe uninstall <CustomAction.dll>
// The installer state is kept beside the assembly in <name>.InstallState, one key=value a line.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SetupHost
{
    /// <summary>
    /// Runs each Installer subclass marked RunInstaller(true) from the assembly in the second
    /// argument, with later arguments as its context; install keeps only the string state entries,
    /// uninstall reloads them first, and the first failure rolls back on install, prints its
    /// message and returns 1.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var assemblyPath = Path.GetFullPath(args[1]);
            var statePath = Path.ChangeExtension(assemblyPath, ".InstallState");
            var installers = Assembly.LoadFrom(assemblyPath).GetTypes()
                .Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                .Select(t => (Installer)Activator.CreateInstance(t))
                .ToList();
            var state = new Hashtable();
            foreach (var installer in installers)
            {
                installer.Context = new InstallContext(null, args.Skip(2).ToArray());
                try
                {
                    if (args[0] == "install")
                    {
                        installer.Install(state);
                        installer.Commit(state);
                        File.WriteAllLines(statePath, state.Cast<DictionaryEntry>()
                            .Where(e => e.Value is string).Select(e => e.Key + "=" + e.Value));
                    }
                    else
                    {
                        foreach (var line in File.ReadAllLines(statePath))
                            state[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                        // raised as the setup's base class does; Mono's does not
                        typeof(Installer).GetMethod("OnBeforeUninstall", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(installer, new object[] { state });
                        installer.Uninstall(state);
                        File.Delete(statePath);
                    }
                }
                catch (Exception x)
                {
                    if (args[0] == "install")
                        installer.Rollback(state);
                    Console.WriteLine(installer.GetType().Name + ": " + x.Message);
                    return 1;
                }
            }
            Console.WriteLine(args[0] + " done");
            return 0;
        }
    }
}
