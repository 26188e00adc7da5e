/*
 * Drives the SetupHost entry point in process against CustomAction.dll and checks the messages it
 * prints. The static constructor redirects Mono's registry under a fresh temporary root and sets
 * the common application data folder there, so every test's registry and licence files stay under
 * that root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
        static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "CustomAction.dll");

        static InstallerTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
                key.SetValue("Common AppData", Path.Combine(Root, "appdata"));
        }

        /// <summary>
        /// Main's exit code is dropped: tests judge only the printed text, and the finally restores
        /// the console even when Main throws.
        /// </summary>
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            var old = Console.Out;
            Console.SetOut(output);
            try
            {
                SetupHost.Program.Main(args);
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        [Fact]
        public void InstallIsRefusedWhileAcadRuns()
        {
            var acad = Path.Combine(Root, "ACAD");
            Directory.CreateDirectory(Root);
            // A copy of sleep named ACAD gives a running process with that name for 30 seconds;
            // Kill in the finally ends it whatever the assertion does.
            File.Copy("/bin/sleep", acad, true);
            using (var process = Process.Start(acad, "30"))
            {
                try
                {
                    Assert.Contains("Fermez AutoCAD", Run("install", Dll, "/target=" + Root));
                }
                finally
                {
                    process.Kill();
                }
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<Root><Tools><Codes Activation=\"0123456789ABCDEF\" /></Tools></Root>")]
        [InlineData("<Root><Tools><Codes Request=\"0123456789ABCDEG\" Activation=\"0123456789ABCDEF\" /></Tools></Root>")]
        public void InstallIsRefusedWithoutValidLicence(string license)
        {
            var folder = Path.Combine(Root, "appdata", "LanlaVan", "24-26");
            Directory.CreateDirectory(folder);
            // File.Delete does nothing for a missing file, and clearing it keeps a licence written
            // by another case in the shared Root out of the null case.
            File.Delete(Path.Combine(folder, "License.xml"));
            if (license != null)
                File.WriteAllText(Path.Combine(folder, "License.xml"), license);
            Assert.Contains("Activez le produit", Run("install", Dll, "/target=" + Root));
        }

        [Fact]
        public void UninstallRunsUnregisterOsPalette()
        {
            var contents = Path.Combine(Root, "target", "LanlaVan_Tools.bundle", "Contents");
            Directory.CreateDirectory(contents);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "UnregisterOsPalette.exe"), Path.Combine(contents, "UnregisterOsPalette.exe"), true);
            File.WriteAllText(Path.Combine(contents, "OsPalette.registered"), "");
            // SetupHost reads this key=value line back as the state, which gives the uninstaller
            // the target folder holding the bundle made above.
            File.WriteAllText(Path.ChangeExtension(Dll, ".InstallState"), "target=" + Path.Combine(Root, "target"));
            Assert.Contains("uninstall done", Run("uninstall", Dll));
            Assert.False(File.Exists(Path.Combine(contents, "OsPalette.registered")));
        }
    }
}
