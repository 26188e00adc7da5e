// Stand-in for the bundle's RegisterOsPalette.exe and UnregisterOsPalette.exe (both built from this
// file): the register program creates the marker file OsPalette.registered beside itself, the
// unregister program deletes it; each prints a line.
using System;
using System.IO;
using System.Reflection;

namespace OsPalette
{
    static class Program
    {
        static void Main()
        {
            var exe = Assembly.GetEntryAssembly().Location;
            var marker = Path.Combine(Path.GetDirectoryName(exe), "OsPalette.registered");
            if (Path.GetFileNameWithoutExtension(exe) == "RegisterOsPalette")
            {
                File.WriteAllText(marker, DateTime.Now.ToString("o"));
                Console.WriteLine("palette registered: " + marker);
            }
            else
            {
                File.Delete(marker);
                Console.WriteLine("palette unregistered: " + marker);
            }
        }
    }
}
